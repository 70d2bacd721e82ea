using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace Fortress.Defense.Intel;

/// <summary>
/// Lo que la pantalla "Ataques en el mundo" necesita en un instante, ya armado: los contadores, la
/// cronología por hora de las últimas 24 h, y el top de tipos de ataque y de países de origen.
/// Es una foto calculada UNA vez para todos los conectados, no una por espectador.
/// </summary>
public sealed record WorldSnapshot(
	bool Running,
	string Detail,
	DateTimeOffset? UpdatedAt,
	DateTimeOffset? NextUpdateAt,
	long Reports,
	int UniqueIps,
	DateTimeOffset TimelineStart,
	IReadOnlyList<int> Timeline,
	IReadOnlyList<(string Type, string Name, int Hits)> Types,
	IReadOnlyList<(string Iso2, string Name, double Lat, double Lon, int Hits)> Countries,
	IReadOnlyList<WorldAttack> Recent,
	int GeoEntries,
	string? GeoMonth);

/// <summary>
/// Los ataques malintencionados que la fuente ya vio, listos para pintar en un mapa: cada IP con su
/// país, su tipo y su fecha. La consulta a la fuente se repite cada <see cref="WorldMonitorOptions.Interval"/>.
///
/// El país sale a partir de la IP con el censo gratuito de db-ip (<see cref="GeoIpCountry"/>), que
/// se actualiza solo cada mes y, si falla la bajada, queda el que ya está.
///
/// Los ataques se guardan en un archivo de la carpeta de datos: sin esto cada arranque volvía a
/// consultar la fuente desde cero.
/// </summary>
public sealed class WorldThreatMonitor
{
	/// <summary>Nombre del archivo de la base de países dentro de la carpeta de datos.</summary>
	public const string GeoFile = "dbip-country-lite.csv.gz";

	/// <summary>Archivo donde se guardan los ataques entre arranques.</summary>
	const string CacheFile = "ataques-24h.txt";

	/// <summary>Archivo donde queda anotado de qué mes es la base de países.</summary>
	const string MonthFile = "dbip-mes.txt";

	readonly string _folder;
	readonly IWorldFeed _feed;
	readonly Func<string, CancellationToken, Task<Stream>> _download;
	readonly WorldMonitorOptions _options;
	readonly TimeProvider _time;
	readonly object _lock = new();
	readonly List<WorldAttack> _attacks = new();
	GeoIpCountry? _geo;
	DateTimeOffset? _lastFetch;

	/// <summary>El cálculo de <see cref="Snapshot"/> depende solo de la base y de la hora, así que se
	/// hace una vez y se guarda: se recalcula cuando cambia la base (<c>_version</c>) o la hora. El
	/// estado de ejecución (corre, próxima consulta) va aparte, que es lo que no se puede cachear.</summary>
	int _version;
	(int Version, long Hour, WorldSnapshot Snap)? _cached;

	public IWorldFeed Feed => _feed;
	public TimeSpan Interval => _options.Interval;
	public bool Running { get; private set; }
	public DateTimeOffset? NextUpdateAt { get; private set; }

	/// <summary>En qué mes quedó la base de países (null si todavía no hay base).</summary>
	public string? GeoMonth { get; private set; }

	/// <summary>Lo último que pasó con la carga o la consulta (para mostrar al lado del badge).</summary>
	public string Detail { get; private set; } = "Todavía no se consultó.";

	public WorldThreatMonitor(
		string folder, IWorldFeed feed,
		Func<string, CancellationToken, Task<Stream>> download,
		WorldMonitorOptions? options = null, TimeProvider? time = null)
	{
		// CreateDirectory returns the folder's full path, so later Path.Combine calls never depend
		// on the current directory.
		_folder = Directory.CreateDirectory(folder).FullName;
		_feed = feed;
		_download = download;
		_options = options ?? new WorldMonitorOptions();
		_time = time ?? TimeProvider.System;
	}

