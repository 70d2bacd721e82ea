using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;
using Fortress.Contracts;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Security;
using Fortress.Core.Storage;
using Fortress.Defense.Network;
using Fortress.Defense.Ransomware;
using Fortress.Defense.Usb;
using Fortress.Defense.Firewall;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Sources;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Fortress.Realtime.Behavior;
using Fortress.Realtime.Correlation;

namespace Fortress.Core.Defense;

/// <summary>La parte de Fortress Pro que corre en el núcleo: listas de amenazas, firewall, canarios, bóveda de respaldo y control del USB.</summary>
[SupportedOSPlatform("windows")]
public sealed class DefenseHost : IHostedService, IRealtimeExtension, IDisposable
{
    private readonly DefenseSettings _settings;
    private readonly FortressDatabase _db;
    private readonly EventStore _events;
    private readonly IncidentStore _incidents;
    private readonly QuarantineStore _quarantine;
    private readonly SettingsStore _store;
    private readonly FortressPaths _paths;
    private readonly ILogger<DefenseHost> _logger;
    private const string SitesKey = "web.protectedSites";
    private CancellationTokenSource? _attached;
    private RealtimeSupervisor? _supervisor;
    private readonly CancellationTokenSource _life = new();
    private readonly List<Task> _loops = new();
    private Task _attachedRun = Task.CompletedTask;

    public WfpFirewall Firewall { get; } = new();
    public CanaryManager Canaries { get; } = new();

    /// <summary>Sitios protegidos de Pago seguro: los únicos que puede usar el modo.</summary>
    public ProtectedSites Sites { get; } = new();

    /// <summary>Si la licencia actual permite estas funciones (hoy, la edición Pro). Se reevalúa al aplicar o quitar una licencia.</summary>
    public Func<bool> IsLicensed { get; set; } = () => true;

    /// <summary>Si una función está permitida por la licencia actual (web, ransomware, pagoseguro…).</summary>
    public Func<string, bool> Allows { get; set; } = _ => true;

    /// <summary>El tamaño que da la licencia a la bóveda.</summary>
    public Func<long> VaultQuota { get; set; } = () => 5L * 1024 * 1024 * 1024;
    private bool _appliedLicensed = true;

    public DefenseHost(DefenseSettings settings, FortressPaths paths, FortressDatabase db, EventStore events, IncidentStore incidents,
        QuarantineStore quarantine, FileScanner scanner, SettingsStore store, ILogger<DefenseHost> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _settings = settings;
        _db = db;
        _events = events;
        _incidents = incidents;
        _quarantine = quarantine;
        _store = store;
        _paths = paths;
        _logger = logger;

        ListsFolder = Directory.CreateDirectory(Path.Combine(paths.Root, "web")).FullName;
        EnsureListFile(Path.Combine(ListsFolder, "dominios.txt"), "Dominios peligrosos, uno por línea (también bloquea sus subdominios).");
        EnsureListFile(Path.Combine(ListsFolder, "ips.txt"), "Direcciones IP peligrosas, una por línea (IPv4 o IPv6).");

        var updated = Path.Combine(paths.Root, "listas");
        Intel = new ThreatIntel(
            Path.Combine(ListsFolder, "dominios.txt"), Path.Combine(ListsFolder, "ips.txt"),
            Path.Combine(updated, "dominios.txt"), Path.Combine(updated, "ips.txt"));

        var vaultDir = Path.Combine(paths.Root, "respaldo");
        Vault = new VersionVault(vaultDir, settings.VaultQuotaBytes ?? DefaultQuota(vaultDir));
        Usb = new UsbGuard(scanner, settings.UsbVolumes);
        Connections = new ConnectionSource(settings.ConnectionsInterval, settings.IncludeLoopback);
        Sites.Import(_store.Get(SitesKey));
    }

