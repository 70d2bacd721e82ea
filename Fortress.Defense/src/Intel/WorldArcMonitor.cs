/*
 * Keeps a time-ordered list of arcs (an IP, two country codes, a time and a type), trimmed to a
 * time window and a count limit, and mirrors it in a text cache inside the given folder. The
 * constructor loads the cache, RunAsync alternates StepAsync with waits that are short at first,
 * and Snapshot and SaveCache read the list under a shared lock.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Fortress.Defense.Intel;

/// <summary>Lo que se muestra.</summary>
public sealed class WorldArcOptions
{
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(100);
    public TimeSpan Window { get; init; } = TimeSpan.FromHours(24);
    public int MaxStored { get; init; } = 50000;
    public int QuickChecks { get; init; } = 20;
    public int QuickUntil { get; init; } = 40;
    public TimeSpan QuickInterval { get; init; } = TimeSpan.FromSeconds(6);
    public TimeSpan HotRefresh { get; init; } = TimeSpan.FromHours(6);
}

/// <summary>
/// Consulta a AbuseIPDB directamente por ti, con tu clave.
/// </summary>
public sealed partial class WorldArcMonitor
{
    private const string CacheFile = "lineas-24h.txt";
    private readonly string _folder;
    private readonly AbuseIpdbClient _client;
    private readonly Func<string?> _key;
    private readonly Func<IReadOnlyList<IPAddress>> _candidates;
    private readonly WorldArcOptions _options;
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private readonly List<WorldArc> _arcs = [];
    /// <summary>
    /// Keys have the form ip|target-country|unix-seconds, so a line repeated in the cache file is
    /// loaded only once.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    private readonly Dictionary<IPAddress, DateTimeOffset> _checked = [];
    private IReadOnlyList<IPAddress> _hot = [];
    private DateTimeOffset _hotAt = DateTimeOffset.MinValue;
    private string? _badKey;
    private DateTimeOffset _pausedUntil;
    public string Detail { get; private set; } = "Todavía no se consultó.";

    public WorldArcMonitor(string folder, AbuseIpdbClient client, Func<string?> key,
        Func<IReadOnlyList<IPAddress>> candidates, WorldArcOptions? options = null, TimeProvider? time = null)
    {
        _folder = Directory.CreateDirectory(folder).FullName;
        _client = client;
        _key = key;
        _candidates = candidates;
        _options = options ?? new();
        _time = time ?? TimeProvider.System;
        // The cache is read here, before any other caller can reach the lists, so LoadCache does
        // not take the lock.
        LoadCache();
    }

    public bool Configured => !string.IsNullOrWhiteSpace(_key());
    public int Checks { get; private set; }

    public async Task RunAsync(CancellationToken ct)
    {
        // Los primeros puntos, seguidos; el resto a su ritmo.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await StepAsync(ct).ConfigureAwait(false);
                // Snapshot(1) still counts every live arc in Total; with the defaults the loop
                // waits 6 seconds while fewer than 20 checks were made and fewer than 40 arcs are
                // live, and 100 seconds otherwise.
                var quick = Checks < _options.QuickChecks && Snapshot(1).Total < _options.QuickUntil;
                await Task.Delay(quick ? _options.QuickInterval : _options.Interval, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public async Task<bool> TestKeyAsync(string key, CancellationToken ct)
    {
        // Success also clears a previously recorded bad key; exceptions other than a key exception
        // reach the caller.
        try { await _client.CheckAsync(key, IPAddress.Parse("1.1.1.1"), ct).ConfigureAwait(false); _badKey = null; return true; }
        catch (AbuseIpdbKeyException) { return false; }
    }

    private void Prune(DateTimeOffset now)
    {
        _arcs.RemoveAll(a => now - a.Time > _options.Window);
        // Takes no lock itself. Sorting oldest first makes RemoveRange drop the oldest arcs and
        // lets Snapshot take the newest from the end; with 50,005 arcs and the default limit, the
        // first five go.
        _arcs.Sort((x, y) => x.Time.CompareTo(y.Time));
        if (_arcs.Count > _options.MaxStored)
            _arcs.RemoveRange(0, _arcs.Count - _options.MaxStored);
    }

    public (IReadOnlyList<WorldArc> Recent, IReadOnlyList<(string Type, int Count)> ByType, int Total) Snapshot(int recent = 300)
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            // The window is applied again because arcs age between prunes.
            var live = _arcs.Where(a => now - a.Time <= _options.Window).ToList();
            var byType = live.GroupBy(a => a.Type).Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ToList();
            // With 500 live arcs and the default of 300, the first 200 are skipped, leaving the
            // newest 300.
            return (live.Skip(Math.Max(0, live.Count - recent)).ToList(), byType, live.Count);
        }
    }

    /// <summary>Se escribe aparte y se renombra al final, para no romper la caché con un corte.</summary>
    private void SaveCache()
    {
        List<WorldArc> arcs;
        // The copy is taken under the lock so the string building and the file write happen
        // without holding it.
        lock (_lock) arcs = _arcs.ToList();
        var sb = new StringBuilder();
        foreach (var a in arcs)
            sb.Append(a.Time.ToUnixTimeSeconds()).Append(' ').Append(a.Ip).Append(' ')
              .Append(a.FromCountry ?? "-").Append(' ').Append(a.ToCountry).Append(' ').Append(a.Type).Append('\n');
        var path = Path.Combine(_folder, CacheFile);
        try
        {
            File.WriteAllText(path + ".nuevo", sb.ToString());
            File.Move(path + ".nuevo", path, overwrite: true);
        }
        catch (IOException) { }
    }

    private void LoadCache()
    {
        var path = Path.Combine(_folder, CacheFile);
        if (!File.Exists(path)) return;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                var f = line.Split(' ');
                if (f.Length != 5 || !long.TryParse(f[0], CultureInfo.InvariantCulture, out var unix)) continue;
                // Lines without exactly five fields or a numeric time, with an unparseable IP, a
                // target country that is not two characters, or a type missing from
                // AbuseIpdbClient.Types are skipped rather than failing the load.
                if (!IPAddress.TryParse(f[1], out var ip) || f[3].Length != 2 || !AbuseIpdbClient.Types.ContainsKey(f[4])) continue;
                var arc = new WorldArc(ip, f[2] == "-" ? null : f[2], f[3], DateTimeOffset.FromUnixTimeSeconds(unix), f[4]);
                if (!_seen.Add($"{ip}|{arc.ToCountry}|{unix}")) continue;
                _arcs.Add(arc);
                _checked[ip] = arc.Time;
            }
            Prune(_time.GetUtcNow());
        }
        catch (IOException) { }
    }
}
