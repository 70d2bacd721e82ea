/*
 * Turns one raw request frame into one serialized response. It parses the frame into an
 * IpcRequest, looks up the method in a table built once in the constructor, and applies gates in a
 * fixed order: protocol version, known method, elevated-only outside console mode, licensed
 * feature, then the PIN. Each table entry pairs those flags with a delegate that reads its
 * parameters through Params or Optional, calls one host and serializes the result through Done
 * with a source-generated JSON context. IpcException, ScanException and JsonException from an
 * entry become error responses with their code, and other failures except OutOfMemoryException are
 * logged and answered as internal. PIN unlocks are kept per ClientContext object in a weak table.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Fortress.Contracts;
using Fortress.Core.Cloud;
using Fortress.Core.Defense;
using Fortress.Core.Hosting;
using Fortress.Core.Intel;
using Fortress.Core.Licensing;
using Fortress.Core.Logging;
using Fortress.Core.Monitor;
using Fortress.Core.Quarantine;
using Fortress.Core.Scanning;
using Fortress.Core.Security;
using Fortress.Core.Storage;
using Fortress.Core.Updates;
using Fortress.Defense.Network;
using Fortress.Defense.Usb;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Ipc;

/// <summary>Un pedido rechazado con su código de contrato.</summary>
public sealed class IpcException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The contract code that DispatchAsync copies into IpcError.Code when it catches this
    /// exception; the exception message becomes the response message.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// Contesta cada método de la tubería con el host que hace el trabajo. Aplica las reglas de los
/// contratos: versión y tamaño del mensaje, verbos elevados (<c>forbidden</c> en el modo de prueba), funciones PRO
/// (<c>pro_required</c>), el PIN de protección (<c>pin_required</c>) y lo que bloquea la política de
/// la nube; y lo que cada persona solo puede ver de sí misma. Nunca lanza: todo error es una respuesta.
/// </summary>
public sealed class RequestDispatcher
{
    /// <summary>
    /// Un método: si es elevado (solo en el servicio instalado), la función PRO que pide, si necesita la sesión
    /// desbloqueada con el PIN (según sus parámetros) y lo que hace.
    /// </summary>
    private sealed record Method(bool Elevated, string? Feature, Func<JsonElement?, bool> Privileged,
        Func<JsonElement?, ClientContext, CancellationToken, Task<JsonElement>> Run);

    /// <summary>
    /// RunMode decides whether elevated methods are refused; Version and StartedAt feed ping and
    /// the status answer.
    /// </summary>
    private readonly ServiceRuntime _runtime;
    private readonly FortressDatabase _database;
    private readonly EventStore _events;
    private readonly JsonFileLoggerProvider _logs;
    private readonly ILogger<RequestDispatcher> _logger;
    private readonly ScanServices _scan;
    private readonly RealtimeServices _realtime;
    private readonly DefenseHost _defense;
    private readonly WorldIntelHost _world;
    private readonly CloudAgent _cloud;
    private readonly ResourceMonitor _monitor;
    private readonly LicenseManager _license;
    private readonly ProgramUpdater _updater;
    private readonly PinGuard _pin;
    /// <summary>
    /// Method table keyed by method name with an ordinal, case-sensitive comparer; Methods() builds
    /// it once and DispatchAsync only reads it.
    /// </summary>
    private readonly Dictionary<string, Method> _methods;
    /// <summary>Las sesiones (conexiones) desbloqueadas con <c>pin.unlock</c>.</summary>
    private readonly ConditionalWeakTable<ClientContext, StrongBox<bool>> _unlocked = new();

    /// <summary>
    /// Stores each host and builds the method table last. The table's lambdas read the fields when
    /// a request runs, not when the table is built.
    /// </summary>
    public RequestDispatcher(ServiceRuntime runtime, FortressDatabase database, EventStore events, JsonFileLoggerProvider logs,
        ILogger<RequestDispatcher> logger, ScanServices scan, RealtimeServices realtime, DefenseHost defense, WorldIntelHost world,
        CloudAgent cloud, ResourceMonitor monitor, LicenseManager license, ProgramUpdater updater, PinGuard pin)
    {
        _runtime = runtime;
        _database = database;
        _events = events;
        _logs = logs;
        _logger = logger;
        _scan = scan;
        _realtime = realtime;
        _defense = defense;
        _world = world;
        _cloud = cloud;
        _monitor = monitor;
        _license = license;
        _updater = updater;
        _pin = pin;
        _methods = Methods();
    }

    /// <summary>
    /// Always yields serialized bytes for any request: an IpcResponse with ok true and the method's
    /// result, or an error from Refuse. Example: a frame with v equal to ProtocolInfo.Version, id
    /// "7" and an unregistered method yields ok false, code UnknownMethod and id "7".
    /// </summary>
    public async Task<byte[]> DispatchAsync(ReadOnlyMemory<byte> frame, ClientContext client, CancellationToken ct = default)
    {
        // A null client throws ArgumentNullException here, outside the try, so the caller gets the
        // exception rather than an error response.
        ArgumentNullException.ThrowIfNull(client);
        // Stays empty until the request is parsed, so size, JSON and missing-method refusals go
        // out with an empty id.
        var id = "";
        try
        {
            // Checked here as well as in the pipe reader, so the limit holds for any caller of
            // this public method.
            if (frame.Length > ProtocolInfo.MaxMessageBytes)
                return Refuse(IpcErrorCodes.BadRequest, "El mensaje es demasiado grande.");
            IpcRequest? request;
            // Only JsonException is mapped here; a frame holding the JSON literal null
            // deserializes to a null request and is refused by the next check.
            try { request = JsonSerializer.Deserialize(frame.Span, IpcJsonContext.Default.IpcRequest); }
            catch (JsonException) { return Refuse(IpcErrorCodes.BadRequest, "El mensaje no es JSON válido."); }
            // A missing or empty method is BadRequest; the id has not been copied yet, so this
            // refusal also carries an empty id.
            if (request is null || string.IsNullOrEmpty(request.Method))
                return Refuse(IpcErrorCodes.BadRequest, "Falta el método.");
            // From here on every refusal, including those from the catch blocks below, echoes the
            // client's id; a missing id becomes empty.
            id = request.Id ?? "";
            // Only an exact version match passes. A client one version ahead or behind gets
            // ProtocolMismatch before its method is even looked up.
            if (request.Version != ProtocolInfo.Version)
                return Refuse(IpcErrorCodes.ProtocolMismatch, $"Este servicio habla la versión {ProtocolInfo.Version} del protocolo.", id);
            // A method name that differs only in letter case is treated as unknown.
            if (!_methods.TryGetValue(request.Method, out var method))
                return Refuse(IpcErrorCodes.UnknownMethod, $"Método desconocido: {request.Method}.", id);
            // The gates run in this order, so the PIN is asked for only once the run mode and the
            // license would let the method through.
            if (method.Elevated && _runtime.RunMode == "console")
                return Refuse(ScanErrorCodes.Forbidden, "Esto solo lo hace el servicio instalado, no el modo de prueba.", id);
            // Allows is asked on every request, so the table stores only the feature name and
            // never the license state.
            if (method.Feature is { } feature && !_license.Allows(feature))
                return Refuse(Editions.LockedError, "Esta función es de FORTRESS PRO.", id);
            // Privileged sees the raw params, so for RealtimeMethods.Set only a request to disable
            // needs the PIN. While no PIN is configured, no method is held back here.
            if (_pin.Configured && method.Privileged(request.Params) && !Unlocked(client))
                return Refuse(PinMethods.RequiredError, "Escribe la contraseña de protección para cambiar esto.", id);

            // Run may throw the exceptions handled below; its JsonElement becomes the Result of an
            // ok response.
            var result = await method.Run(request.Params, client, ct).ConfigureAwait(false);
            return JsonSerializer.SerializeToUtf8Bytes(new IpcResponse(id, true, result), IpcJsonContext.Default.IpcResponse);
        }
        catch (IpcException ex) { return Refuse(ex.Code, ex.Message, id); }
        catch (ScanException ex) { return Refuse(ex.Code, ex.Message, id); }
        catch (JsonException) { return Refuse(IpcErrorCodes.BadRequest, "Los parámetros no son válidos.", id); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only unexpected failures are logged; the contract refusals caught above are answered
            // without a log entry.
            _logger.LogError(ex, "Falló un pedido de la tubería");
            return Refuse(IpcErrorCodes.Internal, "Error interno del servicio: " + ex.Message, id);
        }
    }

    /// <summary>Una respuesta de error ya serializada.</summary>
    public byte[] Refuse(string code, string message, string id = "") =>
        JsonSerializer.SerializeToUtf8Bytes(new IpcResponse(id, false, null, new IpcError(code, message)), IpcJsonContext.Default.IpcResponse);

    /// <summary>
    /// True only for the exact ClientContext object that was unlocked; a missing entry counts as
    /// locked. PipeServer keeps one ClientContext per connection, so an unlock lasts for that
    /// connection.
    /// </summary>
    private bool Unlocked(ClientContext client) => _unlocked.TryGetValue(client, out var box) && box.Value;

    /// <summary>
    /// AddOrUpdate replaces any earlier box. The table holds its keys weakly, so the entry goes
    /// away with the ClientContext. Nothing in this class ever sets the box back to false.
    /// </summary>
    private void Unlock(ClientContext client) => _unlocked.AddOrUpdate(client, new StrongBox<bool>(true));

    // ------------------------------------------------------------ ayudas

    private static T Params<T>(JsonElement? p, JsonTypeInfo<T> info) =>
        (p is { ValueKind: JsonValueKind.Object } e ? e.Deserialize(info) : default)
        ?? throw new IpcException(IpcErrorCodes.BadRequest, "Faltan los parámetros.");

    /// <summary>
    /// Unlike Params, a missing or non-object params gives null instead of an error. A params
    /// object that fails to deserialize still throws JsonException, which DispatchAsync answers as
    /// BadRequest.
    /// </summary>
    private static T? Optional<T>(JsonElement? p, JsonTypeInfo<T> info) where T : class =>
        p is { ValueKind: JsonValueKind.Object } e ? e.Deserialize(info) : null;

    /// <summary>
    /// Serializes a ready value with the given type info and wraps it in a completed task, so
    /// synchronous entries fit the Task-returning Run delegate.
    /// </summary>
    private static Task<JsonElement> Done<T>(T value, JsonTypeInfo<T> info) => Task.FromResult(JsonSerializer.SerializeToElement(value, info));

    /// <summary>
    /// Overload for hosts that return a Task: it awaits the task, then serializes the result; a
    /// fault in that task reaches DispatchAsync's catch blocks.
    /// </summary>
    private static async Task<JsonElement> Done<T>(Task<T> value, JsonTypeInfo<T> info) =>
        JsonSerializer.SerializeToElement(await value.ConfigureAwait(false), info);

    /// <summary>El SID con que se filtra lo que alguien puede ver; null (todo) para un administrador.</summary>
    private static string? Own(ClientContext c) => c.IsAdministrator ? null : c.UserSid;

    /// <summary>
    /// Privileged predicates: Always means that, once a PIN is configured, every call needs an
    /// unlocked session; Never means the method ignores the PIN.
    /// </summary>
    private static Func<JsonElement?, bool> Always => _ => true;
    private static Func<JsonElement?, bool> Never => _ => false;

    /// <summary>
    /// Refuses with PolicyLocks.LockedError and the cloud agent's own text when it reports a lock
    /// message for the item; a null message lets the call go on.
    /// </summary>
    private void CloudLock(string item)
    {
        if (_cloud.LockMessage(item) is { } message)
            throw new IpcException(PolicyLocks.LockedError, message);
    }

    /// <summary>
    /// Returns the item only if it exists and the caller is an administrator, matches its SID
    /// case-insensitively, or the item carries the well-known Everyone SID S-1-1-0. Otherwise it
    /// throws NotFound, so a non-owner cannot tell someone else's item from a missing one. Callers
    /// here use it only as a guard.
    /// </summary>
    private (QuarantineItem Item, string Owner) Held(long id, ClientContext c) =>
        _scan.Quarantine.Get(id) is { } x && (c.IsAdministrator || string.Equals(x.UserSid, c.UserSid, StringComparison.OrdinalIgnoreCase)
            || x.UserSid == "S-1-1-0")
            ? x : throw new IpcException(ScanErrorCodes.NotFound, "Ese elemento ya no está en cuarentena.");

    // ------------------------------------------------------------ métodos

    private Dictionary<string, Method> Methods()
    {
        // Short locals for the source-generated contexts; each Done call passes the type info from
        // whichever context registers that result type.
        var S = ScanJsonContext.Default;
        var D = DefenseJsonContext.Default;
        var R = RealtimeJsonContext.Default;
        var I = IntelJsonContext.Default;
        var M = MonitorJsonContext.Default;
        var L = LicenseJsonContext.Default;
        var P = PinJsonContext.Default;
        var C = CloudJsonContext.Default;
        var X = IpcJsonContext.Default;

        // Each entry reads as new(Elevated, Feature, Privileged, Run).
        return new Dictionary<string, Method>(StringComparer.Ordinal)
        {
            [IpcMethods.Ping] = new(false, null, Never, (_, _, _) =>
                Done(new PingResult("pong", ProtocolInfo.Version, _runtime.Version), X.PingResult)),
            [IpcMethods.GetStatus] = new(false, null, Never, (_, _, _) => Done(Status(), X.ServiceStatus)),
            [IpcMethods.GetRecentEvents] = new(false, null, Never, (p, _, _) =>
                Done(new RecentEventsResult(_events.Recent(Optional(p, S.LimitParams)?.Limit ?? 30)), X.RecentEventsResult)),

            // --- análisis y cuarentena
            [ScanMethods.Start] = new(true, null, Never, (p, c, _) =>
            {
                // Params throws BadRequest when params is missing or is not an object; the job is
                // started with the caller's SID.
                var a = Params(p, S.ScanStartParams);
                return Done(new ScanStartResult(_scan.Jobs.Start(a.Paths, a.Label, c.UserSid)), S.ScanStartResult);
            }),
            [ScanMethods.Get] = new(false, null, Never, (p, c, _) =>
                Optional(p, S.JobIdParams) is { JobId: > 0 } a
                    ? Done(_scan.Jobs.Get(a.JobId, Own(c)) ?? throw new IpcException(ScanErrorCodes.NotFound, "Ese análisis no existe."), S.ScanJobInfo)
                    : Done(new ScanHistoryResult(_scan.Jobs.Active(Own(c))), S.ScanHistoryResult)),
            [ScanMethods.Cancel] = new(true, null, Never, (p, c, _) =>
                _scan.Jobs.Cancel(Params(p, S.JobIdParams).JobId, Own(c))
                    ? Done(new ActionResult(true, "Se pidió parar el análisis."), S.ActionResult)
                    : throw new IpcException(ScanErrorCodes.NotFound, "Ese análisis no está en marcha.")),
            [ScanMethods.History] = new(false, null, Never, (p, c, _) =>
                Done(new ScanHistoryResult(_scan.Jobs.History(Own(c), Optional(p, S.LimitParams)?.Limit ?? 30)), S.ScanHistoryResult)),
            [ScanMethods.Report] = new(false, null, Never, (p, c, _) =>
                Done(_scan.Jobs.Report(Params(p, S.JobIdParams).JobId, Own(c)) ?? throw new IpcException(ScanErrorCodes.NotFound, "Ese análisis no existe."), S.ScanReport)),
            [ScanMethods.QuarantineDetection] = new(true, null, Never, (p, c, _) =>
                Done(_scan.Jobs.QuarantineDetection(Params(p, S.IdParams).Id, c.UserSid, c.IsAdministrator, c.FileAccess()), S.ActionResult)),
            [ScanMethods.QuarantineList] = new(false, null, Never, (_, c, _) =>
                Done(new QuarantineListResult(_scan.Quarantine.List(Own(c)).Select(x => x.Item).ToList()), S.QuarantineListResult)),
            [ScanMethods.QuarantineRestore] = new(true, null, Always, (p, c, _) =>
            {
                // RestoreParams comes from the defense context, while the result uses the scan
                // context.
                var a = Params(p, D.RestoreParams);
                // The ownership check runs before the file is touched; its NotFound stops the
                // restore.
                Held(a.Id, c);
                // QuarantineException is rethrown as RestoreFailed, so the client gets that
                // contract code instead of an internal error.
                try { _scan.Quarantine.Restore(a.Id, c.FileAccess(), a.Folder); }
                catch (QuarantineException ex) { throw new IpcException(ScanErrorCodes.RestoreFailed, ex.Message); }
                // The event is recorded only after Restore returns without throwing.
                _events.Add("info", "quarantine", $"{c.DisplayName} restauró un archivo de la cuarentena.");
                return Done(new ActionResult(true, "Restaurado."), S.ActionResult);
            }),
            [ScanMethods.QuarantineDelete] = new(true, null, Always, (p, c, _) =>
            {
                var id = Params(p, S.IdParams).Id;
                // Delete runs only if the caller passes the same ownership check as restore.
                Held(id, c);
                _scan.Quarantine.Delete(id);
                return Done(new ActionResult(true, "Borrado de la cuarentena."), S.ActionResult);
            }),

            // --- defensa
            [DefenseMethods.Status] = new(false, null, Never, (_, _, _) => Done(_defense.Status(), D.DefenseStatus)),
            [DefenseMethods.RansomwareCandidates] = new(false, Editions.Ransomware, Never, (_, c, _) =>
                Done(new RestoreCandidatesResult(_defense.Candidates(c)), D.RestoreCandidatesResult)),
            [DefenseMethods.RansomwareRestore] = new(false, Editions.Ransomware, Never, (p, c, _) =>
                Done(_defense.Restore(Params(p, D.PathsParams).Paths ?? [], c), D.RestoreResult)),
            [DefenseMethods.RansomwareEndLockdown] = new(false, Editions.Ransomware, Always, (_, c, _) =>
            {
                // Needs the Ransomware feature and, once a PIN is configured, an unlocked session;
                // the caller's display name goes to the host.
                _defense.EndLockdown(c.DisplayName);
                return Done(new ActionResult(true, "Terminó el encierro del respaldo."), S.ActionResult);
            }),
            [DefenseMethods.Connections] = new(false, null, Never, (_, _, _) => Done(new ConnectionsResult(_defense.ConnectionsList()), D.ConnectionsResult)),
            [DefenseMethods.FirewallBlock] = new(false, Editions.Firewall, Always, (p, c, _) =>
            {
                var a = Params(p, D.FirewallRuleParams);
                // InvalidOperationException and ArgumentException from Block become BadRequest
                // with the host's text; a missing reason gets a default text.
                try { _defense.Block(a.Kind, a.Value, a.Reason ?? "Bloqueado a mano.", c.DisplayName); }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { throw new IpcException(IpcErrorCodes.BadRequest, ex.Message); }
                return Done(new ActionResult(true, "Bloqueado."), S.ActionResult);
            }),
            [DefenseMethods.FirewallUnblock] = new(false, Editions.Firewall, Always, (p, c, _) =>
            {
                var a = Params(p, D.FirewallRuleParams);
                // Unblock reports whether a rule was removed; "not blocked" comes back as ok false
                // inside the result, not as an error response.
                var removed = _defense.Unblock(a.Kind, a.Value, c.DisplayName);
                return Done(new ActionResult(removed, removed ? "Se quitó el bloqueo." : "No estaba bloqueado."), S.ActionResult);
            }),
            [DefenseMethods.UsbSetMode] = new(false, Editions.UsbControl, Always, (p, c, _) =>
            {
                // The cloud lock is checked before parsing, so a locked policy answers LockedError
                // even for an invalid mode.
                CloudLock(PolicyLocks.Usb);
                // Enum.TryParse also accepts numeric strings such as "7", and IsDefined rejects
                // numbers that name no UsbMode member; names match case-insensitively.
                if (!Enum.TryParse<UsbMode>(Params(p, D.UsbModeParams).Mode, ignoreCase: true, out var mode) || !Enum.IsDefined(mode))
                    throw new IpcException(IpcErrorCodes.BadRequest, "Modo de USB desconocido.");
                // Lacking permission to change the USB mode comes back as an ok-false result, not
                // as an error response.
                try { _defense.SetUsbMode(mode); }
                catch (UnauthorizedAccessException ex) { return Done(new ActionResult(false, ex.Message), S.ActionResult); }
                return Done(new ActionResult(true, $"Modo USB: {mode}."), S.ActionResult);
            }),
            [DefenseMethods.AlertsSince] = new(false, null, Never, (p, _, _) =>
            {
                // AfterId works as a cursor: the id in the answer is the cursor for the next call.
                var after = Params(p, D.AlertsSinceParams).AfterId;
                // Sin marca (negativa) se empieza desde la última alerta, sin traer las viejas.
                if (after < 0) return Done(new AlertsResult(_realtime.Incidents.LastAlertId(), []), D.AlertsResult);
                var alerts = _realtime.Incidents.AlertsSince(after);
                // Example: AfterId 5 with alerts 6 and 9 returns id 9; with no new alerts it
                // returns 5 again, so the client can keep polling with the id it received.
                return Done(new AlertsResult(alerts.Count > 0 ? alerts[^1].Id : after, alerts), D.AlertsResult);
            }),
            [DefenseMethods.QuarantineRescan] = new(false, null, Never, (_, c, _) =>
            {
                // The counts go into the message, and ok is true even when nothing was rescanned.
                var (rescanned, removed) = _scan.Jobs.RescanQuarantine(Own(c));
                return Done(new ActionResult(true, $"Se revisaron {rescanned} archivo(s); {removed} seguían infectados y se borraron."), S.ActionResult);
            }),
            [DefenseMethods.ProtectedSites] = new(false, Editions.SafePay, Always, (p, c, _) =>
            {
                // Sites are stored under the caller's SID; a missing list is passed to the host as
                // empty.
                var saved = _defense.SetProtectedSites(c.UserSid, Params(p, D.ProtectedSitesParams).Sites ?? []);
                return Done(new ActionResult(true, $"{saved} sitio(s) protegido(s)."), S.ActionResult);
            }),
            [DefenseMethods.WebCheck] = new(false, null, Never, (p, _, _) => Done(WebCheck(Params(p, D.WebCheckParams).Url), D.WebCheckResult)),

            // --- tiempo real
            [RealtimeMethods.Status] = new(false, null, Never, (_, _, _) => Done(_realtime.Host.Status(), R.RealtimeStatus)),
            [RealtimeMethods.Incidents] = new(false, null, Never, (p, _, _) =>
                Done(new IncidentsResult(_realtime.Incidents.Recent(Optional(p, S.LimitParams)?.Limit ?? 30)), R.IncidentsResult)),
            [RealtimeMethods.IncidentsClear] = new(true, null, Always, (p, _, _) =>
                Done(new IncidentClearInfo(_realtime.Incidents.Clear(Optional(p, R.IncidentsClearParams)?.Ids ?? [])), X.IncidentClearInfo)),
            // Apagar el tiempo real es lo que guarda el PIN y lo que bloquea la nube; encenderlo, no.
            [RealtimeMethods.Set] = new(true, null, p => Optional(p, R.RealtimeSetParams) is { Enabled: false }, async (p, c, _) =>
            {
                // Enabled is read again with Params, which throws on missing params, while the
                // Privileged predicate read the same params with Optional.
                var enabled = Params(p, R.RealtimeSetParams).Enabled;
                if (!enabled) CloudLock(PolicyLocks.Realtime);
                await _realtime.Host.SetAsync(enabled).ConfigureAwait(false);
                // The status is read after SetAsync completes, so the answer shows the new state.
                return JsonSerializer.SerializeToElement(_realtime.Host.Status(), R.RealtimeStatus);
            }),

            // --- ataques en el mundo
            [IntelMethods.World] = new(false, null, Never, (_, _, _) => Done(_world.Status(), I.WorldThreatsResult)),
            [IntelMethods.WorldSet] = new(false, null, Always, async (p, c, _) =>
            {
                // Both enabling and disabling need an unlocked session once a PIN is configured.
                await _world.SetAsync(Params(p, I.WorldSetParams).Enabled, c.DisplayName).ConfigureAwait(false);
                return JsonSerializer.SerializeToElement(_world.Status(), I.WorldThreatsResult);
            }),
            [IntelMethods.WorldKey] = new(false, null, p => Optional(p, I.WorldKeyParams) is not null, async (p, c, ct) =>
            {
                // Without a params object this only reads the stored key (empty when none is
                // stored) and needs no PIN; with one, it stores a key.
                if (Optional(p, I.WorldKeyParams) is not { } a)
                    return JsonSerializer.SerializeToElement(new WorldKeyParams(_world.Key() ?? ""), I.WorldKeyParams);
                // Storing, clearing included, needs an active license; this check runs after the
                // PIN gate.
                if (!_license.IsLicensed)
                    throw new IpcException(LicenseMethods.RequiredError, "Guardar la llave es de las licencias activas.");
                // The key is trimmed, so a whitespace-only key becomes empty, which clears the key
                // and skips the online test.
                var key = a.Key?.Trim() ?? "";
                // The key is tested only when the intel host exposes Arcs; otherwise a non-empty
                // key is saved without a test.
                if (key.Length > 0 && _world.Arcs is { } arcs && !await arcs.TestKeyAsync(key, ct).ConfigureAwait(false))
                    throw new IpcException(IpcErrorCodes.BadRequest, "AbuseIPDB rechazó esa llave.");
                // A new SettingsStore is made over the shared database for this write.
                new SettingsStore(_database).Set(WorldIntelHost.KeySetting, key);
                _events.Add("info", "intel", $"{c.DisplayName} {(key.Length > 0 ? "guardó" : "quitó")} la llave de AbuseIPDB.");
                return JsonSerializer.SerializeToElement(new WorldKeyParams(key), I.WorldKeyParams);
            }),

            // --- monitor de recursos
            [MonitorMethods.List] = new(false, null, Never, (p, c, _) =>
            {
                // Missing params fall back to a default MonitorListParams, and the sort falls back
                // to cpu.
                var a = Optional(p, M.MonitorListParams) ?? new MonitorListParams();
                return Done(_monitor.List(a.Sort ?? "cpu", a.Limit, Who(c)), M.MonitorListResult);
            }),
            [MonitorMethods.Details] = new(false, null, Never, (p, c, _) => Done(_monitor.Details(Params(p, M.MonitorDetailsParams).Key, Who(c)), M.MonitorDetailsResult)),
            [MonitorMethods.Close] = new(false, null, Never, (p, c, _) =>
            {
                var a = Params(p, M.MonitorCloseParams);
                return Done(_monitor.Close(a.Key, a.Pid, Who(c)), M.MonitorCloseResult);
            }),

            // --- licencia
            [LicenseMethods.Status] = new(false, null, Never, (_, _, _) => Done(_license.Status(), L.LicenseStatus)),
            [LicenseMethods.Activate] = new(false, null, Never, (p, c, ct) => Done(_license.ActivateAsync(Params(p, L.LicenseActivateParams).Key, c.DisplayName, ct), L.LicenseStatus)),
            [LicenseMethods.Refresh] = new(false, null, Never, (_, _, ct) => Done(_license.RefreshAsync(ct), L.LicenseStatus)),

            // --- PIN
            [PinMethods.Status] = new(false, null, Never, (_, c, _) => Done(PinStatus(c), P.PinStatus)),
            [PinMethods.Set] = new(false, null, Never, (p, c, _) =>
            {
                // PinSetParams is shared with reset; here NewPin is used, falling back to Pin when
                // NewPin is null.
                var a = Params(p, P.PinSetParams);
                // Setting a first PIN needs no PIN; once one exists, this method refuses and reset
                // must be used.
                if (_pin.Configured) throw new IpcException(IpcErrorCodes.BadRequest, "Ya hay una contraseña: cámbiala con la actual.");
                if (!_pin.SetFirst(a.NewPin ?? a.Pin, c.DisplayName))
                    throw new IpcException(IpcErrorCodes.BadRequest, $"La contraseña tiene que tener entre {PinGuard.MinLength} y {PinGuard.MaxLength} caracteres.");
                // The session that set the PIN starts unlocked, so it is not asked for the PIN it
                // just chose.
                Unlock(c);
                return Done(PinStatus(c), P.PinStatus);
            }),
            [PinMethods.Unlock] = new(false, null, Never, (p, c, _) =>
            {
                // Pin() throws on Wrong or LockedOut; any other result falls through to the
                // unlock.
                Pin(_pin.Verify(Params(p, P.PinUnlockParams).Pin, c.DisplayName));
                Unlock(c);
                return Done(PinStatus(c), P.PinStatus);
            }),
            [PinMethods.Reset] = new(false, null, Never, (p, c, _) =>
            {
                var a = Params(p, P.PinSetParams);
                // Un administrador levanta el bloqueo (rompe el cristal); la prueba sigue siendo el PIN actual.
                if (c.IsAdministrator) _pin.ClearLockout(c.DisplayName);
                // Pin is checked as the current PIN and NewPin as the replacement; success unlocks
                // this session.
                Pin(_pin.Reset(a.Pin, a.NewPin, c.DisplayName));
                Unlock(c);
                return Done(PinStatus(c), P.PinStatus);
            }),

            // --- actualizaciones
            [UpdateMethods.Status] = new(false, null, Never, (_, _, _) => Done(_updater.Status(), UpdateJsonContext.Default.UpdateStatus)),
            [UpdateMethods.Check] = new(true, null, Never, (_, _, ct) => Done(_updater.CheckAsync(install: false, ct: ct), UpdateJsonContext.Default.UpdateStatus)),
            [UpdateMethods.Install] = new(true, null, Always, (_, _, _) =>
            {
                // The reopen flag is set before the background install starts; the status returned
                // is the one read right after the start, not the install's outcome.
                _updater.ReopenAfterInstall(true);
                _updater.InstallInBackground();
                return Done(_updater.Status(), UpdateJsonContext.Default.UpdateStatus);
            }),

            // --- consola en la nube
            [CloudAgentMethods.Status] = new(false, null, Never, (_, _, _) => Done(_cloud.Status(), C.CloudAgentStatus)),
            [CloudAgentMethods.Enroll] = new(false, null, Always, async (p, c, ct) =>
            {
                var a = Params(p, C.CloudEnrollParams);
                // EnrollAsync reports failure as a (false, message) pair, which becomes
                // BadRequest; a missing server or code is passed as an empty string.
                var (ok, message) = await _cloud.EnrollAsync(a.Server ?? "", a.Code ?? "", a.Name, c.DisplayName, ct).ConfigureAwait(false);
                if (!ok) throw new IpcException(IpcErrorCodes.BadRequest, message);
                return JsonSerializer.SerializeToElement(_cloud.Status(), C.CloudAgentStatus);
            }),
            [CloudAgentMethods.Leave] = new(false, null, Always, (_, c, _) =>
            {
                // Leaving needs an unlocked session once a PIN is configured; the status read
                // after leaving is returned.
                _cloud.Leave(c.DisplayName);
                return Done(_cloud.Status(), C.CloudAgentStatus);
            }),
        };
    }

    /// <summary>
    /// Monitor calls receive the caller's SID and admin flag; any filtering is left to the monitor.
    /// </summary>
    private static MonitorRequester Who(ClientContext c) => new(c.UserSid, c.IsAdministrator);

    /// <summary>
    /// Maps the guard's check to WrongError or LockedError; any other value returns normally.
    /// </summary>
    private static void Pin(PinGuard.Check check)
    {
        if (check == PinGuard.Check.Wrong) throw new IpcException(PinMethods.WrongError, "La contraseña no es correcta.");
        if (check == PinGuard.Check.LockedOut) throw new IpcException(PinMethods.LockedError, "Demasiados intentos: espera un rato.");
    }

    /// <summary>
    /// Unlocked is true whenever no PIN is configured, so a PIN-less install reports an open
    /// session.
    /// </summary>
    private PinStatus PinStatus(ClientContext c) => new(_pin.Configured, _pin.LockedUntil, !_pin.Configured || Unlocked(c), _pin.AttemptsLeft);

    /// <summary>
    /// El sitio de una dirección: bloqueado si está en la lista de sitios peligrosos (con la
    /// defensa web) o si es un sitio protegido, que se abre con «Pago seguro».
    /// </summary>
    private WebCheckResult WebCheck(string url)
    {
        // The Web feature gates only the threat-list check, while protected sites need SafePay.
        // Example: with neither feature, a URL with a domain returns not blocked, its host, and
        // pro false.
        var pro = _license.Allows(Editions.Web);
        // An address from which ProtectedSites.Domain gets no domain is never blocked and has no
        // host in the answer.
        if (ProtectedSites.Domain(url) is not { } host) return new WebCheckResult(false, null, null, pro);
        // The threat list is checked first, so a host found on it and among the protected sites is
        // reported as dangerous.
        if (pro && _defense.Intel.MatchDomain(host) is { } entry)
            return new WebCheckResult(true, host, $"Sitio peligroso de la lista de amenazas ({entry}).", pro);
        if (_license.Allows(Editions.SafePay) && _defense.Sites.Match(host) is { } site)
            return new WebCheckResult(true, host, $"pagoseguro: {site} es uno de tus sitios protegidos; ábrelo con «Pago seguro».", pro);
        return new WebCheckResult(false, host, null, pro);
    }

    private ServiceStatus Status()
    {
        // now is taken once, and the cast truncates uptime to whole seconds: 90.9 seconds reports
        // 90.
        var now = DateTimeOffset.UtcNow;
        // Module states come from a LocalCloudTarget built fresh over the realtime host, defense
        // and quarantine on each status call.
        var modules = new LocalCloudTarget(_realtime.Host, _defense, _scan.Quarantine).Modules()
            .Select(m => new ModuleStatus(m.Id, m.State)).ToList();
        return new ServiceStatus(_runtime.Version, ProtocolInfo.Version, _runtime.RunMode, _runtime.StartedAt,
            (long)(now - _runtime.StartedAt).TotalSeconds, _runtime.ActiveConnections,
            new DatabaseStatus(_database.FilePath, _database.SchemaVersion, _database.JournalMode, _database.Healthy,
                _database.IntegrityCheckedAt, _database.RecoveredFromCorruption, _database.SizeBytes()),
            new LogStatus(_logs.Directory, _logs.CurrentFile, _logs.TotalBytes()),
            modules,
            _scan.Engines.Select(e => new EngineInfo(e.Id, e.DisplayName, e.Health.Available, e.Health.Detail)).ToList(),
            _scan.Signatures.Count,
            _cloud.Locks());
    }
}
