/*
 * Downloads recently reported IP addresses from a public blocklist, one request per service type
 * in Types, and tags each address with its type; a fetch only throws when every type's request
 * fails.
 */
using System.Net;

namespace Fortress.Defense.Intel;

/// <summary>
/// Blocklist.de: servicio gratuito (https://www.blocklist.de).
/// </summary>
public sealed class BlocklistDeFeed : IWorldFeed
{
    public string Name => "blocklist.de";
    public string Url => "https://www.blocklist.de";
    public string Terms => "Servicio gratuito y voluntario (sin licencia publicada)";

    public const int MaxPerType = 20_000;

    /// <summary>
    /// Each key is sent as the service parameter, so these eight entries mean eight requests per
    /// fetch; the values are display labels.
    /// </summary>
    public IReadOnlyDictionary<string, string> Types { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ssh"] = "Contraseñas por SSH", ["mail"] = "Servidores de correo",
        ["imap"] = "Buzones de correo (IMAP/POP3)", ["apache"] = "Sitios web",
        ["bruteforcelogin"] = "Contraseñas de sitios (WordPress…)", ["bots"] = "Bots maliciosos",
        ["ftp"] = "Servidores FTP", ["sip"] = "Telefonía por internet (SIP)",
    };

    private readonly HttpClient _http;

    public BlocklistDeFeed(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<(IPAddress Ip, string Type)>> FetchAsync(TimeSpan window, CancellationToken ct)
    {
        // The window is sent in whole seconds and held between one minute and one day, so 48 hours
        // becomes 86400 and 10 seconds becomes 60.
        var seconds = (int)Math.Clamp(window.TotalSeconds, 60, 24 * 3600);
        var all = new List<(IPAddress, string)>();
        var failures = 0;
        HttpRequestException? last = null;
        foreach (var type in Types.Keys)
        {
            try
            {
                var text = await _http.GetStringAsync(
                    new Uri($"https://api.blocklist.de/getlast.php?time={seconds}&service={type}"), ct).ConfigureAwait(false);
                // Parse is lazy, so Take stops reading a type's response after 20,000 addresses.
                all.AddRange(Parse(text).Take(MaxPerType).Select(ip => (ip, type)));
            }
            catch (HttpRequestException ex) { failures++; last = ex; }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { failures++; last = new HttpRequestException("Tiempo de espera agotado.", ex); }
        }
        // Si fallan todas, el aviso debe decírselo a quien mira, no dejar el mapa vacío sin más.
        if (failures == Types.Count) throw last!;
        return all;
    }

    internal static IEnumerable<IPAddress> Parse(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var s = line.Trim();
            // Skips blank lines and anything longer than 45 characters, the longest text form of
            // an IPv6 address; Trim also removes a trailing carriage return left by the split on
            // '\n'.
            if (s.Length == 0 || s.Length >= 46) continue;
            if (IPAddress.TryParse(s, out var ip) && !IPAddress.IsLoopback(ip))
                yield return ip;
        }
    }
}
