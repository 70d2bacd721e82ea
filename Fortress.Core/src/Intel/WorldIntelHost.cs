using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fortress.Contracts;
using Fortress.Defense.Intel;
using Fortress.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Intel;

/// <summary>
/// The "Attacks around the world" switch. While it is on and a license is present, the
/// world threat monitor runs, and the arc monitor too when one is supplied.
/// <c>FORTRESS_WORLD=off</c> is the hard off; the persisted setting is what an
/// administrator controls from the panel.
/// </summary>
public sealed class WorldIntelHost : IHostedService, IDisposable
{
    private const string SettingKey = "intel.world.enabled";
    public const string KeySetting = "intel.abuseipdb.key";
    private readonly SettingsStore _settings;
    private readonly EventStore _events;
    private CancellationTokenSource? _cts;
    public const int MaxResponseBytes = 56_000;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Task _run = Task.CompletedTask;

    public WorldIntelHost(WorldThreatMonitor monitor, SettingsStore settings, EventStore events,
        Func<WorldIntelHost, WorldArcMonitor>? arcs = null)
    {
        Monitor = monitor;
        _settings = settings;
        _events = events;
        // The factory receives this host so the arc monitor can read its key and settings. Arcs
        // stays null when no factory is given.
        Arcs = arcs?.Invoke(this);
    }

    /// <summary>
    /// Whether the feeds may run. False keeps the monitor loops stopped.
    /// </summary>
    public Func<bool> IsLicensed { get; set; } = () => true;

    public WorldThreatMonitor Monitor { get; }
    public WorldArcMonitor? Arcs { get; }

    /// <summary>The box's own AbuseIPDB key, or null when none is saved.</summary>
    public string? Key()
    {
        var key = _settings.Get(KeySetting);
        return string.IsNullOrEmpty(key) ? null : key;
    }

    /// <summary>
    /// Any stored value other than "false", including none, counts as on, so the feed defaults to
    /// enabled.
    /// </summary>
    public bool Enabled =>
        _settings.Get(SettingKey) != "false"
        && Environment.GetEnvironmentVariable("FORTRESS_WORLD") is not "off";

