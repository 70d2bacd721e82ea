using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Fortress.Defense.Intel;

/// <summary>
/// Llave de AbuseIPDB rechazada (401/403).
/// </summary>
public sealed class AbuseIpdbKeyException(string message) : Exception(message);

/// <summary>Se pasaron las consultas del día (429).</summary>
public sealed class AbuseIpdbLimitException(DateTimeOffset reset)
    : Exception("Se acabaron las consultas del día.")
{
    /// <summary>Cuándo se reinicia el cupo (UTC).</summary>
    public DateTimeOffset Reset { get; } = reset;
}

/// <summary>
/// Consultas a AbuseIPDB con la llave del usuario: los reportes de las
/// últimas 24 horas de una IP, o la lista negra de las más seguras.
/// </summary>
public sealed class AbuseIpdbClient(HttpClient http)
{
    /// <summary>Categorías de AbuseIPDB y el tipo que les toca, en orden de prioridad.</summary>
    public static readonly IReadOnlyList<(int Category, string Type)> Priority =
    [
        (4, "ddos"),
        (16, "web"),
        (21, "web"),
        (22, "ssh"),
        (5, "ftp"),
        (18, "fuerza"),
        (15, "intrusion"),
        (20, "infectado"),
        (11, "spam"),
        (10, "spam"),
        (19, "bots"),
        (14, "escaneo"),
    ];

