using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Fortress.Contracts;
using Fortress.Core.Hosting;
using Fortress.Core.Security;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Ipc;

/// <summary>El nombre de la tubería en que escucha el servicio.</summary>
public sealed class PipeServerOptions
{
    public string PipeName { get; init; } = ProtocolInfo.PipeName;
}

/// <summary>
/// La tubería con nombre por la que habla la interfaz. Abierta a los usuarios autenticados, con
/// control total para SYSTEM y los administradores. Cada mensaje es un entero de 4 bytes (little
/// endian) con el largo y luego el JSON en UTF-8. Atiende varias conexiones a la vez; una conexión
/// que falla no tumba a las demás. Solo vuelve cuando se cancela.
/// </summary>
public sealed class PipeServer(PipeServerOptions options, RequestDispatcher dispatcher, ServiceRuntime runtime, ILogger<PipeServer> logger)
{
    /// <summary>Una respuesta nunca pasa de esto (un resultado grande, no un mensaje de la interfaz).</summary>
    public const int MaxResponseBytes = 16 << 20;

    public async Task RunAsync(CancellationToken ct)
    {
        var connections = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var pipe = Create();
                try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
                connections.RemoveAll(t => t.IsCompleted);
                connections.Add(Task.Run(() => ServeAsync(pipe, ct), CancellationToken.None));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        await Task.WhenAll(connections).ConfigureAwait(false);
    }

    private NamedPipeServerStream Create()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(options.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(options.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>Quién es el cliente: en Windows, su identidad; fuera, el usuario de este proceso, sin privilegios.</summary>
    private static ClientContext Client(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows())
            return new ClientContext("", false, Environment.UserName);
        ClientContext? client = null;
        pipe.RunAsClient(() => client = ClientContext.FromIdentity(WindowsIdentity.GetCurrent(TokenAccessLevels.Query | TokenAccessLevels.Impersonate | TokenAccessLevels.Duplicate)));
        return client!;
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        runtime.Connected();
        try
        {
            await using (pipe.ConfigureAwait(false))
            {
                // Windows solo deja tomar la identidad del cliente después de leer algo de la tubería.
                ClientContext? client = null;
                var header = new byte[4];
                while (!ct.IsCancellationRequested && await ReadFrameLengthAsync(pipe, header, ct).ConfigureAwait(false) is { } length)
                {
                    if (length < 0 || length > ProtocolInfo.MaxMessageBytes)
                    {
                        // No se lee algo tan grande: se contesta y se cierra la conexión.
                        await WriteFrameAsync(pipe, dispatcher.Refuse(IpcErrorCodes.BadRequest, "El mensaje es demasiado grande."), ct).ConfigureAwait(false);
                        return;
                    }
                    var frame = new byte[length];
                    await pipe.ReadExactlyAsync(frame, ct).ConfigureAwait(false);
                    client ??= Client(pipe);
                    var answer = await dispatcher.DispatchAsync(frame, client, ct).ConfigureAwait(false);
                    await WriteFrameAsync(pipe, answer, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or UnauthorizedAccessException
                                   || (ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            logger.LogDebug(ex, "Conexión de la tubería cerrada");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogError(ex, "Falló una conexión de la tubería");
        }
        finally { runtime.Disconnected(); }
    }

    /// <summary>El largo del próximo mensaje, o null si el cliente cerró entre mensajes.</summary>
    public static async Task<int?> ReadFrameLengthAsync(Stream stream, byte[] header, CancellationToken ct)
    {
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < 4) throw new EndOfStreamException();
        return BinaryPrimitives.ReadInt32LittleEndian(header);
    }

    /// <summary>Escribe un mensaje con su largo delante.</summary>
    public static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
