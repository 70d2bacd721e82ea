/*
 * Tests the native-messaging bridge between a browser and the service pipe. Browser builds framed
 * browser input, PuenteNavegador.RunAsync relays each frame to a named pipe and writes framed
 * answers to an output stream, and Answers parses those frames back into JSON. One test runs a
 * real PipeServer on a fresh pipe name, one uses a name nobody serves, and one checks which
 * argument lists count as a browser launch.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Fortress.Contracts;
using Fortress.Core.Ipc;
using Fortress.Core.Navegador;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

public sealed class BridgeTests : IDisposable
{
    private readonly TestService _s = new();

    public void Dispose() => _s.Dispose();

    /// <summary>Messages as a browser writes them: native-order length, then UTF-8 JSON.</summary>
    private static MemoryStream Browser(params byte[][] messages)
    {
        var ms = new MemoryStream();
        foreach (var m in messages)
        {
            var header = new byte[4];
            // MemoryMarshal.Write uses the machine's own byte order, which matches the
            // native-order header; on little-endian hardware a 5-byte message gets the header 05
            // 00 00 00.
            MemoryMarshal.Write(header, m.Length);
            ms.Write(header);
            ms.Write(m);
        }
        ms.Position = 0;
        return ms;
    }

    private static List<JsonElement> Answers(MemoryStream output)
    {
        output.Position = 0;
        var list = new List<JsonElement>();
        var header = new byte[4];
        // Loops until the stream can no longer supply a full four-byte header, which for a
        // MemoryStream means its end.
        while (output.Read(header) == 4)
        {
            var body = new byte[MemoryMarshal.Read<int>(header)];
            output.ReadExactly(body);
            list.Add(JsonDocument.Parse(body).RootElement.Clone());
        }
        return list;
    }

    private static byte[] WebCheck(string id) =>
        JsonSerializer.SerializeToUtf8Bytes(new { v = 1, id, method = DefenseMethods.WebCheck, @params = new { url = "https://www.tienda.example/pagar" } });

    [Fact]
    public async Task WebCheckGoesThroughThePipeAndComesBackInNativeMessaging()
    {
        var name = "fortress-test-" + Guid.NewGuid().ToString("N")[..8];
        using var cts = new CancellationTokenSource();
        var server = new PipeServer(new PipeServerOptions { PipeName = name }, _s.Dispatcher, _s.Runtime, NullLogger<PipeServer>.Instance);
        var running = server.RunAsync(cts.Token);

        var output = new MemoryStream();
        // One byte over the protocol limit: the bridge is expected to answer it with BadRequest
        // and keep reading, so message b is still served after it.
        var big = new byte[ProtocolInfo.MaxMessageBytes + 1];
        // The server is cancelled only after the bridge has returned 0, so it is still listening
        // for all three messages.
        Assert.Equal(0, await PuenteNavegador.RunAsync(Browser(WebCheck("a"), big, WebCheck("b")), output, name, ""));
        await cts.CancelAsync();
        await running;

        var answers = Answers(output);
        Assert.Equal(3, answers.Count);
        Assert.Equal("a", answers[0].GetProperty("id").GetString());
        Assert.True(answers[0].GetProperty("ok").GetBoolean());
        Assert.Equal("tienda.example", answers[0].GetProperty("result").GetProperty("host").GetString());
        Assert.Equal(IpcErrorCodes.BadRequest, answers[1].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("b", answers[2].GetProperty("id").GetString());
        Assert.True(answers[2].GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task AServiceThatIsNotThereIsAnErrorMessageNotACrash()
    {
        var output = new MemoryStream();
        // Nobody listens on this new name, yet the bridge must still exit with 0 and answer with
        // ok false under the request's own id.
        Assert.Equal(0, await PuenteNavegador.RunAsync(Browser(WebCheck("x")), output, "fortress-nadie-" + Guid.NewGuid().ToString("N")[..8], ""));
        var answer = Assert.Single(Answers(output));
        Assert.Equal("x", answer.GetProperty("id").GetString());
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Contains("no está en marcha", answer.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void TellsABrowserStartFromTheProgramsOwn()
    {
        Assert.True(PuenteNavegador.EsLlamadaDelNavegador(["chrome-extension://abcdefghijklmnopabcdefghijklmnop/", "--parent-window=0"]));
        Assert.True(PuenteNavegador.EsLlamadaDelNavegador([@"C:\Program Files\FORTRESS\fortress.json", "fortress@example.org"]));
        Assert.False(PuenteNavegador.EsLlamadaDelNavegador([]));
        Assert.False(PuenteNavegador.EsLlamadaDelNavegador(["--console"]));
        Assert.False(PuenteNavegador.EsLlamadaDelNavegador(["--comprobar-pin"]));
    }
}