	/// <summary>Corre hasta <paramref name="ct"/>: consulta la fuente cada <see cref="Interval"/>.</summary>
	public async Task RunAsync(CancellationToken ct)
	{
		LoadCache();
		Running = true;
		try
		{
			while (!ct.IsCancellationRequested)
			{
				await UpdateOnceAsync(ct).ConfigureAwait(false);
				NextUpdateAt = _time.GetUtcNow() + _options.Interval;
				// Waiting through _time lets a test TimeProvider advance the loop without real
				// delays.
				await Task.Delay(_options.Interval, _time, ct).ConfigureAwait(false);
			}
		}
		catch (Exception) when (ct.IsCancellationRequested)
		{
		}
		finally
		{
			Running = false;
			NextUpdateAt = null;
		}
	}

	/// <summary>Una consulta: solo lo posterior al último acceso (con un margen de 30 s para no perder el
	/// hueco). Archiva cada IP con su país y su tipo, y quita lo que quedó viejo.</summary>
	public async Task UpdateOnceAsync(CancellationToken ct)
	{
		string? geoProblem = await EnsureGeoAsync(ct).ConfigureAwait(false);

		DateTimeOffset now = _time.GetUtcNow();
		// The span asked from the feed is the time since the last fetch plus 30 s, so nothing
		// between two polls is missed. For example, a last fetch at 10:00:00 and now 10:15:00 ask
		// for 15 min 30 s. With no previous fetch, FirstFetch is used. The result is capped at
		// Window.
		TimeSpan sinceLast = _lastFetch is { } t ? now - t + TimeSpan.FromSeconds(30) : _options.FirstFetch;
		if (sinceLast > _options.Window)
		{
			sinceLast = _options.Window;
		}

		try
		{
			IReadOnlyList<(IPAddress? Ip, string Type)> fetched = await _feed.FetchAsync(sinceLast, ct).ConfigureAwait(false);
			// The geo base is read once, so every attack of this fetch is looked up in the same
			// base.
			GeoIpCountry? geo = _geo;
			var added = 0;
			lock (_lock)
			{
				// Una fuente de instantánea trae siempre la lista entera: sin esto el archivo crecía
				// entero en cada consulta. La incremental no se toca: ahí un ataque repetido es info.
				HashSet<string>? dup = _feed.Snapshot ? _attacks.Select(a => a.Type + "|" + a.Ip).ToHashSet(StringComparer.Ordinal) : null;
				foreach (var (ip, type) in fetched)
				{
					// For snapshot feeds an entry is kept only if its type|ip pair was not stored
					// yet. This also drops repeats inside a single fetch.
					if (dup != null && !dup.Add(type + "|" + ip)) continue;
					_attacks.Add(new WorldAttack(ip, type, now, geo?.Lookup(ip)));
					added++;
				}
				// Pruning and the version bump happen under the same lock as the adds, so Snapshot
				// never sees the new entries without the matching version change.
				Prune(now);
				_version++;
			}
			_lastFetch = now;
			Detail = $"{added} {(_feed.Snapshot ? "direcciones nuevas" : "ataques nuevos")} en la última consulta."
				+ (geoProblem == null ? "" : " " + geoProblem);
			SaveCache();
		}
		catch (HttpRequestException ex)
		{
			// Sin red no se cae: se queda con lo que había andando y lo dice.
			Detail = $"Sin conexión con {_feed.Name}: {ex.Message} Se muestra lo que ya había.";
		}
	}

	/// <summary>Quita lo que ya no está dentro de la ventana, y le pone un tope: si sobran, se van
	/// los más viejos.</summary>
	void Prune(DateTimeOffset now)
	{
		DateTimeOffset from = now - _options.Window;
		_attacks.RemoveAll(a => a.Time < from);
		if (_attacks.Count > _options.MaxStored)
		{
			// This relies on _attacks staying in insertion order, oldest first. For example, with
			// MaxStored 1000 and 1200 stored, the first 200 are dropped.
			_attacks.RemoveRange(0, _attacks.Count - _options.MaxStored);
		}
	}