    /// <summary>Los tipos de ataque y cómo se llaman.</summary>
    public static readonly IReadOnlyDictionary<string, string> Types = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ddos"] = "Ataque de saturación (DDoS)",
        ["web"] = "Ataque a sitios web",
        ["ssh"] = "Contraseñas por SSH",
        ["ftp"] = "Servidores FTP",
        ["fuerza"] = "Adivinar contraseñas",
        ["intrusion"] = "Intento de intrusión",
        ["infectado"] = "Equipo infectado atacando",
        ["spam"] = "Correo basura",
        ["bots"] = "Bots maliciosos",
        ["escaneo"] = "Escaneo de puertos",
        ["otro"] = "Otro ataque",
    };

    /// <summary>Un resumen de la última respuesta de una consulta (Null: ninguna todavía).</summary>
    public string? LastSummary { get; private set; }

    /// <summary>El tipo de la primera categoría por prioridad que traiga el reporte; si ninguna, "otro".</summary>
    public static string TypeOf(IEnumerable<int> categories)
    {
        // A set makes each priority lookup constant time and ignores repeated categories.
        var set = categories.ToHashSet();
        // Order matters: the first matching entry wins, so a report tagged both 14 and 4 becomes
        // "ddos".
        foreach (var (category, type) in Priority)
        {
            if (set.Contains(category)) return type;
        }

        return "otro";
    }

    /// <summary>Los reportes de las últimas 24 horas de una IP, como arcos entre países.</summary>
    public async Task<IReadOnlyList<WorldArc>> CheckAsync(string key, IPAddress ip, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get,
            new Uri($"https://api.abuseipdb.com/api/v2/check?ipAddress={ip}&maxAgeInDays=1&verbose"));
        // The API reads the key from a custom "Key" header, not from Authorization.
        req.Headers.Add("Key", key);
        req.Headers.Add("Accept", "application/json");
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        // Key and quota errors are checked before EnsureSuccessStatusCode so callers get typed
        // exceptions instead of a generic HTTP error.
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new AbuseIpdbKeyException("AbuseIPDB rechazó la llave.");
        if (res.StatusCode == HttpStatusCode.TooManyRequests)
            throw new AbuseIpdbLimitException(
                res.Headers.TryGetValues("X-RateLimit-Reset", out var values)
                && long.TryParse(values.FirstOrDefault(), CultureInfo.InvariantCulture, out var seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                    : DateTimeOffset.UtcNow.AddHours(1));
        res.EnsureSuccessStatusCode();

        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Parsing runs before the summary so the summary can report how many arcs got a
        // destination country.
        var arcs = Parse(json, ip);
        LastSummary = Summary(json, arcs.Count);
        return arcs;
    }

    /// <summary>La lista negra de las IPs con confianza total, las reportadas más recientes primero.</summary>
    public async Task<IReadOnlyList<IPAddress>> BlacklistAsync(string key, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get,
            new Uri("https://api.abuseipdb.com/api/v2/blacklist?confidenceMinimum=100&limit=2000"));
        req.Headers.Add("Key", key);
        req.Headers.Add("Accept", "application/json");
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new AbuseIpdbKeyException("AbuseIPDB rechazó la llave.");
        if (res.StatusCode == HttpStatusCode.TooManyRequests)
            throw new AbuseIpdbLimitException(DateTimeOffset.UtcNow.AddHours(6));
        res.EnsureSuccessStatusCode();

        return ParseBlacklist(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>Las IPs de una respuesta de la lista negra, de la más reciente a la más vieja.</summary>
    internal static IReadOnlyList<IPAddress> ParseBlacklist(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A body without a "data" array gives an empty list instead of throwing.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return [];

        var found = new List<(IPAddress Ip, DateTimeOffset At)>();
        foreach (var e in data.EnumerateArray())
        {
            // GetString throws InvalidOperationException when ipAddress is not a string or null;
            // that case is not filtered here.
            if (!e.TryGetProperty("ipAddress", out var ipEl) || !IPAddress.TryParse(ipEl.GetString(), out var ip))
                continue;
            var at = e.TryGetProperty("lastReportedAt", out var atEl)
                && atEl.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(atEl.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed
                    : DateTimeOffset.MinValue;
            found.Add((ip, at));
        }

        // OrderByDescending is stable, so entries with equal dates keep the server's order.
        return found.OrderByDescending(x => x.At).Select(x => x.Ip).ToList();
    }

    /// <summary>Cuántos reportes trajo la respuesta, cuántos con detalle y cuántos salieron con país.</summary>
    internal static string Summary(string json, int lines)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws KeyNotFoundException on a missing "data"; the catch below turns
            // that into the fallback text.
            var data = doc.RootElement.GetProperty("data");
            var total = data.TryGetProperty("totalReports", out var totalEl) && totalEl.ValueKind == JsonValueKind.Number
                ? totalEl.GetInt32()
                : 0;
            var detailed = data.TryGetProperty("reports", out var reportsEl) && reportsEl.ValueKind == JsonValueKind.Array
                ? reportsEl.GetArrayLength()
                : -1;
            return detailed < 0
                ? $"{total} reportes en 24 h, pero AbuseIPDB no mandó el detalle"
                : $"{total} reportes en 24 h, {detailed} con detalle, {lines} con país de destino";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return "respuesta que no se entendió";
        }
    }

    /// <summary>
    /// Los reportes de una consulta como arcos: del país de la IP al país de
    /// quien reportó. Hasta 40.
    /// </summary>
    internal static IReadOnlyList<WorldArc> Parse(string json, IPAddress ip)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data)) return [];

        // A missing origin country leaves FromCountry null; the arc is still kept.
        var from = data.TryGetProperty("countryCode", out var fromEl) && fromEl.ValueKind == JsonValueKind.String
            ? fromEl.GetString()
            : null;
        var arcs = new List<WorldArc>();
        if (data.TryGetProperty("reports", out var reports) && reports.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in reports.EnumerateArray())
            {
                if (!r.TryGetProperty("reporterCountryCode", out var toEl) || toEl.ValueKind != JsonValueKind.String)
                    continue;
                var to = toEl.GetString();
                // Only two-letter reporter codes are accepted, upper-cased for consistent country
                // keys.
                if (to is not { Length: 2 }
                    || !r.TryGetProperty("reportedAt", out var atEl)
                    || atEl.ValueKind != JsonValueKind.String
                    || !DateTimeOffset.TryParse(atEl.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var at))
                    continue;

                IEnumerable<int> categories = r.TryGetProperty("categories", out var catEl) && catEl.ValueKind == JsonValueKind.Array
                    ? catEl.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32())
                    : [];
                arcs.Add(new WorldArc(ip, from, to.ToUpperInvariant(), at, TypeOf(categories)));
                // At most 40 arcs per IP, counting only reports that passed the checks.
                if (arcs.Count >= 40) break;
            }
        }

        return arcs;
    }
}