    /// <summary>Configura — y guarda — los sitios protegidos de un cliente: donde su navegador sí puede entrar con Pago seguro.</summary>
    public int SetProtectedSites(string sid, IEnumerable<string> sites)
    {
        var saved = Sites.Set(sid, sites);
        // The whole set is saved after every change so the constructor can import it again on the
        // next start.
        _store.Set(SitesKey, Sites.Export());
        return saved;
    }

    /// <summary>Carpeta de las listas propias (dominios.txt e ips.txt).</summary>
    public string ListsFolder { get; }
    public ThreatIntel Intel { get; }
    public VersionVault Vault { get; }
    public UsbGuard Usb { get; }
    public ConnectionSource Connections { get; }

    /// <summary>Null hasta que arranca la defensa de ransomware (si la licencia la permite).</summary>
    public RansomwareGuard? Guard { get; private set; }

    /// <summary>Null hasta que arranca la defensa web (si la licencia la permite).</summary>
    public NetworkGuard? Network { get; private set; }

    public UsbMode UsbMode =>
        Enum.TryParse(_store.Get("usb.mode"), out UsbMode policy) ? UsbGuard.ReadPolicy(policy) : UsbGuard.ReadPolicy(UsbMode.Detect);

    /// <summary>La cuota por defecto de la bóveda: 5 GB o el 10 % del espacio libre de la unidad, lo que sea menor.</summary>
    private static long DefaultQuota(string dir)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
        // The result is 5 GB or a tenth of the free space, whichever is smaller. With 40 GB free
        // this gives 4 GB. With 200 GB free the 20 GB is capped at 5 GB.
        return Math.Min(5L * 1024 * 1024 * 1024, drive.AvailableFreeSpace / 10);
    }

    private static void EnsureListFile(string file, string header)
    {
        // The file is written only when it is missing, so entries a user has added are never
        // overwritten.
        if (!File.Exists(file))
            File.WriteAllText(file, "# " + header + "\n# Las listas oficiales llegan con Fortress Update. Líneas que empiezan con # se ignoran.\n");
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The license state applied at start is recorded so that ApplyLicense acts only on a real
        // change.
        _appliedLicensed = IsLicensed();
        if (!_appliedLicensed)
            // Sin suscripción, el control de USB es de Pro: se suelta hasta el día que la licencia se aplique.
            ReleaseUsb();
        else if (Firewall.Open())
            // Al volver a arrancar, las reglas vuelven a vigilar aunque el firewall las hubiera perdido.
            foreach (var (kind, value, reason) in StoredRules())
                try { Apply(kind, value, reason); }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                { _events.Add("warning", "firewall", $"No se pudo volver a aplicar la regla {kind} {value}: {ex.Message}"); }
        Usb.Scanned += OnUsbScanned;
        // CancellationToken.None is passed so the loops always start. They stop only through
        // _life, which StopAsync cancels.
        _loops.Add(Task.Run(() => Usb.RunAsync(() => UsbMode, _life.Token), CancellationToken.None));
        _loops.Add(Task.Run(() => RetentionLoopAsync(_life.Token), CancellationToken.None));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _life.CancelAsync().ConfigureAwait(false);
        // The wait lasts up to 10 seconds. Timeout or cancellation is swallowed so the firewall is
        // still disposed.
        try { await Task.WhenAll(_loops).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
        Firewall.Dispose();
    }

    /// <summary>La cuarentena envejece sola: al arrancar y luego cada día quita lo que pasó su retención o su cupo.</summary>
    private async Task RetentionLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
        // The do-while runs a purge right at start and then once a day. Cancelling _life ends the
        // wait with an OperationCanceledException, which StopAsync ignores.
        do
        {
            // An IO or quarantine error is logged and the loop carries on to the next day instead
            // of dying.
            try { _quarantine.Purge(_settings.QuarantineRetentionDays, _settings.QuarantineMaxBytes); }
            catch (Exception ex) when (ex is IOException or QuarantineException) { _logger.LogError(ex, "Retención de la cuarentena"); }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    /// <summary>Fuentes del motor en tiempo real que corren en el núcleo: conexiones y DNS.</summary>
    public IEnumerable<IActivitySource> Sources() => [Connections, new DnsSource()];

    /// <summary>Engancha al supervisor la defensa web y la de ransomware, según lo que permita la licencia.</summary>
    public void Attach(RealtimeSupervisor supervisor)
    {
        ArgumentNullException.ThrowIfNull(supervisor);
        _supervisor = supervisor;

        if (Allows("web"))
        {
            // Alerts with rule "net-pago" are raised under the "pago" category and all others
            // under "network". The protected sites are passed only when the license allows
            // "pagoseguro"; otherwise null is passed.
            Network = new NetworkGuard(Intel, Firewall, (a, p, act) => supervisor.RaiseAlert(a, a.RuleId == "net-pago" ? "pago" : "network", p, act), supervisor.Processes.Get,
                Allows("pagoseguro") ? Sites : null);
            supervisor.Observed += Network.OnActivity;
        }

        if (!Allows("ransomware"))
            return;
        // El cupo de la bóveda es el de la licencia, sin pasar del que toca por defecto.
        Vault.QuotaBytes = Math.Min(VaultQuota(), DefaultQuota(Path.Combine(_paths.Root, "respaldo")));
        Guard = new RansomwareGuard(Canaries, Vault, IsProtected, (a, p) => supervisor.RaiseAlert(a, "ransomware", p, null), supervisor.Processes.Get);
        supervisor.Observed += Guard.OnActivity;

        var folders = _settings.ProtectedFolders();
        Canaries.Deploy(folders);
        _attached = new CancellationTokenSource();
        var ct = _attached.Token;
        // The lambda captures this local rather than the Guard property, because DetachAsync sets
        // Guard to null while the task may still be running.
        var guard = Guard;
        // Compacting and taking the baseline run in the background, so Attach returns at once.
        // DetachAsync waits on this combined task and cancels it through _attached.
        _attachedRun = Task.WhenAll(guard.RunAsync(ct), Task.Run(async () =>
        {
            try
            {
                var after = Vault.Compact();
                if (after > 0) _events.Add("info", "ransomware", $"Respaldo ordenado: se quitaron {after} copias de archivos técnicos o que pasaban el límite. Ahora ocupa {Vault.Stats().Bytes / (1024 * 1024)} MB.");
                await guard.BaselineAsync(folders, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { _logger.LogWarning(ex, "No se pudo ordenar el respaldo"); }
        }, CancellationToken.None));
    }

    /// <summary>Se desengancha del supervisor y espera a que paren las tareas de la defensa de ransomware.</summary>
    public async Task DetachAsync()
    {
        if (_supervisor is not null)
        {
            // Handlers are removed before cancelling, so no new activity reaches a guard that is
            // shutting down.
            if (Guard is not null) _supervisor.Observed -= Guard.OnActivity;
            if (Network is not null) _supervisor.Observed -= Network.OnActivity;
        }
        if (_attached is not null)
        {
            await _attached.CancelAsync().ConfigureAwait(false);
            // The wait lasts at most 10 seconds. A timeout is swallowed so that detaching always
            // finishes and clears the state below.
            try { await _attachedRun.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
            _attached.Dispose();
            _attached = null;
        }
        // Clearing these makes Status report both defenses as not running and lets a later Attach
        // build fresh ones.
        Guard = null;
        Network = null;
        _supervisor = null;
    }

    /// <summary>Si la ruta cae dentro de una carpeta protegida.</summary>
    public bool IsProtected(string path) =>
        _settings.ProtectedFolders().Any(f => path.StartsWith(Path.TrimEndingDirectorySeparator(f) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    public DefenseStatus Status()
    {
        var stats = Vault.Stats();
        return new DefenseStatus(
            new RansomwareInfo(Canaries.Count, _settings.ProtectedFolders(), stats.Files, stats.Versions, stats.Bytes, stats.QuotaBytes, stats.Lockdown, Guard?.Attacks ?? 0, Guard is not null),
            new NetworkInfo(Firewall.Available, Firewall.Detail, Rules(), Intel.DomainCount, Intel.IpCount, ListsFolder, Network?.BlockedConnections ?? 0, Network?.BlockedDomains ?? 0),
            new UsbInfo(UsbMode.ToString().ToLowerInvariant(), Usb.Reports.Select(r =>
                new UsbReportInfo(r.Volume.Root, r.Volume.Label, r.Files, r.Detections.Count, r.Warnings, r.Time)).ToList()),
            _settings.QuarantineRetentionDays);
    }

    /// <summary>Los archivos que se pueden traer de la bóveda: al que no es administrador, solo los de su perfil.</summary>
    public IReadOnlyList<RestoreCandidate> Candidates(ClientContext client)
    {
        ArgumentNullException.ThrowIfNull(client);
        // A non-administrator sees only versions under their own profile. The list is capped at
        // 5000 entries and only considers versions from before the lockdown.
        // A SID without a profile entry sees nothing.
        var profile = client.IsAdministrator ? null : ProfileOf(client.UserSid);
        if (!client.IsAdministrator && profile is null) return [];
        return Vault.RestoreCandidates(profile, Vault.LockdownSince, 5000)
            .Select(v => new RestoreCandidate(v.Path, v.Size, v.Time)).ToList();
    }

    /// <summary>Trae de la bóveda la última versión anterior al encierro de cada archivo de la lista.</summary>
    public RestoreResult Restore(IReadOnlyList<string> paths, ClientContext client)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(client);
        var requestedProfile = client.IsAdministrator ? null : ProfileOf(client.UserSid);

        var restored = 0;
        var issues = new List<string>();
        // At most 10,000 paths are handled per request, and any extra paths are ignored silently.
        foreach (var path in paths.Take(10_000))
        {
            // The backslash is appended so that a profile such as "C:\Users\ana" does not grant
            // access to "C:\Users\ana2".
            // A non-administrator whose SID has no profile entry owns no path.
            if (!client.IsAdministrator && (requestedProfile is null || !path.StartsWith(requestedProfile + "\\", StringComparison.OrdinalIgnoreCase)))
            { issues.Add(path + ": no es tuyo"); continue; }
            // Only a version older than the lockdown start is used, so files written during an
            // attack are not brought back.
            var version = Vault.Latest(path, Vault.LockdownSince);
            if (version is null) { issues.Add(path + ": no hay copia"); continue; }
            // Only successful restores are counted. A failure is added to the issue list and the
            // loop moves on to the next path.
            try { Vault.Restore(version, client.FileAccess()); restored++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            { issues.Add(path + ": " + ex.Message); }
        }

        _events.Add("info", "ransomware", $"Se restauraron {restored} documento(s) desde el respaldo ({issues.Count} con problemas).");
        return new RestoreResult(restored, issues);
    }

    /// <summary>Perfil del usuario a partir del SID: el del que pide, no el primero que haya en la máquina.</summary>
    internal static string? ProfileOf(string sid)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
        // The path is expanded and stripped of a trailing backslash so that the prefix check in
        // Restore can add exactly one. The method returns null when the SID has no profile entry.
        return key?.GetValue("ProfileImagePath") is string profile ? Environment.ExpandEnvironmentVariables(profile).TrimEnd('\\') : null;
    }

    public IReadOnlyList<ConnectionInfo> ConnectionsList() => Connections.Current
        .Select(c => new ConnectionInfo(c.Pid, ProcessName(c.Pid), c.RemoteAddress.ToString(), c.RemotePort, c.State, Intel.IsBlockedIp(c.RemoteAddress)))
        .OrderBy(c => c.Process, StringComparer.OrdinalIgnoreCase).ToList();

    private static string ProcessName(int pid) { try { using var p = Process.GetProcessById(pid); return p.ProcessName; } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return $"pid {pid}"; } }

    public void Block(string kind, string value, string reason, string who)
    {
        // This throws before anything is stored, so no rule reaches the table while the firewall
        // is unavailable.
        if (!Firewall.Available) throw new InvalidOperationException(Firewall.Detail);
        Apply(kind, value, reason);
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // INSERT OR IGNORE lets the same rule be blocked twice without an error.
        cmd.CommandText = "INSERT OR IGNORE INTO firewall_rules (kind, value, reason, created_by, created_at) VALUES ($k, $v, $r, $w, $t);";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$r", reason);
        cmd.Parameters.AddWithValue("$w", who);
        cmd.Parameters.AddWithValue("$t", FortressDatabase.Now());
        cmd.ExecuteNonQuery();
        _events.Add("warning", "firewall", $"{who} bloqueó {(kind == "ip" ? "la dirección" : "el programa")} {value}.");
    }

    public bool Unblock(string kind, string value, string who)
    {
        // The call reports success if either the firewall or the table had the rule, so a rule
        // that exists in only one place still counts as removed.
        var removed = Firewall.Unblock(kind, kind == "app" ? Path.GetFullPath(value) : value);
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM firewall_rules WHERE kind = $k AND value = $v;";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$v", value);
        removed |= cmd.ExecuteNonQuery() > 0;
        if (removed) _events.Add("info", "firewall", $"{who} quitó el bloqueo de {value}.");
        return removed;
    }

    private void Apply(string kind, string value, string reason)
    {
        switch (kind)
        {
            case "ip":
                if (!IPAddress.TryParse(value, out var address)) throw new ArgumentException("Dirección IP no válida.");
                Firewall.BlockRemoteAddress(address, reason);
                break;
            case "app":
                // An app rule needs a fully qualified path to a file that exists. A relative path
                // or a missing file is rejected.
                if (!File.Exists(value) || !Path.IsPathFullyQualified(value)) throw new ArgumentException("Hay que indicar la ruta completa de un programa que exista.");
                Firewall.BlockApplication(value, reason);
                break;
            default:
                throw new ArgumentException("Tipo de regla no válido (ip o app).");
        }
    }

    private List<(string kind, string value, string reason)> StoredRules()
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT kind, value, reason FROM firewall_rules ORDER BY id;";
        using var reader = cmd.ExecuteReader();
        var rules = new List<(string kind, string value, string reason)>();
        while (reader.Read()) rules.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return rules;
    }

    private List<FirewallRuleInfo> Rules()
    {
        // Rules are keyed by "kind:value" and compared ignoring case. This marks which live
        // firewall blocks are also stored and will be reapplied on start.
        var stored = StoredRules().Select(x => x.kind + ":" + x.value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Firewall.Blocks
            .Select(b => new FirewallRuleInfo(b.Kind, b.Value, b.Reason, b.Since, stored.Contains(b.Kind + ":" + b.Value)))
            .ToList();
    }

    /// <summary>Sin suscripción las memorias USB se usan normalmente; si no hay permiso para cambiarlo, se sigue igual.</summary>
    private static void ReleaseUsb()
    {
        try { UsbGuard.WritePolicy(UsbMode.Off); }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>La licencia volvió a cambiar (alta o baja del plan): enciende o apaga firewall y control USB.</summary>
    public void ApplyLicense()
    {
        var licensed = IsLicensed();
        // Repeated calls with an unchanged license do nothing.
        if (licensed == _appliedLicensed) return;
        _appliedLicensed = licensed;
        if (!licensed)
        {
            // Turning the license off closes the firewall, and its blocks are no longer applied.
            // The stored rules stay in the table for when the license returns.
            Firewall.Dispose();
            ReleaseUsb();
            _events.Add("info", "firewall", "El firewall y el control de memorias USB son de FORTRESS PRO: en la edición Gratis quedan apagados.");
        }
        else
        {
            if (Firewall.Open())
                foreach (var (kind, value, reason) in StoredRules())
                    try { Apply(kind, value, reason); }
                    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                    { _events.Add("warning", "firewall", $"No se pudo volver a aplicar la regla {kind} {value}: {ex.Message}"); }
            // The USB policy is restored only when a valid saved mode exists. Lacking permission
            // to write it is ignored.
            if (Enum.TryParse(_store.Get("usb.mode"), out UsbMode policy))
                try { UsbGuard.WritePolicy(policy); } catch (UnauthorizedAccessException) { }
            _events.Add("info", "firewall", "Firewall y control de memorias USB encendidos (FORTRESS PRO).");
        }
    }

    public void SetUsbMode(UsbMode mode)
    {
        UsbGuard.WritePolicy(mode);
        // La elección queda para que el motor la vuelva a poner cuando arranque de nuevo.
        _store.Set("usb.mode", mode.ToString());
        _events.Add("warning", "usb", "Memorias USB: " + mode switch
        {
            UsbMode.Off => "se usan normalmente.",
            UsbMode.Detect => "se analizan al conectarlas.",
            UsbMode.ReadOnly => "solo lectura (no se puede copiar a ellas).",
            _ => "bloqueadas.",
        });
    }

    /// <summary>Lo que encontró el antivirus en una USB: en la lista de incidencias (igual que los del tiempo real) y en el registro.</summary>
    private void OnUsbScanned(UsbScanReport report)
    {
        // The key joins the drive root with the scan time in UTC ticks, so every scan of the same
        // drive opens its own incident.
        var incident = new Incident { Key = $"usb:{report.Volume.Root}{report.Time.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)}", RootPid = 0,
            RootName = $"USB {report.Volume.Root} {report.Volume.Label}".Trim(), Opened = report.Time, Updated = report.Time };
        foreach (var detection in report.Detections)
        {
            var action = "none: Solo se informa (sospechoso).";
            if (detection.Verdict == Verdict.Malicious && detection.Sha256 is not null)
            {
                // Lo malicioso se aparta a la cuarentena; si no se puede, la acción dice lo que pasó.
                try
                {
                    _quarantine.Quarantine(detection.Path, detection.Sha256, detection.Findings.First(f => f.Verdict == Verdict.Malicious).Name, DirectFileAccess.Instance, "S-1-1-0", source: "usb");
                    action = "quarantined: Apartado a la cuarentena.";
                }
                catch (QuarantineException ex) { action = "quarantine_failed: " + ex.Message; }
            }
            var item = new IncidentItem("usb", detection.Verdict == Verdict.Malicious ? "Archivo malicioso en una memoria USB" : "Archivo sospechoso en una memoria USB",
                detection.Verdict, detection.Findings.Max(f => f.Severity), 0, detection.Path,
                string.Join(" ", detection.Findings.Select(f => f.Detail).Distinct()), action, report.Time);
            incident.Items.Add(item);
            // Every item is recorded together with the same incident, so all results of one scan
            // stay grouped.
            _incidents.Record(incident, item);
        }
        foreach (var warning in report.Warnings)
        {
            var item = new IncidentItem("usb", "Truco de memoria USB infectada", Verdict.Suspicious, Severity.High, 0, report.Volume.Root, warning, "none: Revisa la memoria antes de abrir nada.", report.Time);
            incident.Items.Add(item);
            _incidents.Record(incident, item);
        }
        // The log entry is a warning whenever anything was found and info for a clean drive.
        _events.Add(report.Detections.Count > 0 || report.Warnings.Count > 0 ? "warning" : "info", "usb",
            $"Memoria {report.Volume.Root} analizada: {report.Files} archivos, {report.Detections.Count} detección(es), {report.Warnings.Count} aviso(s).");
    }

    public void EndLockdown(string who)
    {
        Vault.EndLockdown();
        _events.Add("info", "ransomware", $"{who} terminó el encierro del respaldo.");
    }

    public void Dispose()
    {
        // Disposing the firewall closes the session that holds the live blocks. The vault is
        // disposed last.
        _life.Dispose();
        _attached?.Dispose();
        Firewall.Dispose();
        Vault.Dispose();
    }
}
