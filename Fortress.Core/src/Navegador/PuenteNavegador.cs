using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using Fortress.Contracts;
using Fortress.Core.Ipc;
using Fortress.Realtime.Native;

namespace Fortress.Core.Navegador;

/// <summary>
/// El puente del navegador: cuando la extensión abre este programa como su «native messaging
/// host», cada mensaje del navegador (4 bytes con el largo en el orden de la máquina y luego JSON en
/// UTF-8) se lleva al servicio por la tubería, con los marcos de la tubería, y la respuesta vuelve
/// igual. Por la salida estándar solo pasa el protocolo.
/// </summary>
public static partial class PuenteNavegador
{
    /// <summary>Lo más que el navegador acepta de un programa en un mensaje.</summary>
    public const int MaxToBrowserBytes = 1024 * 1024;

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Si lo abrió el navegador: Chrome y Edge pasan el origen de la extensión
    /// (<c>chrome-extension://…/</c>); Firefox, la ruta del manifiesto y el id de la extensión.
    /// Los interruptores del propio programa (<c>--console</c>, <c>--comprobar-pin</c>) no lo son.
    /// </summary>
    public static bool EsLlamadaDelNavegador(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args.Any(a => a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
                          || a.StartsWith("moz-extension://", StringComparison.OrdinalIgnoreCase)))
            return true;
        return args.Length >= 2 && args[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && !args[1].StartsWith("--", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lleva los mensajes hasta que el navegador cierra la entrada; entonces devuelve 0. Con
    /// <paramref name="exePath"/> (la tubería oficial) solo se habla con un servicio que sea este
    /// mismo programa; vacío (una tubería de <c>FORTRESS_PIPE</c>), con cualquiera.
    /// </summary>
    public static async Task<int> RunAsync(Stream input, Stream output, string pipeName, string exePath)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        NamedPipeClientStream? pipe = null;
        var header = new byte[4];
        try
        {
            while (true)
            {
                var read = await input.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false).ConfigureAwait(false);
                if (read < 4) return 0;
                var length = MemoryMarshal.Read<int>(header);
                if (length < 0 || length > ProtocolInfo.MaxMessageBytes)
                {
                    // Se descarta entero para no perder el paso con el siguiente mensaje.
                    if (length > 0 && !await SkipAsync(input, length).ConfigureAwait(false)) return 0;
                    await ReplyAsync(output, Error(null, IpcErrorCodes.BadRequest, "El mensaje es demasiado grande.")).ConfigureAwait(false);
                    continue;
                }
                var message = new byte[length];
                await input.ReadExactlyAsync(message).ConfigureAwait(false);

                byte[] answer;
                try
                {
                    pipe ??= await ConnectAsync(pipeName, exePath).ConfigureAwait(false);
                    answer = await AskAsync(pipe, message).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or InvalidDataException)
                {
                    if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
                    pipe = null;
                    answer = Error(Id(message), IpcErrorCodes.Internal, ex is InvalidDataException
                        ? ex.Message : "No se pudo hablar con FORTRESS 360: el servicio no está en marcha.");
                }
                if (answer.Length > MaxToBrowserBytes)
                    answer = Error(Id(message), IpcErrorCodes.Internal, "La respuesta es demasiado grande para el navegador.");
                await ReplyAsync(output, answer).ConfigureAwait(false);
            }
        }
        catch (EndOfStreamException)
        {
            // El navegador cerró a mitad de un mensaje: se termina igual, sin ruido.
            return 0;
        }
        finally
        {
            if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(string pipeName, string exePath)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            using var timeout = new CancellationTokenSource(ConnectTimeout);
            try { await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw new TimeoutException("El servicio no contestó."); }
            if (exePath.Length > 0 && !IsService(pipe, exePath))
                throw new InvalidDataException("Quien contesta en la tubería no es el servicio de FORTRESS 360: no se le habla.");
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Si el proceso dueño de la tubería es este mismo programa. Sin forma de saberlo, no.</summary>
    private static bool IsService(NamedPipeClientStream pipe, string exePath)
    {
        if (!OperatingSystem.IsWindows() || !GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid))
            return false;
        return ProcessNative.ImagePath((int)pid) is { } image
            && string.Equals(Path.GetFullPath(image), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(nint pipe, out uint processId);

    private static async Task<byte[]> AskAsync(Stream pipe, byte[] message)
    {
        await PipeServer.WriteFrameAsync(pipe, message, CancellationToken.None).ConfigureAwait(false);
        var header = new byte[4];
        var length = await PipeServer.ReadFrameLengthAsync(pipe, header, CancellationToken.None).ConfigureAwait(false)
            ?? throw new IOException("El servicio cerró la conexión.");
        if (length < 0 || length > PipeServer.MaxResponseBytes)
            throw new IOException("Respuesta del servicio no válida.");
        var answer = new byte[length];
        await pipe.ReadExactlyAsync(answer).ConfigureAwait(false);
        return answer;
    }

    private static async Task ReplyAsync(Stream output, byte[] payload)
    {
        var header = new byte[4];
        MemoryMarshal.Write(header, payload.Length);
        await output.WriteAsync(header).ConfigureAwait(false);
        await output.WriteAsync(payload).ConfigureAwait(false);
        await output.FlushAsync().ConfigureAwait(false);
    }

    private static async Task<bool> SkipAsync(Stream input, int length)
    {
        var buffer = new byte[81920];
        while (length > 0)
        {
            var n = await input.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, length))).ConfigureAwait(false);
            if (n == 0) return false;
            length -= n;
        }
        return true;
    }

    /// <summary>El id del pedido, si se puede leer, para que la extensión sepa a qué responde el error.</summary>
    private static string? Id(byte[] message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("id", out var id)
                && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static byte[] Error(string? id, string code, string message) =>
        JsonSerializer.SerializeToUtf8Bytes(new IpcResponse(id ?? "", false, null, new IpcError(code, message)), IpcJsonContext.Default.IpcResponse);
}
