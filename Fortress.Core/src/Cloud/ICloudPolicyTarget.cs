using Fortress.Contracts;

namespace Fortress.Core.Cloud;

/// <summary>
/// Lo que el puente administra del lado de esta máquina.
/// </summary>
public interface ICloudPolicyTarget
{
    /// <summary>Enciende la protección en tiempo real si la política la exige.</summary>
    Task<PolicyItemResult> ApplyRealtimeAsync(bool required);

    /// <summary>Aplica el modo de unidades removibles real.</summary>
    PolicyItemResult ApplyUsb(string mode);

    /// <summary>Compara la política con lo que la máquina tiene — sin tocarla.</summary>
    IReadOnlyList<PolicyItemResult> Check(CloudPolicy policy);

    /// <summary>La ficha de módulos de ESTA máquina — la protección activa, no la empaquetada.</summary>
    IReadOnlyList<ModuleState> Modules();

    /// <summary>Contadores que el puente puede demostrar en esta máquina (sólo esos).</summary>
    IReadOnlyDictionary<string, long> Counters();

    /// <summary>
    /// Lo que el puente puede *demostrar* de su propio trabajo desde <paramref name="since"/> — lo
    /// que en cuarentena quedó aislado, con su ruta original y el instante en que se aisló.
    /// </summary>
    IReadOnlyList<TelemetryDetection> DetectionsSince(DateTimeOffset since);
}