	/// <summary>Si la base de país no existe o es más vieja que el mes, baja la del mes de hoy.
	/// Si la fuente de hoy no está todavía, prueba la del mes anterior. Devuelve null si quedó
	/// una base para usar, o el aviso si no la hay — en ese caso los ataques se ven igual, sin país.</summary>
	async Task<string?> EnsureGeoAsync(CancellationToken ct)
	{
		var path = Path.Combine(_folder, GeoFile);
		// Freshness comes from the file's last write time, not from the month written in
		// MonthFile.
		bool fresh = File.Exists(path) && _time.GetUtcNow() - File.GetLastWriteTimeUtc(path) < _options.GeoMaxAge;
		if (!fresh)
		{
			DateTimeOffset now = _time.GetUtcNow();
			foreach (DateTimeOffset month in new[] { now, now.AddMonths(-1) })
			{
				string name = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
				try
				{
					// The download goes to a side file and replaces the base only after it loads
					// with enough entries. A cut or bad download never overwrites a usable base.
					var tmp = path + ".nuevo";
					await using (Stream down = await _download($"https://download.db-ip.com/free/dbip-country-lite-{name}.csv.gz", ct).ConfigureAwait(false))
					{
						await using var f = File.Create(tmp);
						await down.CopyToAsync(f, ct).ConfigureAwait(false);
					}
					var loaded = GeoIpCountry.Load(tmp);
					// A base with fewer rows than MinGeoEntries is thrown away, and the next month
					// in the list is tried.
					if (loaded.Count < _options.MinGeoEntries)
					{
						File.Delete(tmp);
						continue;
					}
					File.Move(tmp, path, overwrite: true);
					_geo = loaded;
					GeoMonth = name;
					File.WriteAllText(Path.Combine(_folder, MonthFile), name);
					return null;
				}
				catch (Exception ex) when (ex is (HttpRequestException or IOException or InvalidDataException or TaskCanceledException) && !ct.IsCancellationRequested)
				{
					continue;
				}
			}
		}
		// Reading the file from disk only happens when nothing is in memory yet, such as the first
		// call after start or after every download failed.
		if (_geo == null && File.Exists(path))
		{
			try
			{
				_geo = GeoIpCountry.Load(path);
				var mf = Path.Combine(_folder, MonthFile);
				GeoMonth = File.Exists(mf) ? File.ReadAllText(mf).Trim() : null;
			}
			catch (Exception ex) when (ex is IOException or InvalidDataException)
			{
				return "La base de países está dañada: los ataques se muestran sin país.";
			}
		}
		return _geo == null ? "Sin base de países (no se pudo bajar): los ataques se muestran sin país." : null;
	}

	/// <summary>Las IPs de los ataques registrados, las más recientes primero, sin repetir,
	/// hasta <paramref name="max"/>.</summary>
	public IReadOnlyList<IPAddress> RecentIps(int max = 500)
	{
		lock (_lock)
		{
			var seen = new HashSet<IPAddress?>();
			var ips = new List<IPAddress?>();
			// Se repasan del más nuevo al más viejo y cada IP sale una sola vez, en su vez más reciente.
			for (int i = _attacks.Count - 1; i >= 0 && ips.Count < max; i--)
			{
				if (seen.Add(_attacks[i].Ip))
				{
					ips.Add(_attacks[i].Ip);
				}
			}
			return ips;
		}
	}

