namespace Fortress.Core.Hosting;

/// <summary>La versión que corre, cómo corre («service» o «console»), desde cuándo y cuántas conexiones tiene abiertas.</summary>
public sealed class ServiceRuntime(string version, string runMode)
{
    private int _connections;

    public string Version { get; } = version;
    public string RunMode { get; } = runMode;
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;

    /// <summary>Conexiones de la tubería abiertas ahora.</summary>
    public int ActiveConnections => Volatile.Read(ref _connections);

    internal void Connected() => Interlocked.Increment(ref _connections);
    internal void Disconnected() => Interlocked.Decrement(ref _connections);
}
