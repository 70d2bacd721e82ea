using System.Collections.Concurrent;
using System.Text.Json;

namespace Fortress.Defense.Network;

/// <summary>
/// Los sitios por donde paga esta persona: su tienda, su banco. Una por persona, porque
/// cada uno tiene los suyos.
/// </summary>
public sealed class ProtectedSites
{
    /// <summary>Los que consultan DNS: los navegadores. Lo demás no es «cómo tú pagas».</summary>
    public static readonly IReadOnlySet<string> Browsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe", "iexplore.exe"
    };

    /// <summary>Cuántos guarda cada quien: suficientes, que no la casa entera.</summary>
    public const int MaxPerPerson = 200;

    private readonly ConcurrentDictionary<string, string[]> _byPerson = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>«https://www.steampowered.com/tienda» → «steampowered.com». Null: no es un nombre útil.</summary>
    public static string? Domain(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        if (!t.Contains("://", StringComparison.Ordinal)) t = "https://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri) || uri.HostNameType != UriHostNameType.Dns
            || !uri.Host.Contains('.', StringComparison.Ordinal)) return null;

        var host = uri.Host.ToLowerInvariant().TrimEnd('.');
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>Sustituye los sitios de esa persona (los que mande). Devuelve cuántos guardó.</summary>
    public int Set(string sid, IEnumerable<string> sites)
    {
        // Take runs after Distinct and after invalid entries are dropped, so the 200 limit counts
        // only usable, unique domains. A null list clears that person's sites.
        var list = (sites ?? Array.Empty<string>()).Select(Domain).OfType<string>().Distinct(StringComparer.Ordinal).Take(MaxPerPerson).ToArray();
        _byPerson[sid] = list;
        return list.Length;
    }

    public string Export() => JsonSerializer.Serialize(_byPerson.ToDictionary(k => k.Key, k => k.Value));

    public void Import(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            foreach (var (sid, sites) in JsonSerializer.Deserialize<Dictionary<string, string[]>>(json) ?? new())
                Set(sid, sites);
        }
        catch (JsonException) { /* un fichero estropeado no tumba la casa */ }
    }

    /// <summary>El nombre si la consulta es a alguno de los sitios de cualquier persona de la casa.</summary>
    public string? Match(string? query)
    {
        if (string.IsNullOrEmpty(query)) return null;
        var q = query.ToLowerInvariant().TrimEnd('.');
        foreach (var sites in _byPerson.Values)
            foreach (var site in sites)
                if (q == site || q.EndsWith("." + site, StringComparison.Ordinal)) return site;
        return null;
    }
}
