/*
 * Entry point of the security service process. It first handles two one-shot modes that end
 * without building a host: a browser bridge that relays standard input and output to a named pipe,
 * and a PIN check for the uninstaller that reports its result as an exit code. Otherwise it
 * decides between Windows service and console mode, then picks data paths, pipe name and
 * environment overrides to match. It registers storage, scanning, realtime, defense, intel, cloud,
 * licensing and update components as singletons, and registers several of those same instances as
 * hosted services. Before running the host it initializes the database, loads signatures and
 * closes interrupted scan jobs, and a failure there ends the process with code 2.
 */
using System.Reflection;
using Fortress.Core;
using Fortress.Core.Cloud;
using Fortress.Core.Defense;
using Fortress.Core.Hosting;
using Fortress.Core.Intel;
using Fortress.Core.Ipc;
using Fortress.Core.Licensing;
using Fortress.Core.Logging;
using Fortress.Core.Navegador;
using Fortress.Core.Monitor;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Scanning;
using Fortress.Core.Security;
using Fortress.Core.Storage;
using Fortress.Core.Updates;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Response;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

// FORTRESS 360 — Servicio de seguridad (proceso propietario del escudo)

internal class Program
{
    /// <summary>
    /// Exit codes are 1 off Windows, 3 for a console run aimed at the official pipe, 2 when
    /// database preparation fails and 0 after a normal host shutdown; the bridge and PIN modes
    /// return their own codes.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // This check runs first, so neither one-shot mode nor the host starts on another operating
        // system.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("FORTRESS 360 solo funciona en Windows.");
            return 1;
        }

        if (PuenteNavegador.EsLlamadaDelNavegador(args))
        {
            // With FORTRESS_PIPE set, the bridge connects to that pipe and gets an empty string as
            // its last argument; without it, the bridge uses the official pipe and the current
            // executable path, or an empty string when that path is unknown.
            var pipe = Environment.GetEnvironmentVariable("FORTRESS_PIPE");
            var entrada = Console.OpenStandardInput();
            var salida = Console.OpenStandardOutput();
            return await PuenteNavegador.RunAsync(entrada, salida,
                pipe ?? Fortress.Contracts.ProtocolInfo.PipeName, pipe is not null ? "" : Environment.ProcessPath ?? "")
                   .ConfigureAwait(false);
        }
        if (args.Contains("--comprobar-pin", StringComparer.OrdinalIgnoreCase))
        {
            // Lo usa el desinstalador: pregunta el PIN (en su variable de entorno,
            // por la misma razón que el puente del navegador) antes de borrar nada.
            var rutasEfimeras = FortressPaths.ForService();
            // PIN mode exit codes: 0 when nothing is installed, when no PIN is configured, or when
            // the PIN is verified; 10 when FORTRESS_PIN_INTENTO is missing or empty; 2 when locked
            // out; 1 for any other check result.
            if (!File.Exists(rutasEfimeras.DatabaseFile)) return 0; // nada instalado
            // No host exists in this mode, so the database gets a null logger. It is initialized
            // before the stores are built over it, which matches the order used on the main path.
            var dbEfimera = new FortressDatabase(rutasEfimeras,
                Microsoft.Extensions.Logging.Abstractions.NullLogger<FortressDatabase>.Instance);
            dbEfimera.Initialize();
            var consulta = new PinGuard(new SettingsStore(dbEfimera), new EventStore(dbEfimera));
            if (!consulta.Configured) return 0;
            var intento = Environment.GetEnvironmentVariable("FORTRESS_PIN_INTENTO");
            if (string.IsNullOrEmpty(intento)) return 10;
            var verificado = consulta.Verify(intento, "desinstalar");
            return verificado == PinGuard.Check.Ok ? 0
                 : verificado == PinGuard.Check.LockedOut ? 2 : 1;
        }

        var isConsole = args.Contains("--console", StringComparer.OrdinalIgnoreCase);
        // --console forces console mode even under the service manager; otherwise service mode
        // depends only on whether the process was started as a Windows service.
        var asService = !isConsole && WindowsServiceHelpers.IsWindowsService();
        var paths = asService ? FortressPaths.ForService() : FortressPaths.ForDevelopment();
        paths.EnsureCreated(asService);
        var pipeOverride = Environment.GetEnvironmentVariable("FORTRESS_PIPE");
        // The service uses the official pipe and ignores FORTRESS_PIPE. In console mode, a
        // non-empty FORTRESS_PIPE wins and the development pipe is the fallback, so
        // FORTRESS_PIPE=test yields "test" and an unset or empty variable yields the development
        // name.
        var pipeName = asService
            ? Fortress.Contracts.ProtocolInfo.PipeName
            : pipeOverride is { Length: > 0 } ? pipeOverride : Fortress.Contracts.ProtocolInfo.DevelopmentPipeName;
        // A console instance may not take the service's pipe name, compared case-insensitively, so
        // both can run side by side; the process exits with code 3 instead.
        if (!asService && string.Equals(pipeName, Fortress.Contracts.ProtocolInfo.PipeName, StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("En modo consola no se puede usar la tubería oficial del servicio.");
            return 3;
        }
        // Any build metadata after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2". When the
        // attribute is absent, the version is "0.0.0".
        var version = typeof(Program).Assembly
                          .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                          .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion?
                          .Split('+')[0] ?? "0.0.0";

        // The content root is the executable's folder rather than the process's current directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.Services.AddWindowsService(o => o.ServiceName = "Fortress360");

        // The default providers are cleared, leaving this file provider as the only one in service
        // mode. Console mode also adds single-line console output. The same provider instance is
        // registered as a singleton and handed to RequestDispatcher, so all of them share one log
        // directory.
        var fileLogs = new JsonFileLoggerProvider(paths.LogDirectory);
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(fileLogs);
        if (!asService)
        {
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        }

        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(fileLogs);
        builder.Services.AddSingleton(new ServiceRuntime(version, asService ? "service" : "console"));

        builder.Services.AddSingleton<FortressDatabase>();
        builder.Services.AddSingleton<EventStore>();
        // Locally maintained hashes live in listas/propias-huellas.txt under the data root, which
        // is the folder ListUpdater manages.
        builder.Services.AddSingleton(sp => new SignatureStore(sp.GetRequiredService<FortressDatabase>())
        {
            OwnListFile = Path.Combine(paths.Root, "listas", "propias-huellas.txt"),
        });
        builder.Services.AddSingleton<ScanRepository>();
        builder.Services.AddSingleton(sp => new QuarantineStore(paths,
            sp.GetRequiredService<FortressDatabase>(),
            sp.GetRequiredService<ILogger<QuarantineStore>>(), asService));
        // One array instance is shared by FileScanner, ScanServices, the startup health log and
        // the list-reload callback, which picks the YaraXEngine entries out of it. The YARA-X
        // engine gets a 10-second timeout.
        builder.Services.AddSingleton<IReadOnlyList<Fortress.Engine.IScanEngine>>(sp => new Fortress.Engine.IScanEngine[]
        {
            new HashSignatureEngine(sp.GetRequiredService<SignatureStore>()),
            // YARA-X: primero las reglas propias de FORTRESS (rules/, se instalan
            // junto al programa), y después las que los equipos añadan en
            // {root}/listas/reglas sin que haga falta actualizar el producto.
            new YaraXEngine(Path.Combine(AppContext.BaseDirectory, "rules"), timeoutSeconds: 10,
                Path.Combine(paths.Root, "listas", "reglas")),
            new AmsiEngine(), new PeAnalyzer(), new ScriptAnalyzer(),
        });
        builder.Services.AddSingleton(sp => new FileScanner(sp.GetRequiredService<IReadOnlyList<Fortress.Engine.IScanEngine>>()));
        builder.Services.AddSingleton(new ScanPolicy());
        // The header factory is called per report, so each report is stamped with the version
        // worked out at startup.
        builder.Services.AddSingleton(sp => new ScanJobManager(
            sp.GetRequiredService<FileScanner>(),
            sp.GetRequiredService<ScanRepository>(),
            sp.GetRequiredService<SignatureStore>(),
            sp.GetRequiredService<QuarantineStore>(),
            sp.GetRequiredService<EventStore>(),
            paths,
            sp.GetRequiredService<ScanPolicy>(),
            () => new ScanReportHeader(version),
            sp.GetRequiredService<ILogger<ScanJobManager>>()));
        builder.Services.AddSingleton(sp => new ScanServices(
            sp.GetRequiredService<ScanJobManager>(),
            sp.GetRequiredService<QuarantineStore>(),
            sp.GetRequiredService<SignatureStore>(),
            sp.GetRequiredService<IReadOnlyList<Fortress.Engine.IScanEngine>>()));

        // --- Tiempo real ---
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // In service mode the roots are every fixed drive that is ready at startup, such as C:\
        // and D:\; drives added later are not picked up. In console mode FORTRESS_RT_ROOTS is
        // split on ';', trimmed and stripped of empties, so " C:\a ; ;D:\b" gives C:\a and D:\b. A
        // set but empty variable gives no roots rather than the three profile folders, which apply
        // only when it is unset.
        IReadOnlyList<string> roots = asService
            ? DriveInfo.GetDrives()
                  .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                  .Select(d => d.RootDirectory.FullName).ToList()
            : Environment.GetEnvironmentVariable("FORTRESS_RT_ROOTS")?
                  .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
              ?? new[]
              {
                  Path.Combine(userProfile, "Downloads"),
                  Path.Combine(userProfile, "Desktop"),
                  Path.Combine(userProfile, "Documents"),
              };
        builder.Services.AddSingleton(new RealtimeSettings
        {
            Roots = roots,
            AsService = asService,
            // En el servicio, FORTRESS se protege a sí mismo: el responder no
            // detiene nunca procesos que vivan bajo aquí.
            InstallDirectory = asService ? AppContext.BaseDirectory : null,
        });
        builder.Services.AddSingleton<IncidentStore>();
        // Perfiles que la carpeta Users del sistema puede traer sin ser personas: hay que
        // saltárselos cuando se le pide el escudo a todos los usuarios del PC.
        var perfilesSistema = new HashSet<string>(
            new[] { "Public", "Default", "Default User", "All Users" },
            StringComparer.OrdinalIgnoreCase);
        var carpetasDoc = new[] { "Documents", "Desktop", "Pictures" };
        // Los perfiles de un PC casi no cambian, pero la carpeta se mira a menudo:
        // se recuerda entera un rato y se vuelve a buscar solo cuando caduca.
        IReadOnlyList<string> carpetasCacheadas = Array.Empty<string>();
        var carpetasAt = DateTime.MinValue;
        var carpetasLock = new object();
        builder.Services.AddSingleton(new DefenseSettings
        {
            ProtectedFolders = () =>
            {
                // In console mode, protected folders equal the realtime roots only when
                // FORTRESS_RT_ROOTS exists, even if empty; otherwise the list is empty.
                if (!asService)
                {
                    return Environment.GetEnvironmentVariable("FORTRESS_RT_ROOTS") is not null
                        ? roots : Array.Empty<string>();
                }
                // El servicio protege los documentos, el escritorio y las imágenes
                // de TODOS los perfiles de usuario del equipo.
                lock (carpetasLock)
                {
                    // Cached results live for five minutes: a list built at 10:00 is returned
                    // again at 10:03 and rebuilt at 10:06. The lock makes concurrent callers wait
                    // for a single enumeration and then share its list.
                    if (DateTime.UtcNow - carpetasAt > TimeSpan.FromMinutes(5))
                    {
                        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)!;
                        // Each profile under the system drive's Users folder, minus the four names
                        // above, contributes Documents, Desktop and Pictures, and only existing
                        // folders are kept; two profiles with all three folders give six paths. If
                        // enumeration throws, the timestamp is not updated, so the next call tries
                        // again.
                        carpetasCacheadas = Directory.EnumerateDirectories(Path.Combine(systemDrive, "Users"))
                            .Where(u => !perfilesSistema.Contains(Path.GetFileName(u)))
                            .SelectMany(u => carpetasDoc.Select(f => Path.Combine(u, f)))
                            .Where(Directory.Exists)
                            .ToList();
                        carpetasAt = DateTime.UtcNow;
                    }
                    return carpetasCacheadas;
                }
            },
        });
        builder.Services.AddSingleton<SettingsStore>();
        // The license delegates resolve LicenseManager from the container each time they are
        // invoked, not when DefenseHost is constructed. As a result, firewall permission, feature
        // checks and vault quota follow the current edition.
        builder.Services.AddSingleton(sp => new DefenseHost(sp.GetRequiredService<DefenseSettings>(),
            paths, sp.GetRequiredService<FortressDatabase>(),
            sp.GetRequiredService<EventStore>(),
            sp.GetRequiredService<IncidentStore>(),
            sp.GetRequiredService<QuarantineStore>(),
            sp.GetRequiredService<FileScanner>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<ILogger<DefenseHost>>())
        {
            IsLicensed = () => sp.GetRequiredService<LicenseManager>().Allows("firewall"),
            Allows = f => sp.GetRequiredService<LicenseManager>().Allows(f),
            VaultQuota = () => Fortress.Contracts.Editions.VaultBytes(
                sp.GetRequiredService<LicenseManager>().Edition),
        });
        // The single DefenseHost instance serves as a realtime extension, which RealtimeHost
        // receives through GetServices, and as a hosted service.
        builder.Services.AddSingleton<Fortress.Realtime.IRealtimeExtension>(sp => sp.GetRequiredService<DefenseHost>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DefenseHost>());
        // The core shield is unconditionally licensed. Behavior features and the edition key are
        // looked up from LicenseManager on every call.
        builder.Services.AddSingleton<RealtimeHost>(sp => new RealtimeHost(
            sp.GetRequiredService<RealtimeSettings>(),
            sp.GetRequiredService<FileScanner>(),
            sp.GetRequiredService<QuarantineStore>(),
            sp.GetRequiredService<IncidentStore>(),
            sp.GetRequiredService<FortressDatabase>(),
            sp.GetRequiredService<EventStore>(),
            paths,
            sp.GetRequiredService<ILogger<RealtimeHost>>(),
            sp.GetServices<Fortress.Realtime.IRealtimeExtension>())     // las extensiones que el motor carga
        {
            IsLicensed = () => true, // el escudo central se enciende siempre
            BehaviorAllowed = () => sp.GetRequiredService<LicenseManager>().Allows("behavior"),
            EditionKey = () => sp.GetRequiredService<LicenseManager>().Edition,
        });
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RealtimeHost>());
        builder.Services.AddSingleton(sp => new RealtimeServices(sp.GetRequiredService<RealtimeHost>(),
            sp.GetRequiredService<IncidentStore>()));
        // One HttpClient is shared by the world feed, the download delegate and the abuse-report
        // client.
        var http = WorldIntelHost.CreateHttpClient();
        // Only the exact, case-sensitive value "blocklist" selects the blocklist feed; any other
        // value, or none, selects the open feed. The arc monitor is built from the WorldIntelHost
        // itself, takes its key and at most 500 recent IPs from its monitor, and shares the
        // "mundo" folder with the world monitor.
        builder.Services.AddSingleton<WorldIntelHost>(sp =>
            new WorldIntelHost(new Fortress.Defense.Intel.WorldThreatMonitor(
                    Path.Combine(paths.Root, "mundo"),
                    // FORTRESS_WORLD_FEED=blocklist usa el feed de listas de bloqueo;
                    // por defecto se usa el feed abierto.
                    Environment.GetEnvironmentVariable("FORTRESS_WORLD_FEED") == "blocklist"
                        ? new Fortress.Defense.Intel.BlocklistDeFeed(http)
                        : new Fortress.Defense.Intel.OpenWorldFeed(http),
                    (url, ct) => http.GetStreamAsync(new Uri(url), ct)),
                sp.GetRequiredService<SettingsStore>(), sp.GetRequiredService<EventStore>(),
                // World ARC se monta con la misma llave de AbuseIPDB y vigila las IPs que
                // de verdad tocaron el equipo recientemente — no todo el internet.
                host => new Fortress.Defense.Intel.WorldArcMonitor(
                    Path.Combine(paths.Root, "mundo"),
                    new Fortress.Defense.Intel.AbuseIpdbClient(http),
                    host.Key,
                    () => host.Monitor.RecentIps(500),
                    null, null))
            { IsLicensed = () => true });
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorldIntelHost>());
        // CloudAgent reaches the realtime, defense and quarantine components through
        // LocalCloudTarget, which wraps the same singleton instances.
        builder.Services.AddSingleton(sp => new CloudAgent(sp.GetRequiredService<SettingsStore>(),
            new LocalCloudTarget(sp.GetRequiredService<RealtimeHost>(),
                sp.GetRequiredService<DefenseHost>(),
                sp.GetRequiredService<QuarantineStore>()),
            sp.GetRequiredService<EventStore>(), version, asService,
            sp.GetRequiredService<ILogger<CloudAgent>>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<CloudAgent>());
        // En consola, el servidor de licencias y su llave pública pueden venir de
        // variables de entorno; el servicio usa siempre los suyos.
        var licenciaServidor = asService ? null : Environment.GetEnvironmentVariable("FORTRESS_LICENSE_SERVER");
        // FORTRESS_LICENSE_PUBKEY holds a file path, not the key itself. The file is read once
        // here, before the host is built, and an empty variable is treated as unset.
        var licenciaLlave = asService ? null
            : Environment.GetEnvironmentVariable("FORTRESS_LICENSE_PUBKEY") is { Length: > 0 } rutaLlave
                ? File.ReadAllText(rutaLlave) : null;
        builder.Services.AddSingleton(sp => new LicenseManager(sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<EventStore>(), version, sp.GetRequiredService<ILogger<LicenseManager>>(),
            licenciaServidor, licenciaLlave)
        {
            // En desarrollo la licencia se desactiva con una variable de entorno.
            DevelopmentBypass = !asService
                && Environment.GetEnvironmentVariable("FORTRESS_LICENSE") == "off",
        });
        builder.Services.AddSingleton(sp => new LicenseEnforcer(sp.GetRequiredService<LicenseManager>(),
            sp.GetRequiredService<RealtimeHost>(), sp.GetRequiredService<DefenseHost>(),
            sp.GetRequiredService<WorldIntelHost>(), sp.GetRequiredService<EventStore>(),
            sp.GetRequiredService<ILogger<LicenseEnforcer>>()));
        // The generic host starts hosted services in registration order, so LicenseManager starts
        // before LicenseEnforcer. Both start after the defense, realtime, intel and cloud hosts.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseManager>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseEnforcer>());
        // Actualizaciones de listas: van sobre ese mismo servidor, firmadas.
        var listasLlave = asService ? null
            : Environment.GetEnvironmentVariable("FORTRESS_LISTS_PUBKEY") is { Length: > 0 } rutaLista
                ? File.ReadAllText(rutaLista) : null;
        // Lists are fetched from the license server variable, so in service mode both receive null
        // here.
        builder.Services.AddSingleton(sp => new ListUpdater(Path.Combine(paths.Root, "listas"),
            licenciaServidor, listasLlave, () => true,
            // al descargar entran en vigor enseguida: se recargan las reglas YARA-X,
            // la inteligencia de la defensa y las huellas, sin reiniciar nada
            () =>
            {
                // Services are resolved when the callback runs. Reloading happens in this order:
                // YARA-X rules first, then defense intelligence, then signatures.
                foreach (var yara in sp.GetRequiredService<IReadOnlyList<Fortress.Engine.IScanEngine>>().OfType<YaraXEngine>())
                    yara.Reload();
                sp.GetRequiredService<DefenseHost>().Intel.Reload();
                sp.GetRequiredService<SignatureStore>().Load();
            },
            sp.GetRequiredService<SettingsStore>(), sp.GetRequiredService<EventStore>(),
            sp.GetRequiredService<ILogger<ListUpdater>>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ListUpdater>());
        // Actualizaciones del programa: comprueban, descargan e instalan solas.
        var actualizacionesLlave = asService ? null
            : Environment.GetEnvironmentVariable("FORTRESS_UPDATES_PUBKEY") is { Length: > 0 } rutaAct
                ? File.ReadAllText(rutaAct) : null;
        builder.Services.AddSingleton(sp => new ProgramUpdater(sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<EventStore>(), version, licenciaServidor, actualizacionesLlave,
            Path.Combine(paths.Root, "actualizaciones"),
            // El instalador relanza este host: el binario en su sitio, en el
            // servicio no le viene la ruta sola. En consola la deduce él.
            asService ? Path.Combine(AppContext.BaseDirectory, "Fortress.Service.exe") : null,
            () => true, sp.GetRequiredService<ILogger<ProgramUpdater>>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ProgramUpdater>());
        // Contraseña de protección: guarda el cerrojo de los ajustes (impuesto
        // aquí — la UI por su cuenta no protege nada).
        builder.Services.AddSingleton(sp => new PinGuard(sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<EventStore>()));
        // In service mode the monitor gets the parent of the install folder. The trailing
        // separator is trimmed first, because otherwise GetDirectoryName would return the install
        // folder itself; "C:\Program Files\Fortress\" becomes "C:\Program Files\Fortress" and then
        // "C:\Program Files". In console mode it gets null.
        builder.Services.AddSingleton(new ResourceMonitor(new ProcessTerminator(),
            asService ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))
                      : null));

        // The dispatcher gets the PinGuard singleton registered above, separate from the throwaway
        // instance used in PIN mode, along with every service the pipe requests can reach.
        builder.Services.AddSingleton(sp => new RequestDispatcher(
            sp.GetRequiredService<ServiceRuntime>(),
            sp.GetRequiredService<FortressDatabase>(),
            sp.GetRequiredService<EventStore>(),
            fileLogs,
            sp.GetRequiredService<ILogger<RequestDispatcher>>(),
            sp.GetRequiredService<ScanServices>(),
            sp.GetRequiredService<RealtimeServices>(),
            sp.GetRequiredService<DefenseHost>(),
            sp.GetRequiredService<WorldIntelHost>(),
            sp.GetRequiredService<CloudAgent>(),
            sp.GetRequiredService<ResourceMonitor>(),
            sp.GetRequiredService<LicenseManager>(),
            sp.GetRequiredService<ProgramUpdater>(),
            sp.GetRequiredService<PinGuard>()));
        // The pipe server listens on the name chosen at startup, so a console instance uses the
        // development or overridden pipe.
        builder.Services.AddSingleton(new PipeServerOptions { PipeName = pipeName });
        builder.Services.AddSingleton<PipeServer>();
        builder.Services.AddHostedService<FortressWorker>();

        // When Main returns, disposing the host also disposes the container and its singletons.
        using var host = builder.Build();

        var logger = host.Services.GetRequiredService<ILogger<Program>>();
        try
        {
            // These steps run after Build and before RunAsync, so no hosted service starts on an
            // uninitialized database. The database is initialized first because signature loading
            // and job cleanup both read it.
            host.Services.GetRequiredService<FortressDatabase>().Initialize();
            host.Services.GetRequiredService<SignatureStore>().Load();
            // Jobs left open by a previous stop are closed here. A warning event is written only
            // when the count is above zero.
            var interrupted = host.Services.GetRequiredService<ScanRepository>().CloseInterruptedJobs();
            if (interrupted > 0)
            {
                host.Services.GetRequiredService<EventStore>()
                    .Add("warning", "scan", $"{interrupted} análisis quedaron a medias porque el servicio se detuvo.");
            }
            // Resolving the list builds every engine. Each one's availability is logged, but an
            // unavailable engine does not stop startup.
            foreach (var engine in host.Services.GetRequiredService<IReadOnlyList<Fortress.Engine.IScanEngine>>())
            {
                logger.LogInformation("Motor {Engine}: {State} — {Detail}", engine.Id,
                    engine.Health.Available ? "disponible" : "NO disponible", engine.Health.Detail);
            }
        }
        catch (Exception ex)
        {
            // Any exception in this preparation block ends the process with code 2 without running
            // the host.
            logger.LogCritical(ex, "No se pudo preparar la base de datos; el servicio no arranca");
            return 2;
        }

        logger.LogInformation("FORTRESS 360 {Version} ({Mode}) — datos en {Root}",
            version, asService ? "servicio" : "consola", paths.Root);

        // RunAsync blocks until the host shuts down, either by a service stop or by Ctrl+C in
        // console mode, and a normal shutdown ends with code 0.
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }
}
