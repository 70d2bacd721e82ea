using System.Threading.Channels;
using System.Threading.Tasks;

namespace Fortress.Realtime.Sources;

/// <summary>
/// Una fuente por cada telemetría del sistema (ETW de procesos, ETW de ficheros,
/// isolator.log, logs de Sysmon...).
/// </summary>
public interface IActivitySource
{
    string Id { get; }
    string Name { get; }

    /// <summary>Si emite PIDs: las extensiones añaden capacidad, no suplen lo que el
    /// núcleo ya da cuando la fuente no provee.</summary>
    bool ProvidesProcessIds { get; }

    /// <param name="emit">No debe bloquear.</param>
    Task RunAsync(Action<ActivityEvent> emit, CancellationToken ct);
}
