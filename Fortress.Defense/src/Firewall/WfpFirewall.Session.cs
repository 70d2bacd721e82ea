namespace Fortress.Defense.Firewall;

public sealed partial class WfpFirewall
{
    /// <summary>ERROR_ACCESS_DENIED: the engine only opens for an administrator.</summary>
    private const uint AccessDenied = 5;

    /// <summary>FWP_E_ALREADY_EXISTS: the sub-layer is already there (another session of ours).</summary>
    private const uint AlreadyExists = 0x80320009;

    /// <summary>
    /// Opens a dynamic WFP session and adds Fortress's sub-layer. Opening again after
    /// <see cref="Dispose"/> starts a fresh session. Whether it worked is read from the API and
    /// explained in <see cref="Detail"/>.
    /// </summary>
    public unsafe bool Open()
    {
        lock (_lock)
        {
            if (_engine != 0) return true;
            if (!OperatingSystem.IsWindows())
            {
                Detail = "No disponible: el firewall de Windows (WFP) solo existe en Windows.";
                return false;
            }
            try
            {
                var session = new WfpNative.Session { Flags = WfpNative.SessionFlagDynamic };
                var rc = WfpNative.FwpmEngineOpen0(null, WfpNative.RpcAuthnWinNt, null, &session, out var engine);
                if (rc != 0)
                {
                    Detail = rc == AccessDenied
                        ? "No disponible: bloquear en el firewall necesita el servicio instalado (administrador)."
                        : $"No disponible: WFP no se pudo abrir (0x{rc:X8}).";
                    return false;
                }
                fixed (char* name = "FORTRESS 360")
                {
                    var subLayer = new WfpNative.SubLayer
                    {
                        SubLayerKey = _subLayer,
                        DisplayData = new WfpNative.DisplayData { Name = name },
                        Weight = 0x8000,
                    };
                    rc = WfpNative.FwpmSubLayerAdd0(engine, &subLayer, null);
                }
                if (rc != 0 && rc != AlreadyExists)
                {
                    WfpNative.FwpmEngineClose0(engine);
                    Detail = $"No disponible: WFP no aceptó la subcapa de FORTRESS (0x{rc:X8}).";
                    return false;
                }
                _engine = engine;
                Detail = "Activo: los bloqueos se aplican en el núcleo y desaparecen si FORTRESS se detiene.";
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Detail = "No disponible: este Windows no tiene WFP.";
                return false;
            }
        }
    }

    /// <summary>
    /// Adds one blocking filter with a single condition to Fortress's sub-layer and returns its id.
    /// Throws <see cref="InvalidOperationException"/> when the engine is closed or refuses it.
    /// </summary>
    private unsafe ulong AddFilter(Guid layer, WfpNative.FilterCondition* condition, string name)
    {
        lock (_lock)
        {
            if (_engine == 0)
                throw new InvalidOperationException("El firewall no está disponible: " + Detail);
            fixed (char* display = name)
            {
                var filter = new WfpNative.Filter
                {
                    DisplayData = new WfpNative.DisplayData { Name = display },
                    LayerKey = layer,
                    SubLayerKey = _subLayer,
                    // An empty weight lets the engine assign one automatically.
                    Weight = new WfpNative.Value { Type = WfpNative.TypeEmpty },
                    NumFilterConditions = 1,
                    FilterCondition = condition,
                    Action = new WfpNative.FilterAction { Type = WfpNative.ActionBlock },
                };
                var rc = WfpNative.FwpmFilterAdd0(_engine, &filter, null, out var id);
                if (rc != 0)
                    throw new InvalidOperationException($"WFP rechazó el bloqueo (0x{rc:X8}).");
                return id;
            }
        }
    }
}
