using System.Runtime.Versioning;
using Fortress.Contracts;
using Fortress.Core.Quarantine;
using Fortress.Core.Storage;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Behavior;
using Fortress.Realtime.Correlation;
using Fortress.Realtime.Response;
using Fortress.Realtime.Sources;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace Fortress.Core.Realtime;

/// <summary>
/// Lo que el servicio necesita saber antes de subir.
/// </summary>
public sealed class RealtimeSettings
{
    public required IReadOnlyList<string> Roots { get; init; }

    public bool AsService { get; init; }

    public string? InstallDirectory { get; init; }
}

/// <summary>
/// Protección en tiempo real dentro de un servicio siempre encendido.
///
/// Es un <see cref="IHostedService"/> propio: arranca y se para por separado,
/// y además se puede encender o apagar mientras el servicio sigue arriba.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealtimeHost : IHostedService, IDisposable
{
    /// <summary>
    /// Null while protection is off. It is only replaced under _gate, but Status reads it without
    /// taking the gate.
    /// </summary>
    private RealtimeSupervisor? _supervisor;
    private const string SettingKey = "realtime.enabled";

    private readonly RealtimeSettings _settings;
    private readonly FortressDatabase _database;
    private readonly EventStore _events;
    private readonly ILogger<RealtimeHost> _logger;
    private readonly ProcessTerminator _terminator = new();
    /// <summary>
    /// Serialises ApplyLicenseAsync, SetAsync and StopAsync, so two callers cannot build or tear
    /// down supervisors at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<RealtimeSupervisor> _factory;
    private readonly IReadOnlyList<IRealtimeExtension> _extensions;

    /// <summary>El servicio se revisa a sí mismo. Si falta o cambió un archivo,
    /// el panel tiene que decirlo.</summary>
    public SelfProtection.IntegrityReport Integrity { get; private set; } =
        new(false, true, Array.Empty<string>());

    /// <summary>
    /// Si hay licencia vigente. Viene desde afuera para no acoplar esta clase a
    /// la comprobación de la licencia. Por defecto, sí.
    /// </summary>
    public Func<bool> IsLicensed { get; set; } = () => true;

    /// <summary>
    /// Si el evaluador de comportamiento puede correr. Es distinto de
    /// <see cref="IsLicensed"/>: el producto puede estar licenciado y tener
    /// APAGADO el comportamiento.
    ///
    /// Por defecto está encendido. Se consulta cada vez que se arma el supervisor.
    /// </summary>
    public Func<bool> BehaviorAllowed { get; set; } = () => true;

    /// <summary>
    /// La edición del producto, para decidir si hay que volver a armar el
    /// supervisor.
    ///
    /// Un supervisor se arma una sola vez con los recursos que usa. Si la edición
    /// cambia mientras el servicio sigue arriba, <see cref="ApplyLicenseAsync"/>
    /// lo vuelve a armar.
    ///
    /// "" hasta que hay licencia.
    /// </summary>
    public Func<string> EditionKey { get; set; } = () => "";

    /// <summary>
    /// La última edición aplicada; null hasta la primera vez.
    /// </summary>
    private string? _appliedEdition;

    public RealtimeHost(
        RealtimeSettings settings,
        FileScanner scanner,
        QuarantineStore quarantine,
        IncidentStore incidents,
        FortressDatabase database,
        EventStore events,
        FortressPaths paths,
        ILogger<RealtimeHost> logger,
        IEnumerable<IRealtimeExtension>? extensions = null)
    {
        // Copied once so that the repeated Attach and Detach loops walk the same list each time.
        _extensions = extensions?.ToList() ?? [];
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(paths);

        _settings = settings;
        _database = database;
        _events = events;
        _logger = logger;
        // The factory reads BehaviorAllowed and sets Rules at build time. A change to either only
        // takes effect on the next build.
        _factory = () =>
        {
            // Cada supervisor se arma desde cero, con su propia tabla de procesos.
            var processTable = new ProcessTable();
            // El comportamiento se puede apagar. Crear el motor igual con 0 reglas
            // mantiene las fuentes y la protección de archivos en pie; solo deja
            // el evaluador sin trabajo.
            IReadOnlyList<IBehaviorRule> rules = BehaviorAllowed()
                ? BehaviorEngine.DefaultRules()
                : [];
            var behavior = new BehaviorEngine(rules, processTable);
            Rules = behavior.Rules.Count;

            var realtimeScanner = new RealtimeScanner(
                scanner,
                new RealtimeOptions
                {
                    // La carpeta del propio producto no se analiza.
                    ExcludedFolders = [paths.Root],
                },
                // La copia en cuarentena queda a nombre del dueño de cada archivo.
                (path, sha, threat) => QuarantineAsOwner(quarantine, path, sha, threat),
                processTable,
                _terminator);

            var sources = BuildSources();
            sources.AddRange(_extensions.SelectMany(x => x.Sources()));
            return new RealtimeSupervisor(
                sources,
                processTable,
                behavior,
                new CorrelationEngine(processTable),
                realtimeScanner,
                _terminator,
                incidents,
                logger);
        };
    }

    public int Rules { get; private set; }

    public bool ProcessHardened { get; private set; }

    /// <summary>
    /// Only a stored "false" disables protection. A missing row reads as null and counts as
    /// enabled.
    /// </summary>
    public bool Enabled => ReadSetting() != "false";

    /// <summary>
    /// Enciende, apaga o vuelve a armar la protección según la licencia y la
    /// edición.
    /// </summary>
    public async Task ApplyLicenseAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var edition = EditionKey();

            // Si la edición cambió desde la última vez, el supervisor se vuelve a
            // armar con la nueva.
            if (_supervisor is not null && IsLicensed() && _appliedEdition is not null && _appliedEdition != edition)
            {
                // Extensions are detached before the old supervisor stops, and attached to the new
                // one before it starts.
                foreach (var extension in _extensions)
                {
                    await extension.DetachAsync().ConfigureAwait(false);
                }
                await _supervisor.StopAsync().ConfigureAwait(false);
                _supervisor.Dispose();
                _supervisor = _factory();
                foreach (var extension in _extensions)
                {
                    extension.Attach(_supervisor);
                }
                _supervisor.Start();
            }

            // The edition is recorded even when nothing was rebuilt, so the next call compares
            // against it.
            _appliedEdition = edition;

            // Losing the license stops protection but leaves the stored enabled setting untouched,
            // so protection can come back once licensed again.
            if (!IsLicensed() && _supervisor is not null)
            {
                // Sin licencia se sueltan las extensiones y se para la vigilancia.
                foreach (var extension in _extensions)
                {
                    await extension.DetachAsync().ConfigureAwait(false);
                }
                await _supervisor.StopAsync().ConfigureAwait(false);
                _supervisor.Dispose();
                _supervisor = null;
                _events.Add("warning", "realtime", "Protección en tiempo real APAGADA: el equipo no tiene una licencia activa.");
                return;
            }

            // The administrator's Enabled choice is still respected: a valid license alone does
            // not start protection.
            if (IsLicensed() && Enabled && _supervisor is null)
            {
                _supervisor = _factory();
                // Se conectan ANTES de arrancar, igual que en SetAsync: si se
                // enganchan después de Start alguna extensión nace sorda a eventos
                // que ya se estaban emitiendo.
                foreach (var extension in _extensions)
                {
                    extension.Attach(_supervisor);
                }
                _supervisor.Start();
                _events.Add("info", "realtime", "Protección en tiempo real encendida (licencia activa).");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private List<IActivitySource> BuildSources()
    {
        // IsElevated returns a nullable bool. Comparing with == true treats an unknown result as
        // not elevated.
        var hasKernelRights = OperatingSystem.IsWindows() && Microsoft.Diagnostics.Tracing.Session.TraceEventSession.IsElevated() == true;

        List<IActivitySource> sources =
        [
            new EtwActivitySource("Calmedor-RT"),
            new FileWatcherSource(_settings.Roots),
        ];

        // Sin permisos elevados ETW no ve los procesos nuevos: se sondean.
        if (!hasKernelRights)
        {
            sources.Add(new ProcessPollingSource());
        }

        return sources;
    }

    /// <summary>
    /// Guarda la copia a nombre del dueño del archivo; si no se puede saber
    /// quién es, a nombre de SYSTEM.
    /// </summary>
    private static (bool ok, string message) QuarantineAsOwner(
        QuarantineStore quarantine,
        string path,
        string sha256,
        string threatName)
    {
        try
        {
            // When the file has no owner, the copy is stored under S-1-5-18.
            var owner = new FileInfo(path)
                .GetAccessControl()
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                ?.Value ?? "S-1-5-18";

            quarantine.Quarantine(path, sha256, threatName, DirectFileAccess.Instance, owner, null, null, "realtime");
            return (true, "Apartado a la cuarentena (se puede restaurar).");
        }
        catch (QuarantineException ex)
        {
            return (false, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, "No se pudo apartar: " + ex.Message);
        }
    }

    /// <summary>
    /// This method does not take _gate itself. The start path goes through SetAsync, which does.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_settings.AsService)
        {
            // Hardening is only attempted when running as a service.
            ProcessHardened = SelfProtection.HardenCurrentProcess();
            if (!ProcessHardened)
            {
                _events.Add("warning", "selfprotect", "No se pudo endurecer el proceso del servicio.");
            }
        }

        var install = _settings.InstallDirectory;
        if (install is not null)
        {
            // Integrity is only checked when an install directory is set. Otherwise the report
            // keeps Checked false.
            Integrity = SelfProtection.VerifyIntegrity(install, Path.Combine(install, "integridad.json"));
            if (Integrity.Checked && !Integrity.Ok)
            {
                // At most five problems are listed in the event text.
                _events.Add("error", "selfprotect", "Archivos del servicio modificados: " + string.Join("; ", Integrity.Problems.Take(5)));
            }
        }

        // El estado elegido en la interfaz sobrevive a reinicios y a actualizaciones,
        // igual que la cuarentena y el historial.
        if (Enabled && !IsLicensed())
        {
            _events.Add("warning", "realtime", "La protección en tiempo real no arranca: el equipo no tiene una licencia activa.");
            return;
        }

        if (Enabled)
        {
            // This also rewrites the stored setting as "true".
            await SetAsync(enabled: true).ConfigureAwait(false);
        }
        else
        {
            _events.Add("warning", "realtime", "La protección en tiempo real está APAGADA (la apagó un administrador).");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancellation only applies while waiting for the gate. Once inside, the teardown runs to
        // completion.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_supervisor is not null)
            {
                foreach (var extension in _extensions)
                {
                    await extension.DetachAsync().ConfigureAwait(false);
                }
                await _supervisor.StopAsync().ConfigureAwait(false);
                _supervisor.Dispose();
                _supervisor = null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetAsync(bool enabled)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The choice is saved even without a license, so a later ApplyLicenseAsync can start
            // protection from it.
            WriteSetting(enabled ? "true" : "false");

            if (enabled && _supervisor is null && IsLicensed())
            {
                _supervisor = _factory();
                // Enganchar antes de Start.
                foreach (var extension in _extensions)
                {
                    extension.Attach(_supervisor);
                }
                _supervisor.Start();
                _events.Add("info", "realtime", "Protección en tiempo real encendida.");
            }
            else if (!enabled && _supervisor is not null)
            {
                // Las extensiones se sueltan antes de parar el supervisor.
                foreach (var extension in _extensions)
                {
                    await extension.DetachAsync().ConfigureAwait(false);
                }
                await _supervisor.StopAsync().ConfigureAwait(false);
                _supervisor.Dispose();
                _supervisor = null;
                _events.Add("warning", "realtime", "Protección en tiempo real APAGADA.");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public bool WatchingFiles => _supervisor?.WatchingFiles ?? false;

    public bool WatchingProcesses => _supervisor?.WatchingProcesses ?? false;

    public RealtimeStatus Status()
    {
        // A local copy, so that every field below comes from the same supervisor even if it is
        // swapped meanwhile.
        var supervisor = _supervisor;

        var sources = supervisor?.Health
            .Select(h => new SourceInfo(h.Id, h.Name, h.Running, h.ProvidesProcessIds, h.Detail, h.Events))
            .ToList() ?? [];

        return new RealtimeStatus(
            Enabled,
            supervisor?.Running ?? false,
            supervisor?.WatchingFiles ?? false,
            supervisor?.WatchingProcesses ?? false,
            sources,
            supervisor?.EventsReceived ?? 0,
            supervisor?.EventsDropped ?? 0,
            supervisor?.Scanner.Scanned ?? 0,
            supervisor?.Scanner.Pending ?? 0,
            supervisor?.Scanner.Detections ?? 0,
            supervisor?.Alerts ?? 0,
            _terminator.TerminatedCount,
            Rules,
            new SelfProtectionInfo(
                ProcessHardened,
                Integrity.Checked,
                Integrity.Ok,
                Integrity.Problems,
                "FORTRESS revisa cada archivo apenas se guarda y cada programa apenas arranca, y frena lo peligroso al instante. " +
                "Bloquearlo incluso antes de que se guarde llegará en una próxima versión."));
    }

    /// <summary>
    /// Entrada directa al supervisor, para las pruebas.
    /// </summary>
    internal void Inject(Fortress.Realtime.ActivityEvent e) => _supervisor?.Emit(e);

    private string? ReadSetting()
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k;";
        cmd.Parameters.AddWithValue("$k", SettingKey);
        return cmd.ExecuteScalar() as string;
    }

    private void WriteSetting(string value)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // An upsert: the key keeps a single row, which is overwritten on every call.
        cmd.CommandText = @"
INSERT INTO settings (key, value, updated_at) VALUES ($k, $v, $t)
ON CONFLICT(key) DO UPDATE SET value = $v, updated_at = $t;";
        cmd.Parameters.AddWithValue("$k", SettingKey);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$t", FortressDatabase.Now());
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // The supervisor is only disposed here: extensions are not detached and it is not stopped
        // first.
        _supervisor?.Dispose();
        _gate.Dispose();
    }
}