	/// <summary>Los ataques ya acomodados para pintar. El lock se toma una sola vez y el resultado se
	/// comparte entre los espectadores hasta que cambia la base (<see cref="_version"/>) o la hora.
	/// Los contadores cubren toda la ventana (<c>_options.Window</c>); la cronología, las últimas 24 h.</summary>
	public WorldSnapshot Snapshot(int recent = 150, int countries = 150)
	{
		DateTimeOffset now = _time.GetUtcNow();
		// Whole hours since the epoch. For example, 7300 s gives hour 2, so the cached picture
		// stays valid until 10800 s.
		long hour = now.ToUnixTimeSeconds() / 3600; // la cronología es por hora: la foto dura hasta el próximo cambio de hora
		lock (_lock)
		{
			if (_cached is { } c && c.Version == _version && c.Hour == hour)
			{
				// Only the base-derived parts are cached. Running, Detail and NextUpdateAt are
				// replaced on every call.
				return c.Snap with { Running = Running, Detail = Detail, NextUpdateAt = NextUpdateAt };
			}

			// La cronología se alinea a horas enteras: 24 casillas que terminan con la hora en curso.
			DateTimeOffset since = DateTimeOffset.FromUnixTimeSeconds((hour - 23) * 3600);
			var timeline = new int[24];
			// A null IP is one set entry, so every attack without an IP adds at most 1 to
			// UniqueIps.
			var ipsCounted = new HashSet<IPAddress?>();
			var types = new Dictionary<string, int>(StringComparer.Ordinal);
			var countryHits = new Dictionary<string, int>(StringComparer.Ordinal);

			long reports = 0;
			foreach (WorldAttack a in _attacks)
			{
				// Lo que quedó fuera de la ventana desde la última poda no cuenta.
				if (a.Time < now - _options.Window) continue;
				reports++;
				ipsCounted.Add(a.Ip);
				var h = (int)Math.Floor((a.Time - since).TotalHours);
				if (h is >= 0 and < 24)
				{
					timeline[h]++;
				}
				types[a.Type] = types.GetValueOrDefault(a.Type) + 1;
				if (a.Country != null)
				{
					countryHits[a.Country] = countryHits.GetValueOrDefault(a.Country) + 1;
				}
			}

			var snap = new WorldSnapshot(
				Running,
				Detail,
				_lastFetch,
				NextUpdateAt,
				Reports: reports,
				UniqueIps: ipsCounted.Count,
				TimelineStart: since,
				Timeline: timeline,
				Types: types.OrderByDescending(x => x.Value).Select(x => (x.Key, _feed.Types.GetValueOrDefault(x.Key, x.Key), x.Value)).ToList(),
				Countries: countryHits.Where(x => Countries.All.ContainsKey(x.Key)).OrderByDescending(x => x.Value).Take(countries)
					.Select(x => (x.Key, Countries.All[x.Key].Name, Countries.All[x.Key].Lat, Countries.All[x.Key].Lon, x.Value)).ToList(),
				Recent: Enumerable.Range(0, Math.Min(recent, _attacks.Count)).Select(i => _attacks[_attacks.Count - 1 - i]).ToList(),
				GeoEntries: _geo?.Count ?? 0,
				GeoMonth);
			_cached = (_version, hour, snap);
			return snap;
		}
	}

	void SaveCache()
	{
		List<WorldAttack> all;
		lock (_lock)
		{
			all = _attacks.ToList();
		}
		var path = Path.Combine(_folder, CacheFile);
		var sb = new StringBuilder(all.Count * 32);
		foreach (WorldAttack a in all)
		{
			sb.Append(a.Time.ToUnixTimeSeconds()).Append(' ').Append(a.Ip)
				.Append(' ').Append(a.Type).Append(' ').Append(a.Country ?? "-").Append('\n');
		}
		try
		{
			// Writing to a side file and then moving it over the cache means a crash mid-write
			// leaves the previous cache whole.
			File.WriteAllText(path + ".nuevo", sb.ToString());
			File.Move(path + ".nuevo", path, overwrite: true);
		}
		catch (IOException)
		{
			// El archivo solo evita repetir la consulta: si no se puede escribir, se sigue igual.
		}
	}

	void LoadCache()
	{
		var path = Path.Combine(_folder, CacheFile);
		if (!File.Exists(path))
		{
			return;
		}
		DateTimeOffset now = _time.GetUtcNow();
		try
		{
			lock (_lock)
			{
				foreach (var line in File.ReadLines(path))
				{
					var p = line.Split(' ');
					// Each line is seconds, IP, type and country, separated by single spaces. "-"
					// stands for no country.
					if (p.Length != 4) continue;
					// Solo los tipos que la fuente conoce: lo demás es un archivo de otra versión o
					// algo ajeno a la app — se deja fuera, como las IPs que no se entienden.
					if (!long.TryParse(p[0], CultureInfo.InvariantCulture, out long secs)
						|| !IPAddress.TryParse(p[1], out var ip) || !_feed.Types.ContainsKey(p[2])) continue;
					_attacks.Add(new WorldAttack(ip, p[2], DateTimeOffset.FromUnixTimeSeconds(secs), p[3] == "-" ? null : p[3]));
				}
				Prune(now);
				_version++;
				// La próxima consulta arranca desde el último ataque guardado.
				_lastFetch = _attacks.Count > 0 ? _attacks[^1].Time : null;
			}
		}
		catch (IOException)
		{
		}
	}
}
