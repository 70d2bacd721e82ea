/*
 * Keeps local block lists and rule files current from an update server, as long as the licence
 * check passes. UpdateAsync fetches a signed manifest and checks its ECDSA signature. It then
 * downloads each listed gzip file whose recorded hash differs or whose output is missing, checks
 * its size and SHA-256, unpacks it and writes it under the folder. Hashes, version, check time and
 * error are kept in SettingsStore under "lists." keys, which Version, LastError and the skip
 * checks read back. As a hosted service it runs UpdateAsync on a background loop, and a semaphore
 * keeps calls from overlapping.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Fortress.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Updates;

public sealed partial class ListUpdater : IHostedService, IDisposable
{
    public const string CytaVoListsPublicKey =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECBxhEmAmYQvEkFDmldD4ZvVuH30O\r\n" +
        "RYARruTEaCbiakHCIr1XmlIlDRfQf2y/tPnnmNLe3RUtrPhSIHjadetT2A==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Cap on a file's declared compressed size, 80 × 1024 × 1024 = 83,886,080 bytes, checked
    /// before the download starts.
    /// </summary>
    private const long MaxFileBytes = 80L * 1024 * 1024;

    private static readonly TimeSpan Every = TimeSpan.FromHours(4);

    private readonly string _folder;
    private readonly string _server;
    private readonly string _publicKeyPem;
    private readonly Func<bool> _licensed;
    private readonly Action _apply;
    private readonly SettingsStore _store;
    private readonly EventStore _events;
    /// <summary>
    /// Called once per UpdateAsync; the HttpClient built there owns and disposes the handler it
    /// returns.
    /// </summary>
    private readonly Func<HttpMessageHandler> _handler;
    private readonly ILogger<ListUpdater> _logger;
    /// <summary>
    /// Lets only one UpdateAsync run at a time, so the loop and a manual call on this instance
    /// don't write the same files together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private Task _loop = Task.CompletedTask;

    public ListUpdater(string folder, string server, string publicKeyPem, Func<bool> licensed,
        Action apply, SettingsStore store, EventStore events, ILogger<ListUpdater> logger,
        Func<HttpMessageHandler>? handler = null)
    {
        _folder = folder; _server = (server ?? "https://av.updates.example").TrimEnd('/');
        _publicKeyPem = publicKeyPem ?? CytaVoListsPublicKey; _licensed = licensed;
        _apply = apply; _store = store; _events = events; _logger = logger;
        _handler = handler ?? (() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) });
    }

    public string RulesFolder => Path.Combine(_folder, "reglas");
    /// <summary>
    /// Version of the last fully installed catalogue; 0 when the key is missing or not a number, so
    /// any positive catalogue version counts as new.
    /// </summary>
    public long Version => long.TryParse(_store.Get("lists.version"), out var v) ? v : 0;
    public string? LastError => _store.Get("lists.error") is { Length: > 0 } e ? e : null;

    public async Task<bool> UpdateAsync(CancellationToken ct = default)
    {
        // Solo las licencias al día descargan y actualizan las listas
        if (!_licensed()) return false;
        // The licence check comes before the gate, so an unlicensed call returns false without
        // waiting and without touching lists.checked or lists.error.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var http = new HttpClient(_handler(), disposeHandler: true) { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("FORTRESS360");
            using var manifiesto = JsonDocument.Parse(await http.GetStringAsync(new Uri(_server + "/v1/fortress/listas"), ct)
                .ConfigureAwait(false));
            var doc = manifiesto.RootElement;
            var datos = doc.GetProperty("datos");
            var bytes = B64Url(datos.GetString()!);
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportFromPem(_publicKeyPem);
                // Checks the decoded catalogue bytes with SHA-256 and a DER-encoded signature
                // before anything in them is parsed; a mismatch throws into the catch below.
                if (!ecdsa.VerifyData(bytes, B64Url(doc.GetProperty("firma").GetString()!), HashAlgorithmName.SHA256,
                        DSASignatureFormat.Rfc3279DerSequence))
                    throw new InvalidDataException("La lista no tiene la firma de CytaVo: no se instala.");
            }
            using var catalogo = JsonDocument.Parse(bytes);
            var contenido = catalogo.RootElement;
            var version = contenido.GetProperty("version").GetInt64();
            var archivos = contenido.GetProperty("archivos").EnumerateArray().Select(e => new Entry(
                e.GetProperty("nombre").GetString()!, e.GetProperty("sha256").GetString()!,
                e.GetProperty("bytes").GetInt64(), e.GetProperty("url").GetString()!)).ToList();
            // ¿Hay algo nuevo? La versión manda, pero también se repara si falta algún archivo
            if (version <= Version && archivos.All(e => Installed(e.Name)))
            {
                // Nothing new: records the check time, clears the error and reports no change.
                Done(null);
                return false;
            }
            Directory.CreateDirectory(_folder);
            foreach (var e in archivos)
            {
                // A file is skipped only when its hash was recorded by an earlier install and its
                // output still exists, so after a partial failure only unrecorded files are
                // fetched again.
                if (_store.Get("lists.sha." + e.Name) == e.Sha256 && Installed(e.Name)) continue;
                // The URL must be a path; it is only ever appended to _server.
                if (e.Bytes > MaxFileBytes || !e.Url.StartsWith('/'))
                    throw new InvalidDataException(e.Name + ": tamaño o dirección no válidos.");
                var datosArchivo = await http.GetByteArrayAsync(new Uri(_server + e.Url), ct).ConfigureAwait(false);
                // The length and hash cover the compressed bytes as downloaded, not the unpacked
                // content.
                if (datosArchivo.Length != e.Bytes ||
                    !string.Equals(Convert.ToHexStringLower(SHA256.HashData(datosArchivo)), e.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(e.Name + ": llegó dañado (la huella no coincide).");
                Install(e.Name, Gunzip(datosArchivo));
                // Recorded only after Install succeeds, so a failed write keeps the old hash and
                // the file is retried.
                _store.Set("lists.sha." + e.Name, e.Sha256);
            }
            // The version is stored only after every file and _apply succeed; any throw before
            // this keeps the old version and the next run checks again.
            _apply();
            _store.Set("lists.version", version.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Done(null);
            _events.Add("info", "lists", $"Listas de CytaVo actualizadas (versión {version}).");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                    or InvalidDataException or JsonException or KeyNotFoundException
                                    or InvalidOperationException or FormatException or CryptographicException or UnauthorizedAccessException)
        {
            // Sin dominio o servidor fuera: reintenta en silencio y se nota en la consola
            Done(ex.Message);
            // Only the listed exception types are caught; the message becomes LastError, which
            // makes the loop wait 30 minutes instead of 4 hours.
            _logger.LogWarning("Listas: {Message}", ex.Message);
            return false;
        }
        finally { _gate.Release(); }
    }

    private void Done(string? error)
    {
        _store.Set("lists.checked", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        _store.Set("lists.error", error ?? "");
    }

    /// <summary>
    /// Maps a catalogue name to the output Install creates, e.g. "ips.txt.gz"[..^3] is "ips.txt";
    /// unknown names count as installed and never force a download.
    /// </summary>
    private bool Installed(string name) => name switch
    {
        "dominios.txt.gz" or "ips.txt.gz" => File.Exists(Path.Combine(_folder, name[..^3])),
        "reglas.json.gz" => Directory.Exists(RulesFolder) && Directory.EnumerateFileSystemEntries(RulesFolder).Any(),
        "propias.txt.gz" => File.Exists(Path.Combine(_folder, "propias-dominios.txt")),
        _ => true
    };

    private void Install(string name, byte[] content)
    {
        if (name is "dominios.txt.gz" or "ips.txt.gz")
        {
            var path = Path.Combine(_folder, name[..^3]);
            // Writing beside the target and moving over it means readers see either the whole old
            // file or the whole new one.
            File.WriteAllBytes(path + ".nuevo", content);
            File.Move(path + ".nuevo", path, overwrite: true);
            return;
        }
        if (name == "reglas.json.gz")
        {
            // Las reglas llegan juntas y se sustituyen del tirón: así no hay un día
            // a medias ni se queda una regla vieja borrada en el servidor
            var nueva = RulesFolder + ".nuevo";
            // Clears a temporary folder left by an interrupted earlier run.
            if (Directory.Exists(nueva)) Directory.Delete(nueva, true);
            Directory.CreateDirectory(nueva);
            using var reglas = JsonDocument.Parse(content);
            foreach (var r in reglas.RootElement.EnumerateArray())
            {
                var archivo = r.GetProperty("archivo").GetString() ?? "";
                // Names failing the pattern, such as "../x.yar" or "a.txt", are skipped, so only
                // flat .yar files land in the folder.
                if (!RuleName().IsMatch(archivo)) continue;
                File.WriteAllText(Path.Combine(nueva, archivo), r.GetProperty("texto").GetString() ?? "");
            }
            // The old folder goes first because Directory.Move fails when the target exists.
            if (Directory.Exists(RulesFolder)) Directory.Delete(RulesFolder, true);
            Directory.Move(nueva, RulesFolder);
            return;
        }
        if (name != "propias.txt.gz") return;
        // "propias.txt.gz": las listas que tú gestionas. Cada línea dice qué es
        var dominios = new System.Text.StringBuilder("# Lista propia de CytaVo\n");
        var ips = new System.Text.StringBuilder("# Lista propia de CytaVo\n");
        var huellas = new System.Text.StringBuilder();
        // Trim drops a trailing \r; "dominio a.com" splits at the first space into "dominio" and
        // "a.com", while lines with no value or an unknown kind are dropped.
        foreach (var linea in System.Text.Encoding.UTF8.GetString(content).Split('\n'))
        {
            var p = linea.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
            if (p.Length < 2) continue;
            switch (p[0])
            {
                case "dominio": dominios.Append(p[1]).Append('\n'); break;
                case "ip": ips.Append(p[1]).Append('\n'); break;
                case "huella": huellas.Append(p[1]).Append('\n'); break;
            }
        }
        Write(Path.Combine(_folder, "propias-dominios.txt"), dominios.ToString());
        Write(Path.Combine(_folder, "propias-ips.txt"), ips.ToString());
        Write(Path.Combine(_folder, "propias-huellas.txt"), huellas.ToString());
    }

    private static void Write(string path, string text)
    {
        File.WriteAllText(path + ".nuevo", text);
        File.Move(path + ".nuevo", path, overwrite: true);
    }

    /// <summary>
    /// Unpacks the whole file in memory; a payload that isn't gzip throws InvalidDataException,
    /// which UpdateAsync catches.
    /// </summary>
    private static byte[] Gunzip(byte[] data)
    {
        using var z = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
        using var salida = new MemoryStream();
        z.CopyTo(salida);
        return salida.ToArray();
    }

    private static byte[] B64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores '+' and '/', then pads to a multiple of four: 22 characters get (4 − 22 % 4) %
        // 4 = 2 '=' signs, 24 get none.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Un minuto después de arrancar y luego cada cuatro horas; si la
        // actualización falla, se reintenta a la media hora
        _loop = Task.Run(async () =>
        {
            // The next wait follows LastError, which an unlicensed run leaves unchanged, so the
            // previous result still sets the delay.
            var espera = TimeSpan.FromMinutes(1);
            while (!_life.IsCancellationRequested)
            {
                try
                {
                    // Cancelling _life ends the delay with OperationCanceledException and breaks
                    // out; a cancellation during the download is caught inside UpdateAsync, and
                    // the while condition then ends the loop.
                    await Task.Delay(espera, _life.Token).ConfigureAwait(false);
                    await UpdateAsync(_life.Token).ConfigureAwait(false);
                    espera = LastError is null ? Every : TimeSpan.FromMinutes(30);
                }
                catch (OperationCanceledException) { break; }
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancels the loop, then waits for it, giving up when the host's token expires.
        await _life.CancelAsync().ConfigureAwait(false);
        await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The loop uses both objects, so this follows StopAsync.
    /// </summary>
    public void Dispose() { _life.Dispose(); _gate.Dispose(); }

    /// <summary>
    /// One to 120 letters, digits, '_', '.' or '-', then ".yar"; slashes can't match, which keeps
    /// names inside the rules folder.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_.-]{1,120}\.yar$")]
    private static partial System.Text.RegularExpressions.Regex RuleName();

    private sealed record Entry(string Name, string Sha256, long Bytes, string Url);
}
