using System.Collections.Concurrent;
using Fortress.Defense.Firewall;
using Fortress.Engine;
using Fortress.Realtime;
using Fortress.Realtime.Behavior;

namespace Fortress.Defense.Network;

/// <summary>
/// Lo que pasa en la red: conexiones a direcciones peligrosas y consultas DNS a sitios
/// peligrosos o protegidos. Reacciona a la actividad (no patrulla) y, si una dirección
/// está en la lista de amenazas, la bloquea y corta la conexión.
/// </summary>
public sealed class NetworkGuard
{
    /// <summary>
    /// Domains are checked against this list before protected sites, so a dangerous match never
    /// also produces a payment suggestion.
    /// </summary>
    private readonly ThreatIntel _intel;
    private readonly WfpFirewall _firewall;
    private readonly Action<BehaviorAlert, string?, string> _raise;
    private readonly Func<int, ProcessRecord?> _process;
    private readonly ProtectedSites? _sites;

    // Los avisos se repiten: el navegador reintenta, el resolutor hace y deshace, la
    // misma conexión se ve varias veces. Un mismo motivo una sola vez cada 10 minutos.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recent = new();

    private long _blockedConnections;
    private long _blockedDomains;

    public NetworkGuard(ThreatIntel intel, WfpFirewall firewall,
        Action<BehaviorAlert, string?, string> raise,
        Func<int, ProcessRecord?> process, ProtectedSites? sites = null)
    {
        _intel = intel;
        _firewall = firewall;
        _raise = raise;
        _process = process;
        _sites = sites; // opcional: sin él, no avisa de sitios protegidos
    }

    public long BlockedConnections => Interlocked.Read(in _blockedConnections);
    public long BlockedDomains => Interlocked.Read(in _blockedDomains);

    public void OnActivity(ActivityEvent e)
    {
        switch (e)
        {
            case NetworkConnection c when _intel.IsBlockedIp(c.RemoteAddress):
                OnBadConnection(c);
                break;
            case DnsQuery q:
                if (_intel.MatchDomain(q.Name) is { } dangerous) OnBadDomain(q, dangerous);
                else if (_sites?.Match(q.Name) is { } site) OnProtectedSite(q, site);
                break;
        }
    }

    /// <summary>Alguien de esta cuenta consultó un sitio protegido: se avisa (una vez).</summary>
    private void OnProtectedSite(DnsQuery q, string site)
    {
        var process = _process(q.Pid);
        if (process is null || !ProtectedSites.Browsers.Contains(process.Name)) return; // solo navegadores

        // The key is the site alone, not the pid, so any browser opening the same site within 10
        // minutes stays silent.
        if (!Once("pago|" + site, q.Time)) return;

        // The label compares lowercase names, matching the case-insensitive browser set;
        // iexplore.exe passes that set but gets the generic label.
        var browser = process.Name.ToLowerInvariant() switch
        {
            "chrome.exe" => "Chrome",
            "msedge.exe" => "Edge",
            "firefox.exe" => "Firefox",
            "brave.exe" => "Brave",
            "opera.exe" => "Opera",
            "vivaldi.exe" => "Vivaldi",
            _ => "el navegador"
        };

        _raise(new BehaviorAlert("net-pago", $"Abriste {site} en {browser}", Verdict.Trusted, Severity.Info,
            Pid: q.Pid, ImagePath: process.ImagePath,
            Detail: $"{site} está en tus sitios protegidos. Para pagar o entrar a tu cuenta, ábrelo en «Pago seguro»: " +
                    "ahí nadie puede grabar ni ver la ventana.", Kill: false, q.Time),
            null, "site: " + site);
    }

    private void OnBadConnection(NetworkConnection c)
    {
        var actions = new List<string>();

        if (_firewall.Available)
        {
            try
            {
                _firewall.BlockRemoteAddress(c.RemoteAddress, "Dirección de la lista de amenazas");
                actions.Add($"Bloqueada {c.RemoteAddress} en el firewall.");
            }
            catch (InvalidOperationException ex)
            {
                // Sin filtro aplicado no se puede, y no se dice que sí.
                actions.Add(ex.Message);
            }
        }
        else
        {
            actions.Add("Firewall no disponible (sin administrador): no se pudo bloquear.");
        }

        // La conexión ya en marcha no se para solo con una regla: se corta también.
        var closed = TcpTable.Close(new TcpConnection(
            c.Pid, c.LocalAddress, c.LocalPort, c.RemoteAddress, c.RemotePort, c.State));
        actions.Add(closed == 0 ? "Conexión cortada." : "La conexión no se pudo cortar (necesita administrador).");

        // Se avisa una sola vez por proceso y dirección: el motor insiste en cortar cada vez que aparece.
        if (!Once($"ip|{c.Pid}|{c.RemoteAddress}", c.Time)) return;

        // The counter only rises when an alert is raised, so it counts distinct notices per pid
        // and address per 10 minutes, not cut connections.
        Interlocked.Increment(ref _blockedConnections);
        var process = _process(c.Pid);
        _raise(new BehaviorAlert("net-ip", "Conexión a una dirección peligrosa", Verdict.Blocked, Severity.High,
            Pid: c.Pid, ImagePath: process?.ImagePath,
            Detail: $"{process?.Name ?? $"pid {c.Pid}"} se conectó a {c.RemoteAddress}:{c.RemotePort}, que está en la lista de amenazas.", Kill: false, c.Time),
            null, "blocked: " + string.Join(" ", actions));
    }

    private void OnBadDomain(DnsQuery q, string entry)
    {
        var blocked = new List<string>();
        foreach (var ip in q.Results)
        {
            // Checked inside the loop so an empty result list still reaches the alert; with no
            // firewall the list stays empty and the action reads "none".
            if (!_firewall.Available) break;
            try
            {
                _firewall.BlockRemoteAddress(ip, "Dominio peligroso " + entry);
                blocked.Add(ip.ToString());
            }
            catch (InvalidOperationException) { /* sin filtro: se avisa igual */ }
        }

        // Se avisa una sola vez por proceso y dominio.
        if (!Once($"dns|{q.Pid}|{entry}", q.Time)) return;

        // Like connections, this counts notices, not firewall rules; it rises even when no address
        // was blocked.
        Interlocked.Increment(ref _blockedDomains);
        var process = _process(q.Pid);
        var action = blocked.Count > 0
            ? $"blocked: Bloqueadas sus direcciones ({string.Join(", ", blocked)})."
            : "none: Firewall no disponible: solo se avisa.";
        _raise(new BehaviorAlert("net-dns", "Sitio peligroso", Verdict.Blocked, Severity.High,
            Pid: q.Pid, ImagePath: process?.ImagePath,
            Detail: $"{process?.Name ?? $"pid {q.Pid}"} buscó «{q.Name}», que está en la lista de sitios peligrosos ({entry}).", Kill: false, q.Time),
            null, action);
    }

    /// <summary>¿Ya se ha avisado de eso hace poco? No repetir el mismo aviso.</summary>
    private bool Once(string key, DateTimeOffset time)
    {
        // A repeat inside 10 minutes of the last notice is suppressed, and the stored time is not
        // refreshed, so a key seen continuously notifies again every 10 minutes. Entries are never
        // removed from the dictionary.
        if (_recent.TryGetValue(key, out var last) && time - last < TimeSpan.FromMinutes(10))
            return false;
        _recent[key] = time;
        return true;
    }
}
