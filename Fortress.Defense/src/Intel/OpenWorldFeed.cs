using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Fortress.Realtime;

namespace Fortress.Defense.Intel;

/// <summary>
/// Lo malo de internet, <b>sin llave de nadie</b>: dos listas abiertas. Feodo
/// (CC0) trae las IPs de servidores de botnets. IPsum (Unlicense) trae las que
/// al menos tres listas distintas coinciden que atacan.
/// <para>
/// Si una lista cae, se sigue con lo de la otra. Si caen las dos, se lanza el
/// último error.
/// </para>
/// </summary>
public sealed class OpenWorldFeed(HttpClient http, TimeProvider? time = null) : IWorldFeed
{
    /// <summary>La lista de servidores de botnets de Feodo.</summary>
    public const string FeodoUrl = "https://feodotracker.abuse.ch/downloads/ipblocklist.json";

    /// <summary>
    /// Lo de IPsum, la lista grande de ataques: <b>una sola descarga que se
    /// reusa seis horas</b>.
    /// </summary>
    public const string IpsumUrl = "https://raw.githubusercontent.com/stamparm/ipsum/master/ipsum.txt";

    /// <summary>Que al menos tres listas distintas coincidan que atacan.</summary>
    public const int MinLists = 3;

    /// <summary>Tope de IPs que se toman de cada bajada de IPsum.</summary>
    public const int MaxIpsum = 20000;

    /// <summary>Cada cuánto se vuelve a bajar IPsum completo.</summary>
    public static readonly TimeSpan IpsumEvery = TimeSpan.FromHours(6);

    /// <summary>Lo que venía de IPsum de la última bajada buena (Null: nunca).</summary>
    private List<IPAddress>? _ipsum;

    /// <summary>
    /// Only meaningful once _ipsum is non-null; the staleness check treats a null list as due
    /// regardless of this value.
    /// </summary>
    private DateTimeOffset _ipsumAt;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <inheritdoc />
    public string Name => "Feodo Tracker · IPsum";

    /// <inheritdoc />
    public string Url => "https://feodotracker.abuse.ch";

    /// <inheritdoc />
    public string Terms => "Feodo Tracker: CC0 (dominio público) · IPsum: Unlicense (libre, también para vender)";

    /// <inheritdoc />
    public bool Snapshot => true;

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> Types { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["botnet"] = "Servidores de botnets",
        ["atacante"] = "Atacantes reportados por varias listas",
    };

    /// <inheritdoc />
    public async Task<IReadOnlyList<(IPAddress Ip, string Type)>> FetchAsync(TimeSpan window, CancellationToken ct)
    {
        var list = new List<(IPAddress, string)>();
        HttpRequestException? last = null;
        var failures = 0;

        // La lista de servidores de botnets, tal cual.
        try
        {
            // A Feodo failure is counted and the IPsum step still runs, so one dead list never
            // hides the other.
            list.AddRange(ParseFeodo(await http.GetStringAsync(new Uri(FeodoUrl), ct).ConfigureAwait(false))
                .Select(ip => (ip, "botnet")));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Timeouts count as failures only when the caller did not cancel; a real cancellation
            // propagates instead of being swallowed.
            failures++;
            // Non-HTTP errors are wrapped so the final throw always surfaces an
            // HttpRequestException with the cause kept as inner exception.
            last = ex as HttpRequestException ?? new HttpRequestException(ex.Message, ex);
        }

        // Y la lista grande: se baja cada seis horas y entretanto se reusa.
        try
        {
            var now = _time.GetUtcNow();
            // A failed download leaves the previous list and timestamp untouched, so the old copy
            // keeps being served and the next call retries.
            if (_ipsum is null || now - _ipsumAt >= IpsumEvery)
            {
                // JsonException is not caught here, but this parser reads text, so only HTTP
                // errors and timeouts are expected.
                _ipsum = ParseIpsum(await http.GetStringAsync(new Uri(IpsumUrl), ct).ConfigureAwait(false))
                    .Take(MaxIpsum).ToList();
                // Timestamp is the time before the download, so the six-hour window starts when
                // the fetch began.
                _ipsumAt = now;
            }

            // Cached entries are re-emitted on every call, so between refreshes this step never
            // touches the network.
            list.AddRange(_ipsum.Select(ip => (ip, "atacante")));
        }
        catch (Exception ex) when (ex is HttpRequestException
            || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            failures++;
            last = ex as HttpRequestException ?? new HttpRequestException(ex.Message, ex);
        }

        // Si una cae y la otra no, sale lo de la que respondió; si se cayeron
        // las dos, se lanza el último error.
        return failures is 2
            ? throw last!
            : list;
    }

    /// <summary>Las IPs de una lista de Feodo.</summary>
    internal static IEnumerable<IPAddress> ParseFeodo(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A non-array root yields nothing rather than failing, which counts as a successful empty
        // list.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) yield break;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object
                || !e.TryGetProperty("ip_address", out var ipEl)
                || ipEl.ValueKind != JsonValueKind.String
                || !IPAddress.TryParse(ipEl.GetString(), out var ip)
                || IPAddress.IsLoopback(ip)) continue;
            yield return ip;
        }
    }

    /// <summary>
    /// Las IPs de la lista ipsum (renglones de <c>&lt;ip&gt;&lt;TAB&gt;&lt;veces&gt;</c> con
    /// <c>#</c> de comentario), de las que <em>tres o más</em> listas distintas
    /// coinciden que atacan. Las veces se leen con <see cref="NumberStyles.None" />:
    /// ni espacios ni signo; lo que no sea dígitos completos se va por fuera.
    /// </summary>
    internal static IEnumerable<IPAddress> ParseIpsum(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Trimming first also strips the trailing carriage return from CRLF lines.
            if (line.Length is 0 || line[0] is '#') continue;
            // Both tab and space separate columns; the count is the last column and the IP the
            // first.
            var cols = line.Split(['\t', ' ']);
            if (cols.Length < 2
                || !int.TryParse(cols[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var veces)
                || veces < MinLists) continue;
            if (IPAddress.TryParse(cols[0], out var ip) && !IPAddress.IsLoopback(ip))
                yield return ip;
        }
    }
}
