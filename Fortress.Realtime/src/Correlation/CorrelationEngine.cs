using Fortress.Engine;

namespace Fortress.Realtime.Correlation;

/// <summary>Un hecho dentro de un incidente: una detección de archivo, una alerta o lo que vio la USB.</summary>
public sealed record IncidentItem(
    string Kind,
    string Title,
    Verdict Verdict,
    Severity Severity,
    int Pid,
    string? Path,
    string Detail,
    string Action,
    DateTimeOffset Time);

/// <summary>
/// Lo que pasó alrededor de un mismo árbol de procesos, con su peor veredicto y su peor gravedad.
/// <see cref="StoredId"/> es 0 hasta que el almacén lo guarda.
/// </summary>
public sealed class Incident
{
    public required string Key { get; init; }
    public int RootPid { get; init; }
    public required string RootName { get; init; }
    public DateTimeOffset Opened { get; init; }
    public DateTimeOffset Updated { get; set; }
    public List<IncidentItem> Items { get; } = [];
    public long StoredId { get; set; }

    public Verdict Verdict => Items.Count == 0 ? Verdict.Clean : Items.Max(i => i.Verdict);
    public Severity Severity => Items.Count == 0 ? Severity.Info : Items.Max(i => i.Severity);
}

/// <summary>
/// Junta en un incidente lo que hace un mismo árbol de procesos: el hijo de un programa cuenta con
/// su padre. Lo que no tiene proceso se junta por archivo. Un grupo sin novedades en media hora se
/// cierra y lo siguiente abre otro.
/// </summary>
public sealed class CorrelationEngine(ProcessTable processes)
{
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(30);
    private readonly Dictionary<string, Incident> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public Incident Add(IncidentItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // La raíz es el antepasado más lejano que se conoce; el pid y su arranque la identifican,
        // porque los pids se reciclan.
        var root = item.Pid > 0 ? processes.Ancestors(item.Pid).LastOrDefault() ?? processes.Get(item.Pid) : null;
        var key = root is not null ? $"pid:{root.Pid}:{root.Started.UtcTicks}"
            : item.Pid > 0 ? $"pid:{item.Pid}" : $"{item.Kind}:{item.Path ?? item.Title}";

        lock (_lock)
        {
            foreach (var stale in _open.Where(x => item.Time - x.Value.Updated > Idle).Select(x => x.Key).ToList())
                _open.Remove(stale);

            if (!_open.TryGetValue(key, out var incident))
            {
                incident = new Incident
                {
                    Key = key,
                    RootPid = root?.Pid ?? item.Pid,
                    RootName = root?.Name ?? (item.Path is { } p ? Path.GetFileName(p) : item.Title),
                    Opened = item.Time,
                    Updated = item.Time,
                };
                _open[key] = incident;
            }
            incident.Items.Add(item);
            if (item.Time > incident.Updated) incident.Updated = item.Time;
            return incident;
        }
    }
}
