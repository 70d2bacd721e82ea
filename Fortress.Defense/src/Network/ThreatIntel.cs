using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Fortress.Defense.Network;

/// <summary>
/// Indicadores de compromiso: listas de dominios e IPs bloqueados.
/// </summary>
public sealed class ThreatIntel
{
    private FrozenSet<string> _domains = FrozenSet<string>.Empty;
    private FrozenSet<IPAddress> _ips = FrozenSet<IPAddress>.Empty;

    public string? DownloadedDomains { get; }
    public string? DownloadedIps { get; }
    public string DomainsFile { get; }
    public string IpsFile { get; }

    public ThreatIntel(string domainsFile, string ipsFile,
                       string? downloadedDomains = null, string? downloadedIps = null)
    {
        DomainsFile = domainsFile;
        IpsFile = ipsFile;
        DownloadedDomains = downloadedDomains;
        DownloadedIps = downloadedIps;
        Reload();
    }

    public int DomainCount => _domains.Count;
    public int IpCount => _ips.Count;
    public DateTimeOffset LoadedAt { get; private set; }

    /// <summary>
    /// Lee las blocklists: las propias, las descargadas y las propias junto a las descargadas.
    /// </summary>
    public void Reload()
    {
        // Each file is read from three sources, and a missing or null path adds nothing. A name
        // must be 3 to 253 characters long and contain a dot, so single labels such as localhost
        // are dropped.
        _domains = Lines(DomainsFile).Concat(Lines(DownloadedDomains)).Concat(Lines(Own(DownloadedDomains)))
                                   .Select(l => l.Trim().TrimEnd('.').ToLowerInvariant())
                                   .Where(d => d.Length is > 2 and < 254 && d.Contains('.', StringComparison.Ordinal) &&
                                               Uri.CheckHostName(d) == UriHostNameType.Dns)
                                   .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        // Lines that do not parse as an IP address are skipped. Mapped IPv4 addresses are stored
        // in their IPv4 form, so lookups through Normalize match them.
        _ips = Lines(IpsFile).Concat(Lines(DownloadedIps)).Concat(Lines(Own(DownloadedIps)))
                               .Select(l => IPAddress.TryParse(l.Trim(), out var ip) ? Normalize(ip) : null).OfType<IPAddress>()
                               .ToFrozenSet();
        LoadedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Ruta del fichero "propias-" que acompaña al fichero descargado en su misma carpeta.
    /// </summary>
    private static string? Own(string? downloaded) =>
        downloaded is null ? null : Path.Combine(Path.GetDirectoryName(downloaded)!, "propias-" + Path.GetFileName(downloaded));

    private static IEnumerable<string> Lines(string? file) =>
        file is null || !File.Exists(file) ? [] :
        File.ReadLines(file).Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0);

    /// <summary>Busca el host y sus sufijos: `cdn.a.example.com` casa con `example.com`.</summary>
    public string? MatchDomain(string name)
    {
        // The leftmost label is removed while a dot remains. For a.b.com this checks a.b.com and
        // then b.com, and the bare top-level label is never checked.
        for (var d = name.Trim().TrimEnd('.').ToLowerInvariant(); d.Contains('.', StringComparison.Ordinal);
             d = d[(d.IndexOf('.', StringComparison.Ordinal) + 1)..])
            if (_domains.Contains(d)) return d;
        return null;
    }

    public bool IsBlockedIp(IPAddress ip) => _ips.Contains(Normalize(ip));

    /// <summary>
    /// Convierte una IPv4 mapeada en IPv6 a IPv4 para que las comparaciones coincidan
    /// (::ffff:203.0.113.9 == 203.0.113.9).
    /// </summary>
    private static IPAddress Normalize(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
}
