/*
 * Keeps the installed program current by periodically fetching a signed update manifest, verifying
 * its ECDSA signature, and recording what it finds in the settings store under "update." keys.
 * When a newer version is offered, it downloads both the new installer and the installer for the
 * running version, checking each one's size and SHA-256. It then installs, either on request or
 * after a waiting period. Before the silent installer starts, a SYSTEM scheduled task is
 * registered to run 15 minutes later; if the service is not running the new version by then, that
 * task reinstalls the previous version. On the next host start, StartAsync compares the recorded
 * "installing" version with the running one to report success or failure, and reopens the window.
 * Checks are serialized by one semaphore, so the background loop and user-triggered checks never
 * overlap.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Fortress.Contracts;
using Fortress.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Updates;

public sealed partial class ProgramUpdater : IHostedService, IDisposable
{
    /// <summary>
    /// PEM public key used to verify manifest signatures whenever the constructor receives a null
    /// key.
    /// </summary>
    public const string CytaVoUpdatesPublicKey = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWIOkQbXvEzbTLK2P6YU45SI7Oa7a
CqudngItbqRaIe/hMh+Lpl4qF7KgJ1fqpHyMpLZAR3WMQBQpV7mzTsUgeA==
-----END PUBLIC KEY-----
""";
    // El servicio se lo cierra la instalación: el guardián revisa a los 15 min desde el SYSTEM.
    public const string WatchdogTask = @"FORTRESS 360 - revisar actualizacion";
    /// <summary>
    /// Normal gap between background checks; after a failed check the loop waits one hour instead.
    /// </summary>
    static readonly TimeSpan Every = TimeSpan.FromHours(6);
    // La persona tiene 3 días para darle "Actualizar ahora"; pasado eso (o en los 7), se instala sola.
    public static readonly TimeSpan AutoAfterBoot = TimeSpan.FromDays(3);
    /// <summary>
    /// Past this age the update installs on any automatic check, not only the first one after the
    /// service starts.
    /// </summary>
    public static readonly TimeSpan AutoAnyTime = TimeSpan.FromDays(7);

    // 0.5.13: la ventana se cierra (la actualización la cierra), se actualiza y la ventana VUELVE SOLA;
    // la tarea la lanza una cuenta Limitada (BUILTIN\Users): abre la ventana en la sesión de la persona y
    // se borra.
    public const string ReopenTask = @"FORTRESS 360 - abrir ventana";

    /// <summary>
    /// Persistent key/value store; this class only touches keys prefixed with "update.".
    /// </summary>
    readonly SettingsStore _store;
    readonly EventStore _events;
    /// <summary>
    /// Running version; every IsNewer comparison and the rollback installer lookup use it.
    /// </summary>
    readonly string _current;
    readonly string _server;
    /// <summary>
    /// Server base URL without a trailing slash, so paths such as "/v1/..." can be appended
    /// directly.
    /// </summary>
    readonly string _publicKeyPem;
    readonly string _folder;
    /// <summary>
    /// Service executable path; when null, checks still record availability but nothing is
    /// downloaded or installed, and the reopen step is skipped.
    /// </summary>
    readonly string? _serviceExe;
    /// <summary>
    /// Evaluated on each call, so a licence change takes effect without restarting the service.
    /// </summary>
    readonly Func<bool> _licensed;
    readonly Func<HttpMessageHandler> _handler;
    readonly ILogger<ProgramUpdater> _logger;
    /// <summary>
    /// Allows one CheckAsync at a time, so two checks never download to the same temp file or
    /// launch two installs.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by StopAsync to end the background loop and any check it is running.
    /// </summary>
    readonly CancellationTokenSource _life = new();
    Task _loop = Task.CompletedTask;

    // Tope para el instalador aunque mienta el manifiesto.
    const long MaxInstaller = 300 * 1024 * 1024;

    /// <summary>
    /// A null server or key falls back to built-in defaults; every other argument is stored as
    /// given.
    /// </summary>
    public ProgramUpdater(SettingsStore store, EventStore events, string currentVersion, string server,
        string publicKeyPem, string folder, string? serviceExe, Func<bool> licensed, ILogger<ProgramUpdater> logger,
        Func<HttpMessageHandler>? handler = null)
    {
        _store = store;
        _events = events;
        _current = currentVersion;
        _server = (server ?? "https://av.updates.example").TrimEnd('/');
        _publicKeyPem = publicKeyPem ?? CytaVoUpdatesPublicKey;
        _folder = folder;
        _serviceExe = serviceExe;
        _licensed = licensed;
        _logger = logger;
        // Conexión fresca cada rato.
        _handler = handler ?? (() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) });
    }

    /// <summary>
    /// Get treats an empty stored value as absent, and Set stores "" for null, so Set(k, null)
    /// clears a key as far as Get is concerned.
    /// </summary>
    string? Get(string k) { var v = _store.Get("update." + k); return v is { Length: > 0 } ? v : null; }
    void Set(string k, string? v) => _store.Set("update." + k, v ?? "");
    /// <summary>
    /// Timestamps are written in round-trip "O" format; AssumeUniversal only applies to a string
    /// with no offset.
    /// </summary>
    DateTimeOffset? Date(string k) => Get(k) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    // La busca de paso y no avisa: la actualización queda bajada lista para pulsarle Actualizar ahora.
    public void PrepareInBackground() => Task.Run(() => CheckAsync(install: false));

    /// <summary>
    /// The "preparing" marker makes Status report "preparing" while the download runs; it is
    /// cleared in finally whatever the outcome.
    /// </summary>
    public void InstallInBackground()
    {
        var s = Status();
        if (s.Available is { } v) Set("preparing", v);
        _ = Task.Run(async () =>
        {
            // If no install actually started (error, nothing newer), the reopen flag is cleared so
            // a later successful update does not reopen the window.
            try { if ((await CheckAsync(install: true)).State != "installing") ReopenAfterInstall(false); }
            finally { Set("preparing", null); }
        });
    }

    /// <summary>
    /// Flag read by StartAsync after the update: set means reopen the full window, unset means only
    /// the tray icon.
    /// </summary>
    public void ReopenAfterInstall(bool on) => Set("reopen", on ? "1" : null);

    /// <summary>
    /// Registers a temporary task for the well-known Users group SID at Limited level, so the UI
    /// runs in the signed-in user's session rather than as SYSTEM; it starts the task, waits, and
    /// removes it. Its sleeps total 13 seconds, inside RunPowerShell's 60-second limit.
    /// </summary>
    public static string ReopenScript(string uiExe, bool bandeja = false) =>
        // 0.6.1: "bandeja" vuelve la ventana abierta pero escondida.
        $"# FORTRESS 360: después de actualizar vuelve la ventana (si la persona tocó «Actualizar ahora») o solo el icono junto al reloj.\n" +
        $"Start-Sleep -Seconds 8\n" +
        $"$a = New-ScheduledTaskAction -Execute '{Ps(uiExe)}'{(bandeja ? " -Argument '--bandeja'" : "")}\n" +
        // Cuenta Limitada: abre la ventana en la sesión de la persona.
        $"$p = New-ScheduledTaskPrincipal -GroupId 'S-1-5-32-545' -RunLevel Limited\n" +
        $"Register-ScheduledTask -TaskName '{ReopenTask}' -Action $a -Principal $p -Force | Out-Null\n" +
        $"Start-ScheduledTask -TaskName '{ReopenTask}'\n" +
        $"Start-Sleep -Seconds 5\n" +
        $"Unregister-ScheduledTask -TaskName '{ReopenTask}' -Confirm:$false -ErrorAction SilentlyContinue";

    /// <summary>
    /// Example: an update found 4 days ago installs on the first check after a start (at least 3
    /// days), but later checks wait until 7 days have passed.
    /// </summary>
    public static bool ShouldAutoInstall(DateTimeOffset foundAt, DateTimeOffset now, bool firstCheckAfterStart)
        => (firstCheckAfterStart && now - foundAt >= AutoAfterBoot) || now - foundAt >= AutoAnyTime;

    public bool Active => _serviceExe is not null && _licensed();

    /// <summary>
    /// Compares as System.Version, so "1.10.0" is newer than "1.9.3"; if either string fails to
    /// parse, the result is false.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var c) && Version.TryParse(current, out var k) && c > k;

    /// <summary>
    /// The state is picked in priority order: "disabled" when unlicensed, then "installing" (a
    /// recorded target that differs from the current version), then "preparing", "error",
    /// "available", and finally "uptodate".
    /// </summary>
    public UpdateStatus Status()
    {
        var available = Get("available");
        var preparing = Get("preparing");
        var state = _licensed()
            ? (Get("installing") is { } want && want != _current ? "installing" :
               preparing is not null && IsNewer(preparing, _current) ? "preparing" :
               Get("error") is not null ? "error" :
               available is not null && IsNewer(available, _current) ? "available" : "uptodate")
            : "disabled";
        var foundVersion = available is not null && IsNewer(available, _current) ? available : null;
        // foundAt only counts when it was recorded for this same version; the auto-install date
        // reported is foundAt plus three days.
        var foundAt = foundVersion is not null && Get("foundVersion") == foundVersion ? Date("foundAt") : null;
        return new UpdateStatus(state, _current, foundVersion, Get("notes"), Date("checked"), Get("error"), Result(),
            foundAt, foundAt is { } f ? f + AutoAfterBoot : null, _serviceExe is not null);
    }

    /// <summary>
    /// A stored failure message for a version the program has since reached is shown as success
    /// instead. Example: "La actualización a 1.2.0 no se completó…" while running 1.2.0 shows
    /// "Actualizado: versión 1.2.0.".
    /// </summary>
    string? Result()
    {
        var result = Get("result");
        return result is not null && FailedResult().Match(result) is { Success: true } f &&
            !IsNewer(f.Groups[1].Value, _current)
            ? $"Actualizado: versión {_current}."
            : result;
    }

    [GeneratedRegex(@"^La actualización a (\S+) no se completó")]
    private static partial Regex FailedResult();

    /// <summary>
    /// The envelope holds base64url "datos" and "firma". The signature is checked over the decoded
    /// data bytes before any manifest field is read, so unsigned content is never parsed. Missing
    /// properties throw KeyNotFoundException or InvalidOperationException, which CheckAsync records
    /// as an error.
    /// </summary>
    public Manifest ReadSigned(string json)
    {
        using var signed = JsonDocument.Parse(json);
        var data = signed.RootElement.GetProperty("datos").GetString()!;
        var signature = signed.RootElement.GetProperty("firma").GetString()!;
        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportFromPem(_publicKeyPem.AsSpan());
            if (!ecdsa.VerifyData(B64Url(data), B64Url(signature), HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
                throw new InvalidDataException("La actualización no tiene la firma de CytaVo: no se instala.");
        }
        using var manifest = JsonDocument.Parse(B64Url(data));
        var installers = manifest.RootElement.GetProperty("instaladores").EnumerateArray()
            .Select(e => new Installer(e.GetProperty("version").GetString()!,
                e.GetProperty("url").GetString()!, e.GetProperty("sha256").GetString()!,
                e.GetProperty("bytes").GetInt64()))
            .ToList();
        // "notas" is optional; every other field is required.
        return new Manifest(manifest.RootElement.GetProperty("version").GetString()!,
            manifest.RootElement.TryGetProperty("notas", out var n) ? n.GetString() : null, installers);
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding. Example: a 10-character string
    /// gets (4 - 2) % 4 = 2 '=' signs; a length divisible by 4 gets none.
    /// </summary>
    static byte[] B64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Each call builds a new handler that the client disposes, and allows up to 20 minutes per
    /// request for large installers.
    /// </summary>
    HttpClient Http()
    {
        var http = new HttpClient(_handler(), disposeHandler: true) { Timeout = TimeSpan.FromMinutes(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FORTRESS360/" + _current);
        return http;
    }

    async Task<string> DownloadAsync(HttpClient http, Installer i, CancellationToken ct)
    {
        // Rejects oversized installers, absolute URLs (only server-relative paths starting with
        // '/' are fetched), and versions that are not plain version strings, since the version
        // becomes part of the file name.
        if (i.Bytes > MaxInstaller || !i.Url.StartsWith('/') || !Version.TryParse(i.Version, out _))
            throw new InvalidDataException("Instalador " + i.Version + ": datos no válidos.");
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, "Fortress360-Setup-" + i.Version + ".exe");
        // An installer already on disk with the right size and hash is reused, so repeated checks
        // do not download it again.
        if (File.Exists(path) && new FileInfo(path).Length == i.Bytes &&
            string.Equals(Sha(path), i.Sha256, StringComparison.OrdinalIgnoreCase)) return path;   // ya lo bajó
        // Downloads into a temp name and only moves it over the final path after size and hash
        // match, so a partial or corrupt file never carries the installer name.
        var tmp = path + ".bajando";
        await using (var src = await http.GetStreamAsync(_server + i.Url, ct))
        await using (var dst = File.Create(tmp)) await src.CopyToAsync(dst, ct);
        if (new FileInfo(tmp).Length != i.Bytes ||
            !string.Equals(Sha(tmp), i.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            throw new InvalidDataException("El instalador " + i.Version + " llegó dañado (la huella no coincide).");
        }
        File.Move(tmp, path, true);
        return path;
    }

    static string Sha(string path)
    {
        using var f = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(f));
    }

    /// <summary>
    /// Flow: fetch and verify the manifest, record it, note when the version was first seen, then,
    /// if allowed, download both installers and maybe launch. Listed failures become the "error"
    /// key and a warning; cancellation requested through ct propagates instead, but an HttpClient
    /// timeout is recorded as an error.
    /// </summary>
    public async Task<UpdateStatus> CheckAsync(bool install, bool automatic = false,
        bool firstCheckAfterStart = false, bool prepare = true, CancellationToken ct = default)
    {
        // The licence is checked before waiting on the gate, so an unlicensed call never blocks.
        if (!_licensed()) return Status();
        await _gate.WaitAsync(ct);
        try
        {
            string json, nuevoExe, anteriorExe;
            using var http = Http();
            json = await http.GetStringAsync(_server + "/v1/fortress/actualizacion", ct);
            var m = ReadSigned(json);
            Set("checked", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            Set("available", m.Version);
            Set("notes", m.Notes);
            Set("error", null);
            // The manifest and error state are saved even when nothing newer is offered, so Status
            // shows the latest check time.
            if (!IsNewer(m.Version, _current)) return Status();
            var now = DateTimeOffset.UtcNow;
            // foundAt is only set when the version changes, so the auto-install clock is not reset
            // by each check.
            if (Get("foundVersion") != m.Version)
            {
                Set("foundVersion", m.Version);
                Set("foundAt", now.ToString("O", CultureInfo.InvariantCulture));
                _events.Add("info", "update", $"Hay una versión nueva de FORTRESS 360: {m.Version}. " +
                    "Se ofrece en la ventana; si nadie la acepta, se instala sola en unos días.");
            }
            if (_serviceExe is null || !prepare) return Status();
            var nuevo = m.Installers.FirstOrDefault(i => i.Version == m.Version)
                ?? throw new InvalidDataException("Falta el instalador de la versión nueva.");
            // The current version's installer must also be offered and downloaded; without it the
            // watchdog would have nothing to roll back to, so the update is refused.
            var actual = m.Installers.FirstOrDefault(i => i.Version == _current)
                ?? throw new InvalidDataException("No está el instalador de la versión " + _current +
                    " para volver atrás: no se actualiza (por seguridad).");
            nuevoExe = await DownloadAsync(http, nuevo, ct);
            anteriorExe = await DownloadAsync(http, actual, ct);
            // Auto-install needs an automatic check and an elapsed waiting period; an explicit
            // install request always launches.
            var automaticInstall = automatic && Date("foundAt") is { } foundAt && ShouldAutoInstall(foundAt, now, firstCheckAfterStart);
            if (install || automaticInstall) Launch(m.Version, nuevoExe, anteriorExe,
                automaticInstall && !install);
            return Status();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException
                                       or JsonException or InvalidOperationException or FormatException
                                       or KeyNotFoundException or CryptographicException or IOException or UnauthorizedAccessException
                                   && !(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            Set("error", ex.Message);
            _logger.LogWarning("Actualización: {Message}", ex.Message);
            return Status();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Order matters: the rollback task is registered before the installer starts, and if
    /// registration fails, RunPowerShell throws and nothing is installed. "installing" is saved
    /// before the installer runs, because the installer stops this service.
    /// </summary>
    void Launch(string version, string nuevoExe, string anteriorExe, bool automatic)
    {
        var log = Path.Combine(_folder, "instalacion-" + version + ".log");
        var script = Path.Combine(_folder, "revisar.ps1");
        // Pase lo que pase, FORTRESS no queda sin protección; si la versión nueva no anda, vuelve a la de ahora.
        File.WriteAllText(script, WatchdogScript(version, _serviceExe!, anteriorExe,
            Path.Combine(_folder, "vuelta-atras-" + version + ".log")), new UTF8Encoding(true));
        RunPowerShell($"$a = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument '-NoProfile -ExecutionPolicy Bypass -File \"{Ps(script)}\"'\n" +
            $"$t = New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(15)\n" +
            $"Register-ScheduledTask -TaskName '{WatchdogTask}' -Action $a -Trigger $t -User 'SYSTEM' -RunLevel Highest -Force | Out-Null");
        // The window is only reopened after the update if it was open when the update began.
        if (Process.GetProcessesByName("Fortress360").Length > 0) ReopenAfterInstall(true);
        Set("installing", version);
        _events.Add("info", "update", (automatic ? "Nadie aceptó la versión nueva en varios días: se instala sola. " : "") +
            $"Actualizando FORTRESS 360 de {_current} a {version}. Si algo falla, vuelve solo a {_current}.");
        Process.Start(new ProcessStartInfo(nuevoExe,
            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /LOG=\"" + log + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// Reads the service file's ProductVersion with any "+" suffix removed. If the new version is
    /// present but stopped, it starts the service and waits 20 seconds. If the service is still not
    /// running, or the version differs, it runs the previous installer and waits. It always starts
    /// the service and removes its own task at the end.
    /// </summary>
    public static string WatchdogScript(string version, string serviceExe, string anteriorExe, string log) =>
        $$"""
# FORTRESS 360: revisión después de actualizar a {{version}} (la programó el servicio). Si falló, vuelve a la anterior.
$servicio = Get-Service -Name Fortress360 -ErrorAction SilentlyContinue
$version = try { (Get-Item '{{Ps(serviceExe)}}').VersionInfo.ProductVersion.Split('+')[0] } catch { '' }
# 0.5.12: si la versión nueva quedó instalada pero el servicio está parado, primero se lo enciende.
if ($servicio -and $servicio.Status -ne 'Running' -and $version -eq '{{version}}') {
  Start-Service -Name Fortress360 -ErrorAction SilentlyContinue; Start-Sleep -Seconds 20
  $servicio = Get-Service -Name Fortress360 -ErrorAction SilentlyContinue
}
if (-not $servicio -or $servicio.Status -ne 'Running' -or $version -ne '{{version}}') {
  # Las ventanas abiertas traban la instalación (los instaladores viejos no las cierran): se cierran antes.
  Stop-Process -Name Fortress360 -Force -ErrorAction SilentlyContinue; Start-Sleep -Seconds 1
  Start-Process -FilePath '{{Ps(anteriorExe)}}' -ArgumentList '/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /LOG="{{Ps(log)}}"' -Wait
}
# Pase lo que pase, FORTRESS no queda sin protección.
Start-Service -Name Fortress360 -ErrorAction SilentlyContinue
Unregister-ScheduledTask -TaskName '{{WatchdogTask}}' -Confirm:$false -ErrorAction SilentlyContinue
""";

    // Comillas simples escapadas para una cadena de PowerShell.
    static string Ps(string s) => s.Replace("'", "''");

    /// <summary>
    /// Writes the script with a UTF-8 BOM so Windows PowerShell reads non-ASCII text correctly. A
    /// timeout after 60 seconds or a non-zero exit code throws InvalidOperationException; the
    /// default name gives the scheduling-failure message that CheckAsync stores as the error.
    /// </summary>
    void RunPowerShell(string script, string name = "tarea.ps1")
    {
        Directory.CreateDirectory(_folder);
        var file = Path.Combine(_folder, name);
        File.WriteAllText(file, script, new UTF8Encoding(true));
        using var p = Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + file + "\"")
            { UseShellExecute = false, CreateNoWindow = true })!;
        if (!p.WaitForExit(60_000) || p.ExitCode != 0)
            throw new InvalidOperationException(name == "tarea.ps1"
                ? "No se pudo programar la revisión de la actualización: no se actualiza."
                : "El guion " + name + " no terminó bien.");
    }

    /// <summary>
    /// A leftover "installing" key means an update was launched before this start. Reaching that
    /// version or a later one counts as success; anything else is reported as a failed update. The
    /// key is cleared either way.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (Get("installing") is { } quedo)
        {
            if (quedo == _current || IsNewer(_current, quedo))
            {
                Set("result", $"Actualizado a {_current} el {DateTimeOffset.Now:dd/MM/yyyy HH:mm}.");
                _events.Add("info", "update", "FORTRESS 360 se actualizó solo a la versión " + _current + ".");
                if (_serviceExe is not null)
                {
                    // Success means the rollback task is no longer needed; failure to remove it is
                    // ignored, since the task removes itself when it runs.
                    try { RunPowerShell($"Unregister-ScheduledTask -TaskName '{WatchdogTask}' -Confirm:$false -ErrorAction SilentlyContinue"); }
                    catch (InvalidOperationException) { }
                    var abrirVentana = Get("reopen") is not null;
                    Set("reopen", null);
                    // The UI path is taken two folders above the service exe. Example:
                    // C:\P\service\svc.exe gives C:\P\desktop\Fortress360.exe.
                    var ui = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(_serviceExe))!, "desktop", "Fortress360.exe");
                    // Runs off the startup path so the host does not wait the 13+ seconds the
                    // reopen script takes.
                    _ = Task.Run(() =>
                    {
                        try { RunPowerShell(ReopenScript(ui, !abrirVentana), "abrir.ps1"); }
                        catch (InvalidOperationException ex)
                        {
                            _logger.LogWarning("No se pudo volver a abrir la ventana: {Message}", ex.Message);
                        }
                    });
                }
            }
            else
            {
                Set("result", $"La actualización a {quedo} no se completó: sigue la versión {_current}.");
                _events.Add("warning", "update", $"La actualización a {quedo} no se completó; FORTRESS sigue en {_current}.");
            }
            Set("installing", null);
        }
        // The first check comes 10 minutes after start. Only that check passes
        // firstCheckAfterStart, which allows the 3-day auto-install.
        _loop = Task.Run(async () =>
        {
            var first = TimeSpan.FromMinutes(10);
            var firstCheck = true;
            while (!_life.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(first, _life.Token);
                    await CheckAsync(false, automatic: true, firstCheckAfterStart: firstCheck, ct: _life.Token);
                    firstCheck = false;
                    // Waits the normal 6 hours after a clean check and one hour after an error.
                    first = Get("error") is null ? Every : TimeSpan.FromHours(1);
                }
                catch (OperationCanceledException) { break; }
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the loop, then waits for it; the host's token bounds how long that wait can take.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _life.CancelAsync();
        await _loop.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Disposes the token source and semaphore, which the background loop uses, so it should come
    /// after StopAsync.
    /// </summary>
    public void Dispose()
    {
        _life.Dispose();
        _gate.Dispose();
    }

    public sealed record Manifest(string Version, string? Notes, IReadOnlyList<Installer> Installers);
    /// <summary>
    /// Url is a server-relative path and Sha256 a hex digest compared case-insensitively; Bytes
    /// must match the downloaded length exactly.
    /// </summary>
    public sealed record Installer(string Version, string Url, string Sha256, long Bytes);
}