    /// <summary>
    /// An HttpClient for the outside feeds: a 60 s timeout and the product's own user agent.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Fortress360/0.1");
        return http;
    }

    public Task StartAsync(CancellationToken cancellationToken) =>
        Enabled && IsLicensed() ? SetAsync(true, null) : Task.CompletedTask;

    /// <summary>
    /// Re-evaluates the two preconditions — the switch being on and a license being
    /// present — and runs, stops or idles the loop to match. Every event source that
    /// changes either one calls this, so none of them needs to know about the others.
    /// </summary>
    public Task ApplyLicenseAsync() => SetAsync(Enabled && IsLicensed(), null);

    public async Task StopAsync(CancellationToken cancellationToken) => await StopLoopAsync().ConfigureAwait(false);

    /// <summary>Turns the feed on or off; the choice survives reboots.</summary>
    public async Task SetAsync(bool enabled, string? who)
    {
        // The gate serializes start, stop and license changes, so two callers can never both see a
        // null _cts and start the loops twice.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A null caller means the change is derived from the license or startup, so it is
            // neither saved nor logged. Only an explicit person persists the switch.
            if (who is not null)
            {
                _settings.Set(SettingKey, enabled ? "true" : "false");
                _events.Add("info", "intel",
                    $"{who} {(enabled ? "encendió" : "apagó")} los ataques del mundo (consultas a internet).");
            }
            // Calling this while the loops already run does nothing, so repeated license checks
            // are harmless.
            if (enabled && _cts is null)
            {
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // Both loops share one token. ApplyLicenseAsync also comes through
                // here, which is how activating the license starts them.
                _run = Task.WhenAll(Task.Run(() => Monitor.RunAsync(ct)),
                    Arcs is null ? Task.CompletedTask : Task.Run(() => Arcs.RunAsync(ct)));
            }
            else if (!enabled)
            {
                await StopLoopAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopLoopAsync()
    {
        if (_cts is null) return;
        await _cts.CancelAsync().ConfigureAwait(false);
        // The wait is capped at 10 s so a stuck download can't hold the gate or service shutdown
        // forever.
        try { await _run.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
        catch (TimeoutException) { /* a slow feed download; dispose anyway */ }
        _cts.Dispose();
        _cts = null;
    }

    // Weighted target countries for the simulated arcs.
    private static readonly (string CC, int W)[] SimulatedTargets =
    [
        ("US", 30), ("DE", 13), ("NL", 8), ("GB", 7), ("FR", 7), ("SG", 6),
        ("JP", 5), ("BR", 5), ("IN", 4), ("CA", 4), ("AU", 3), ("KR", 3),
        ("ES", 3), ("IT", 3), ("AR", 2), ("CL", 2), ("MX", 2), ("BO", 2),
    ];

    internal static (string? Cc, double? Lat, double? Lon) Locate(string? cc)
    {
        // An unknown or null country code gives all nulls, and callers use that to drop the point.
        if (cc is null || !Countries.All.TryGetValue(cc, out var pt)) return (null, null, null);
        return (pt.Name, pt.Lat, pt.Lon);
    }

    /// <summary>Real sources, simulated targets.</summary>
    public static List<WorldArcInfo> SimulatedArcs(IEnumerable<(string Ip, string Type, string TypeName, string? Country, DateTimeOffset Time)> attacks)
    {
        // The weights sum to 109, so each IP lands in one of 109 buckets that are walked in order;
        // bucket 35 skips US (30) and falls in DE (30 to 42).
        var total = SimulatedTargets.Sum(t => t.W);
        var arcs = new List<WorldArcInfo>();
        foreach (var a in attacks)
        {
            if (a.Country is null || !Countries.All.TryGetValue(a.Country, out var from)) continue;
            // Stable per IP: the destination doesn't flicker between refreshes.
            var bucket = (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(a.Ip)), 0) % (uint)total);
            // Only a fallback for the compiler: the walk always finds a country because bucket
            // stays below the sum of the weights.
            var target = SimulatedTargets[0].CC;
            foreach (var (cc, w) in SimulatedTargets)
            {
                if (bucket < w) { target = cc; break; }
                bucket -= w;
            }
            // An arc never starts and ends in one country; a source already in the chosen target
            // goes to the US, or to DE when the source is the US.
            if (target == a.Country) target = a.Country == "US" ? "DE" : "US";
            // A target missing from the country table drops the arc rather than drawing it to
            // nowhere.
            if (!Countries.All.TryGetValue(target, out var to)) continue;
            arcs.Add(new WorldArcInfo(a.Ip, a.Type, a.TypeName, a.Country, from.Name, from.Lat, from.Lon,
                target, to.Name, to.Lat, to.Lon, a.Time));
        }
        // Sorted by time so the output order doesn't depend on the order of the input.
        return arcs.OrderBy(x => x.Time).ToList();
    }

    public WorldThreatsResult Status()
    {
        var snap = Monitor.Snapshot();
        var (realArcs, realRanking, realTotal) = Arcs?.Snapshot() ?? ([], [], 0);
        var feed = Monitor.Feed;
        var on = Enabled;
        var result = new WorldThreatsResult(
            on, snap.Running,
            Enabled ? snap.Detail : Environment.GetEnvironmentVariable("FORTRESS_WORLD") == "off"
                ? "Apagado en esta versión de pruebas (FORTRESS_WORLD=off)."
                : "Apagado por un administrador: el equipo no consulta nada en internet.",
            snap.UpdatedAt, snap.NextUpdateAt, (int)Monitor.Interval.TotalSeconds,
            snap.Reports, snap.UniqueIps, snap.Countries.Count, snap.TimelineStart,
            snap.Timeline.ToList(),
            snap.Types.Select(t => new WorldTypeInfo(t.Type, t.Name, t.Hits)).ToList(),
            snap.Countries.Select(c => new WorldCountryInfo(c.Iso2, c.Name, c.Lat, c.Lon, c.Hits)).ToList(),
            snap.Recent.Select(a =>
            {
                var (nm, lat, lon) = Locate(a.Country);
                return new WorldAttackInfo(a.Ip.ToString(), a.Type,
                    feed.Types.GetValueOrDefault(a.Type, a.Type), a.Country, nm, lat, lon, a.Time);
            }).ToList(),
            [new WorldSourceInfo(feed.Name, feed.Url,
                 feed.Snapshot ? "Atacantes reportados (lista del día)" : "Ataques reportados en vivo", feed.Terms),
             new WorldSourceInfo("DB-IP", "https://db-ip.com",
                 "País de cada dirección" + (snap.GeoMonth is null ? "" : $" (base {snap.GeoMonth})"),
                 "IP Geolocation by DB-IP · CC BY 4.0"),
             new WorldSourceInfo("AbuseIPDB", "https://www.abuseipdb.com",
                 "Hacia dónde fue cada ataque (país del servidor atacado)",
                 "Plan gratis solo para pruebas y uso no comercial"),
             new WorldSourceInfo("Natural Earth", "https://www.naturalearthdata.com",
                 "Mapa y posición de los países", "Dominio público")],
            GeoEntries: snap.GeoEntries, ArcsConfigured: Arcs?.Configured ?? false,
            ArcsDetail: Enabled ? (Arcs?.Detail ?? "") : "",
            ArcsTotal: realTotal,
            Arcs: realArcs.Select(a =>
            {
                var fromPt = Locate(a.FromCountry);
                var toPt = Locate(a.ToCountry);
                // An arc whose either end can't be placed on the map is dropped rather than sent
                // without coordinates.
                return fromPt.Lat is not null && toPt.Lat is not null
                    ? new WorldArcInfo(a.Ip.ToString(), a.Type,
                        AbuseIpdbClient.Types.GetValueOrDefault(a.Type, a.Type), a.FromCountry,
                        fromPt.Cc, fromPt.Lat.Value, fromPt.Lon!.Value,
                        a.ToCountry, toPt.Cc, toPt.Lat.Value, toPt.Lon!.Value, a.Time)
                    : null;
            }).OfType<WorldArcInfo>().ToList(),
            ArcTypes: realRanking.Select(t => new WorldTypeInfo(t.Type,
                AbuseIpdbClient.Types.GetValueOrDefault(t.Type, t.Type), t.Count)).ToList());

        // Fallback: when the switch is on but no real targets are configured, the arcs
        // are drawn from real sources to SIMULATED targets, and announced as simulated.
        if (Arcs?.Configured != true && Enabled && snap.Recent.Count > 0)
        {
            var recent = snap.Recent.Select(a =>
                (a.Ip.ToString(), a.Type, feed.Types.GetValueOrDefault(a.Type, a.Type), a.Country, a.Time)).ToList();
            var simulated = SimulatedArcs(recent);
            result = result with
            {
                ArcsSimulated = true, ArcsTotal = simulated.Count, Arcs = simulated,
                ArcsDetail = "Líneas simuladas: el origen es real (ataques de la última hora); el destino es ilustrativo.",
                Sources =
                [
                    .. result.Sources!.Where(x => x.Name != "AbuseIPDB"),
                    new WorldSourceInfo("FORTRESS 360", "https://av.braronor.com", "Destino de las líneas (simulado)",
                        "Ilustrativo: no es el servidor atacado real"),
                ],
            };
        }

        // Cap the payload: drop the first quarter of the arcs until the response fits.
        while (result.Arcs is { Count: > 10 } over
               && JsonSerializer.SerializeToUtf8Bytes(result, IntelJsonContext.Default.WorldThreatsResult).Length > MaxResponseBytes)
            result = result with { Arcs = over.Skip(over.Count / 4).ToList() };

        return result;
    }

    public void Dispose()
    {
        _cts?.Dispose();
        _gate.Dispose();
    }
}
