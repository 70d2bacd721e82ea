using System.Net;
using Fortress.Realtime;
using Fortress.Realtime.Sources;

namespace Fortress.Defense.Network;

/// <summary>
/// Abren conexiones los navegadores que cargan una página, los actualizadores o Windows
/// hablando consigo mismo: está bien. Se hace una foto cada pocos segundos y se avisa de
/// cada conexión nueva que conecta con algo fuera del equipo.
/// </summary>
public sealed class ConnectionSource : IActivitySource
{
    private readonly bool _includeLoopback;
    private Dictionary<string, TcpConnection> _current;

    /// <summary>Lo que hay abierto ahora mismo, atribuido a su proceso.</summary>
    public IReadOnlyCollection<TcpConnection> Current => _current.Values;

    public ConnectionSource(TimeSpan? interval = null, bool includeLoopback = false)
    {
        Interval = interval ?? TimeSpan.FromSeconds(2);
        _includeLoopback = includeLoopback;
        _current = new Dictionary<string, TcpConnection>();
    }

    public TimeSpan Interval { get; }

    public string Id => "connections";
    public string Name => "Conexiones de red";
    public bool ProvidesProcessIds => true;

    public async Task RunAsync(Action<ActivityEvent> emit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(emit);
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            // LISTEN sockets and TIME_WAIT leftovers are not outside conversations, and pid 0
            // cannot be attributed to a process, so all three are dropped before comparison.
            var snapshot = TcpTable.Snapshot()
                .Where(c => c.State is not "LISTEN" and not "TIME_WAIT" && c.Pid > 0)
                .Where(c => _includeLoopback || !IPAddress.IsLoopback(c.RemoteAddress))
                .ToDictionary(c => c.Key);

            // Solo las que no estaban en la foto anterior: esas son las nuevas.
            foreach (var (key, c) in snapshot)
                if (!_current.ContainsKey(key))
                    emit(new NetworkConnection(c.Pid, c.LocalAddress, c.LocalPort,
                        c.RemoteAddress, c.RemotePort, c.State, DateTimeOffset.UtcNow));

            // The whole dictionary is replaced, not mutated, so a reader of Current sees either
            // the old or the new snapshot.
            _current = snapshot;
        }
    }
}
