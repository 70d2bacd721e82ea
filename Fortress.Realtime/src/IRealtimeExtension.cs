using System.Threading.Tasks;

namespace Fortress.Realtime;

using Fortress.Realtime.Correlation;
using Fortress.Realtime.Sources;

public interface IRealtimeSink
{
    void Record(Incident incident, IncidentItem item);
}

/// <summary>
/// Lo que las capacidades de pago acoplan al tiempo real SIN tocarlo: la protección
/// de archivo en acceso, la defensa contra manipulación del isolator (watchdog y
/// parche de kernel), el componente del navegador que despega las pestañas…
/// </summary>
public interface IRealtimeExtension
{
    /// <summary>Telemetrías propias de la capacidad.</summary>
    IEnumerable<IActivitySource> Sources();

    /// <summary>
    /// Attach and DetachAsync bracket the extension's life on the supervisor; its Sources are
    /// expected to run only in between.
    /// </summary>
    void Attach(RealtimeSupervisor supervisor);
    Task DetachAsync();
}
