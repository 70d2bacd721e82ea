using Fortress.Contracts;
using Fortress.Core.Defense;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Status;
using Fortress.Defense.Usb;

namespace Fortress.Core.Cloud;

/// <summary>
/// Lo que el puente administra *en esta máquina, con el motor vivo*.
///
/// El puente no inventa valores: pide una foto real de los hosts, arma la ficha de módulos, los
/// contadores y los detalles a partir de ella, y aplica las órdenes de la empresa en el host vivo
/// — para que lo que informa y lo que la máquina hace sea lo mismo, al instante.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LocalCloudTarget : ICloudPolicyTarget
{
    private readonly RealtimeHost? _realtime;
    private readonly DefenseHost? _defense;
    private readonly QuarantineStore? _quarantine;

    public LocalCloudTarget(RealtimeHost? realtime, DefenseHost? defense, QuarantineStore? quarantine)
    {
        _realtime = realtime;
        _defense = defense;
        _quarantine = quarantine;
    }

    /// <summary>
    /// Aplica "el tiempo real tiene que estar prendido" sobre el host vivo.
    ///
    /// Si la máquina no tiene ese motor, la orden se reporta como no aplicada.
    /// </summary>
    public async Task<PolicyItemResult> ApplyRealtimeAsync(bool required)
    {
        // A policy that does not require realtime never touches the host and always reports
        // success, even on a machine without the engine.
        if (!required)
        {
            return new PolicyItemResult(
                "realtime", true, "La política no exige el tiempo real (se deja como está).");
        }

        if (_realtime is null)
        {
            return new PolicyItemResult("realtime", false, "Este servicio no tiene tiempo real.");
        }

        // The mode is set only when it is off, so applying the policy again does nothing.
        if (!_realtime.Enabled)
        {
            await _realtime.SetAsync(enabled: true).ConfigureAwait(false);
        }

        return new PolicyItemResult("realtime", true, "Protección en tiempo real encendida.");
    }

    /// <summary>Aplica el modo USB sobre el control de unidades removibles real.</summary>
    public PolicyItemResult ApplyUsb(string mode)
    {
        // A missing host and an unknown mode share one failure path. The message says which of the
        // two it was. Parsing ignores case.
        if (_defense is null || !Enum.TryParse<UsbMode>(mode, ignoreCase: true, out var parsed))
        {
            return new PolicyItemResult(
                "usb", false,
                _defense is null ? "Este servicio no tiene control de USB."
                                 : $"Modo USB desconocido: {mode}.");
        }

        try
        {
            _defense.SetUsbMode(parsed);
            // The message repeats the mode as the caller spelled it, not the parsed enum name.
            return new PolicyItemResult("usb", true, $"Modo USB: {mode}.");
        }
        catch (UnauthorizedAccessException)
        {
            // Windows no dio permiso para cambiar la política de la unidad — lo normal cuando el
            // puente NO corre dentro del servicio instalado. Se dice en claro, porque "USB: failed"
            // no dice por qué.
            return new PolicyItemResult(
                "usb", false, "Windows no dejó cambiar la política de USB (hace falta el servicio instalado).");
        }
    }

    /// <summary>Compara la política con la máquina real — sin tocarla.</summary>
    public IReadOnlyList<PolicyItemResult> Check(CloudPolicy policy)
    {
        var results = new List<PolicyItemResult>();

        if (policy.RealtimeRequired)
        {
            // A missing realtime host counts as off, so a required policy fails here.
            var on = _realtime?.Enabled ?? false;
            results.Add(new PolicyItemResult("realtime", on, on ? "Encendida." : "Está apagada."));
        }

        // An unparseable or missing USB mode adds no entry, so it is neither a pass nor a failure.
        // When the policy asks for nothing, the list is empty.
        if (policy.UsbMode is { } mode && Enum.TryParse<UsbMode>(mode, ignoreCase: true, out var wanted))
        {
            // A null current mode, meaning no defense host, never equals the wanted mode, so it
            // always fails and is shown as "desconocido".
            var current = _defense?.UsbMode;
            results.Add(new PolicyItemResult(
                "usb", current == wanted,
                current == wanted ? $"Modo {wanted}." : $"Está en {current?.ToString() ?? "desconocido"}, la empresa pide {wanted}."));
        }

        return results;
    }

    /// <summary>
    /// La ficha de módulos de esta máquina, armada sobre el estado vivo de los hosts.
    /// </summary>
    public IReadOnlyList<ModuleState> Modules()
    {
        var realtime = _realtime;
        var defense = _defense;

        // Scheduler and update are always reported as available, and realtime only when a realtime
        // host was given. The source-update and URL-filter flags are always off.
        return ModuleCatalog.Current(
                realtimeAvailable: realtime is not null,
                quarantineAvailable: _quarantine is not null,
                watchingFiles: realtime?.WatchingFiles ?? false,
                watchingProcesses: realtime?.WatchingProcesses ?? false,
                processShieldEnabled: realtime?.ProcessHardened ?? false,
                protectedFolderAvailable: defense?.Guard is not null,
                firewallAvailable: defense?.Firewall.Available ?? false,
                networkShieldEnabled: defense?.Network is not null
                                      && defense.Intel.DomainCount + defense.Intel.IpCount > 0,
                usbShieldEnabled: defense is not null && defense.UsbMode != UsbMode.Off,
                antiRansomwareEnabled: defense is not null,
                scanSchedulerAvailable: true,
                updateAvailable: true,
                sourceUpdatesInstalled: false,
                urlFilterEnabled: false)
            .Select(m => new ModuleState(m.Id, m.State))
            .ToList();
    }

    /// <summary>Contadores mapeados a la convención del contrato.</summary>
    public IReadOnlyDictionary<string, long> Counters()
    {
        // Dónde no averiguamos el número, la clave queda AUSENTE — nunca un 0 fabricado.
        var counters = new Dictionary<string, long>();

        var realtime = _realtime?.Status();
        if (realtime is not null)
        {
            counters["files_scanned"] = realtime.FilesScanned;
            counters["detections"] = realtime.Detections;
            counters["behavior_alerts"] = realtime.Alerts;
            counters["processes_terminated"] = realtime.ProcessesTerminated;
        }

        if (_quarantine is not null)
        {
            counters["quarantined"] = _quarantine.List().Count;
        }

        var defense = _defense?.Status();
        if (defense is not null)
        {
            counters["ransomware_attacks"] = defense.Ransomware.Attacks;
            counters["connections_blocked"] = defense.Network.BlockedConnections;
        }

        return counters;
    }

    /// <summary>
    /// Las detecciones que el puente pudo *demostrar* desde <paramref name="since"/>: las que quedaron
    /// en cuarentena (aislada, tiene hash y ruta). Una detección bloqueada y borrada no tiene algo que
    /// mostrar y no se reporta.
    /// </summary>
    public IReadOnlyList<TelemetryDetection> DetectionsSince(DateTimeOffset since)
    {
        if (_quarantine is null)
        {
            // With no quarantine store, the result is empty, never null.
            return new List<TelemetryDetection>();
        }

        // The comparison is strict, so an item quarantined exactly at since is left out. Only the
        // first element of each listed entry is used.
        return _quarantine.List()
            .Select(x => x.Item)
            .Where(i => i.QuarantinedAt > since)
            .Select(i => new TelemetryDetection(i.Threat, i.Sha256, i.OriginalPath, i.QuarantinedAt))
            .ToList();
    }
}
