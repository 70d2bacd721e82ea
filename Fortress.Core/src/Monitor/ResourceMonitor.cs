using System.Diagnostics;
using Fortress.Contracts;
using Fortress.Realtime.Monitor;
using Fortress.Realtime.Response;

namespace Fortress.Core.Monitor;

/// <summary>
/// Lo que hace el monitor "Más":
/// <para>
/// Poner nombre a los procesos: con el catálogo de programas o, si no está, con los datos
/// del propio ejecutable (fabricante, descripción, firma).
/// </para>
/// <para>
/// Traducir los errores. Windows no siempre deja cerrar un proceso y el usuario tiene que
/// saber por qué.
/// </para>
/// <para>
/// Reconocer un proceso trabado de verdad (<see cref="LooksStuck"/>). Solo en la lista de
/// huéspedes de scripts y con CPU sostenida durante diez minutos: Explorer también
/// usa el procesador y no está trabado.
/// </para>
/// </summary>
public sealed class ResourceMonitor
{
    private readonly ProcessTerminator _terminator;

    /// <summary>
    /// De dónde salen los procesos. Acepta otro origen solo para las pruebas.
    /// </summary>
    private readonly Func<IReadOnlyList<RawProcess>> _take;

    /// <summary>
    /// Instante de la muestra anterior, contra la que se miden CPU y disco.
    /// </summary>
    private long _previousAt;

    /// <summary>
    /// Ruta de la instalación, precalculada y terminada en separador: solo prefijos reales
    /// cuentan, ni "FORTRESS.3600\..." ni otra carpeta hermana con el mismo prefijo se
    /// colaría por <c>StartsWith</c>.
    /// </summary>
    private readonly string? _installDirectory;

    private readonly Lock _lock = new();

    // Lo realmente lento. Guardados por la estampa del proceso (el PID se recicla); los que
    // ya no están se sueltan en cada muestra, si no el cache crece con los días.
    private readonly Dictionary<(int Pid, long CreateTime), ProcInfo> _info = [];
    private readonly Dictionary<string, FileFacts> _files = new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<int, RawProcess> _previous = [];
    private Sample? _last;

    public ResourceMonitor(ProcessTerminator terminator, string? installDirectory, Func<IReadOnlyList<RawProcess>>? take = null)
    {
        _terminator = terminator;
        // For example, "C:\Fortress360\" becomes the prefix, so "C:\Fortress3600\x.exe" is not
        // treated as part of the installation.
        _installDirectory = installDirectory is { } dir
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar
            : null;
        _take = take ?? ProcessSnapshot.Take;
    }

    public static int Cores => Environment.ProcessorCount;

    /// <summary>
    /// Una muestra de todos los procesos. Se reutiliza la última si tiene menos de 800 ms;
    /// sin muestra anterior reciente se toma una y se espera para poder medir la diferencia.
    /// </summary>
    private Sample Measure()
    {
        using var scope = _lock.EnterScope();

        var now = Stopwatch.GetTimestamp();
        // Samples closer together than 800 ms are shared, so several callers don't each pay the
        // snapshot cost or get deltas over tiny intervals.
        if (_last is { } last && Stopwatch.GetElapsedTime(last.At, now) < TimeSpan.FromMilliseconds(800))
            return last;

        // With no baseline, or one older than 60 s, a fresh baseline is taken and the call sleeps
        // 700 ms so the deltas cover a real interval. Without this, an old baseline would spread
        // the CPU use over minutes and show near-zero percentages.
        if (_previous.Count == 0 || Stopwatch.GetElapsedTime(_previousAt, now) > TimeSpan.FromSeconds(60))
        {
            _previous = _take().ToDictionary(p => p.Pid);
            _previousAt = Stopwatch.GetTimestamp();
            Thread.Sleep(700);
        }

        var fresh = _take();
        var sampledAt = Stopwatch.GetTimestamp();
        // Clamped to at least 0.05 s so a near-zero interval can't divide CPU and I/O deltas into
        // huge values or by zero.
        var seconds = Math.Max(0.05, Stopwatch.GetElapsedTime(_previousAt, sampledAt).TotalSeconds);
        // CPU time is in 100 ns ticks summed over all cores, so one fully busy core out of 8 over
        // 1 s gives 1e7 / (1 × 8e7) × 100 = 12.5%.
        var ticksPerSecond = TimeSpan.TicksPerSecond * (double)Environment.ProcessorCount;

        var items = new List<Item>(fresh.Count);
        var alive = new HashSet<(int, long)>();
        foreach (var p in fresh)
        {
            alive.Add((p.Pid, p.CreateTime));

            // La estampa: el PID se recicla. Si cambia el arranque es otro proceso y su CPU
            // y disco de antes se restarían de los de ahora.
            var same = _previous.TryGetValue(p.Pid, out var before) && before.CreateTime == p.CreateTime;
            // A process that is new or has a reused PID shows 0% on its first sample, because
            // there is no earlier CpuTime to subtract from.
            var cpu = same ? Math.Clamp((p.CpuTime - before!.CpuTime) / (seconds * ticksPerSecond) * 100, 0, 100) : 0;
            var rate = same ? (long)Math.Max(0, (p.IoBytes - before!.IoBytes) / seconds) : 0;
            items.Add(new Item(P: p, Cpu: cpu, Io: rate, Info: InfoOf(p)));
        }

        // Los que ya no están: el caché los dejaría crecer con los días.
        foreach (var gone in _info.Keys.Where(k => !alive.Contains(k)).ToList())
            _info.Remove(gone);

        var (used, available) = ProcessSnapshot.Memory();

        // The total is capped at 100 because rounding and per-process clamping can push the sum of
        // per-process values past 100.
        var measured = new MonitorTotals(CpuPercent: Math.Round(Math.Min(100, items.Sum(i => i.Cpu)), 1), MemoryUsed: used, MemoryTotal: used + available, IoBytesPerSecond: items.Sum(i => i.Io), Processes: items.Count, Cores: Cores, SampleSeconds: Math.Round(seconds, 2));

        // This sample becomes the baseline for the next one. It is keyed by PID only; the
        // CreateTime check in the loop catches reused PIDs.
        _previous = fresh.ToDictionary(p => p.Pid);
        _previousAt = sampledAt;

        _last = new Sample(Items: items, Totals: measured, At: sampledAt);
        return _last;
    }

    private ProcInfo InfoOf(RawProcess p)
    {
        if (_info.TryGetValue((p.Pid, p.CreateTime), out var known))
            return known;

        string? sid, account;
        // PID 4 is the System process: its owner and image path aren't queried and it is reported
        // as LocalSystem with no path.
        if (p.Pid == 4)
        {
            (sid, account) = ("S-1-5-18", "NT AUTHORITY\\SYSTEM");
        }
        else
        {
            (sid, account) = ProcessSnapshot.Owner(p.Pid);
        }

        // The result is cached by (PID, CreateTime), so owner and path are looked up once per
        // process lifetime, not on every sample.
        var info = new ProcInfo(Path: p.Pid == 4 ? null : ProcessSnapshot.ImagePath(p.Pid), OwnerSid: sid, Account: account);
        _info[(p.Pid, p.CreateTime)] = info;
        return info;
    }

    private FileFacts FactsOf(string path)
    {
        // The lock is taken only around the dictionary. Reading version data and checking
        // signatures happen outside it, so a slow file doesn't stall Measure, which holds the same
        // lock.
        using (_lock.EnterScope())
        {
            if (_files.TryGetValue(path, out var known))
                return known;
        }

        // Fuera del lock: abrir el archivo puede tardar.
        string? company = null, description = null;
        try
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            company = string.IsNullOrWhiteSpace(version.CompanyName) ? null : version.CompanyName.Trim();
            description = string.IsNullOrWhiteSpace(version.FileDescription) ? null : version.FileDescription.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { }

        var facts = new FileFacts(company, description, Signed: null);
        using (_lock.EnterScope())
        {
            // Acotada: tras semanas abriendo programas distintos no crece sin límite.
            if (_files.Count > 2000) _files.Clear();
            _files[path] = facts;
        }

        // La firma se comprueba en segundo plano, como mucho dos a la vez.
        _ = Task.Run(async () =>
        {
            await SignatureGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var signed = ProcessSnapshot.HasValidSignature(path);
                // This write replaces the entry even if the size cap cleared the cache in the
                // meantime, so a finished check can put a path back.
                using (_lock.EnterScope()) _files[path] = facts with {Signed = signed};
            }
            finally
            {
                SignatureGate.Release();
            }
        });

        return facts;
    }

    /// <summary>
    /// "svchost.exe, svchost.exe, svchost.exe…" sale de la identidad, no del nombre: es la
    /// forma de recordar qué estabas mirando entre una muestra y la siguiente.
    /// </summary>
    public static string KeyOf(string? path, string name) => path is { Length: > 0 }
        ? path.ToUpperInvariant()
        : "NAME:" + name.ToUpperInvariant();

    /// <summary>
    /// Solo huéspedes de scripts de <see cref="ProgramCatalog.ScriptHosts"/>.
    /// </summary>
    public static bool LooksStuck(string exe, TimeSpan age, double cpuSecondsTotal, double cpuPercentNow, int cores) => ProgramCatalog.ScriptHosts.Contains(exe)
        && age >= StuckAfter                         // no acaba de arrancar
        && cpuSecondsTotal / age.TotalSeconds >= 0.4 // ha usado mucho procesador en toda su vida
        && cpuPercentNow * cores / 100 >= 0.25;      // y lo está quemando ahora

    /// <summary>
    /// Carpetas donde se deja todo el mundo y donde casi nada legítimo arranca desde un exe.
    /// </summary>
    public static bool InRiskyFolder(string? path)
    {
        return path is not null && RiskyFolders.Any(
            f => path.Contains(f, StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// Texto del propietario: las cuentas de Windows se agrupan por su papel; el resto, la
    /// cuenta sin dominio.
    /// </summary>
    public static string OwnerText(string? sid, string? account) => sid switch
    {
        null => "Windows (protegido)",
        "S-1-5-18" => "Windows (sistema)",
        "S-1-5-19" or "S-1-5-20" => "Windows (servicio)",
        _ when sid.StartsWith("S-1-5-90-", StringComparison.Ordinal)
            || sid.StartsWith("S-1-5-96-", StringComparison.Ordinal) => "Windows (pantalla)",
        _ => account is null ? sid : account[(account.LastIndexOf('\\') + 1)..]
    };

    /// <summary>
    /// Por qué no se puede cerrar, en lenguaje del usuario, o null si se puede.
    /// </summary>
    private string? CloseBlocked(Item i, MonitorRequester who)
    {
        var name = i.P.Name;

        // PID 0, PID 4, this process itself and catalog entries marked never-close are refused
        // before any ownership check, even for administrators.
        if (i.P.Pid is 0 or 4
            || i.P.Pid == Environment.ProcessId
            || ProgramCatalog.NeverClose.Contains(name))
            return ProgramCatalog.Lookup(name)?.IfClosed ?? "Windows lo necesita: no se puede cerrar.";

        if (_installDirectory is { } dir && i.Info.Path?.StartsWith(dir, StringComparison.OrdinalIgnoreCase) == true) return "Es parte de FORTRESS 360: no se cierra desde aquí.";

        // A missing owner or path means Windows refused to reveal them, and that process is
        // treated as protected whoever is asking.
        if (i.Info.OwnerSid is null || i.Info.Path is null) return "Windows lo protege: no se puede cerrar desde aquí.";

        var mine = who.Sid is not null && string.Equals(i.Info.OwnerSid, who.Sid, StringComparison.OrdinalIgnoreCase);
        // An administrator may close processes owned by any account. Anyone else may close only
        // processes whose owner SID matches their own.
        return mine || who.IsAdministrator ? null : "Es de Windows o de otra cuenta: solo un administrador puede cerrarlo.";
    }

    private static bool Stuck(Item i, DateTimeOffset now) => LooksStuck(
        i.P.Name,
        now - ProcessSnapshot.ToDate(i.P.CreateTime),
        i.P.CpuTime / 1e7,
        i.Cpu,
        Cores
    );

    public MonitorListResult List(string sort, int limit, MonitorRequester who)
    {
        var sample = Measure();
        var now = DateTimeOffset.UtcNow;
        limit = Math.Clamp(limit, 5, 60);

        var programs = sample.Items
            .GroupBy(i => KeyOf(i.Info.Path, i.P.Name))
            .Select(g => Describe(g.Key, g.ToList(), who, now))
            .ToList();

        Func<MonitorProgram, double> order = sort switch
        {
            "memory" => p => p.MemoryBytes,
            "io" => p => p.IoBytesPerSecond,
            _ => p => p.CpuPercent * 1e12 + p.MemoryBytes
        };

        var top = programs
            .OrderByDescending(order)
            .Take(limit)
            .ToList();

        // Lo que se tenga que mirar no se queda escondido bajo los de más uso.
        top.AddRange(programs
            .Where(g => g.Flag is not null && !top.Contains(g))
            .OrderByDescending(order));

        return new MonitorListResult(
            Totals: sample.Totals,
            Programs: top,
            IsAdministrator: who.IsAdministrator
        );
    }

    private MonitorProgram Describe(
        string key, List<Item> items, MonitorRequester who, DateTimeOffset now)
    {
        var sample = items[0].P;
        var name = sample.Name;
        var path = items.Select(i => i.Info.Path).FirstOrDefault(p => p is not null);

        var known = ProgramCatalog.Lookup(name);
        // The separator is appended so a sibling folder like "C:\WindowsApps" doesn't count as
        // being under the Windows directory.
        var windows = path is not null && path.StartsWith(WindowsDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        // Firma y descripción del .exe solo para el que no está en el catálogo: para los
        // conocidos sería abrir archivos en cada pasada por nada.
        var facts = known is null && path is not null ? FactsOf(path) : null;

        var reasons = items.Select(i => CloseBlocked(i, who)).ToList();
        var mine = items.Any(i => who.Sid is not null
            && string.Equals(i.Info.OwnerSid, who.Sid, StringComparison.OrdinalIgnoreCase));
        var owners = items.Select(i => OwnerText(i.Info.OwnerSid, i.Info.Account)).Distinct(StringComparer.Ordinal).ToList();

        var stuck = items.Where(i => Stuck(i, now)).ToList();
        string? flag = null, flagReason = null;
        if (stuck.Count > 0)
        {
            // The time shown is taken from the first stuck instance only, not the oldest.
            var minutes = (int)(now - ProcessSnapshot.ToDate(stuck[0].P.CreateTime)).TotalMinutes;
            flag = "stuck";
            flagReason = "Lleva " + TimeText(minutes) + " usando el procesador sin parar. Si no estás corriendo nada a propósito, probablemente quedó trabado y es seguro cerrarlo.";
        }
        else switch (known is null, windows, facts)
        {
            case (true, false, {Signed: false}) when InRiskyFolder(path):
                flag = "review";
                flagReason = "No tiene firma digital y está en una carpeta temporal o de descargas. Si no lo reconoces, analízalo antes de usarlo.";
                break;
        }

        var title = known?.Name ?? facts?.Description ?? Path.GetFileNameWithoutExtension(name);
        var what = known?.What ?? DescribeUnknown(facts, path, windows);
        var ifClosed = known?.IfClosed ?? (windows
            ? "Es una pieza de Windows: puede que algo deje de funcionar hasta reiniciar."
            : "Se cierra ese programa: si tenía algo sin guardar, se pierde.");
        var advice = known?.Advice ?? (windows ? ProgramCatalog.Careful : ProgramCatalog.Unknown);
        // "protected" applies only when no instance can be closed and at least one is blocked for
        // a reason other than ownership. A purely ownership-based block keeps the normal advice,
        // since an administrator could close it.
        if (reasons.All(b => b is not null)
            && reasons.Any(b => b is not null && !b.StartsWith("Es de Windows o de otra", StringComparison.Ordinal)))
            advice = ProgramCatalog.Protected;
        var category = known?.Category ?? (windows ? "windows" : "otro");

        return new MonitorProgram(
            Key: key,
            Exe: name,
            Name: title,
            What: what,
            IfClosed: ifClosed,
            Category: category,
            Advice: advice,
            Known: known is not null,
            Count: items.Count,
            CpuPercent: Math.Round(items.Sum(i => i.Cpu), 1),
            MemoryBytes: items.Sum(i => i.P.PrivateMemory),
            IoBytesPerSecond: items.Sum(i => i.Io),
            Owner: owners.Count == 1 ? owners[0] : "Varias cuentas",
            Mine: mine,
            CanClose: reasons.Any(b => b is null),
            CloseBlocked: reasons.All(b => b is not null) ? reasons[0] : null,
            Flag: flag,
            FlagText: flagReason,
            Path: path,
            Company: facts?.Company,
            Description: facts?.Description,
            HasSignature: facts?.Signed
        );
    }

    /// <summary>
    /// Explica un proceso que el catálogo no conoce: el usuario que abre su monitor quiere
    /// saber qué tiene corriendo.
    /// </summary>
    private static string DescribeUnknown(FileFacts? facts, string? path, bool underWindows)
    {
        if (underWindows)
            return "Pieza de Windows que FORTRESS no tiene descrita.";

        if (path?.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) == true)
            return facts?.Company is not { } store
                ? "Aplicación instalada desde la Tienda de Microsoft."
                : "Aplicación de la Tienda de Microsoft, de «" + store + "».";

        if (path is null)
            return "Windows no deja ver de dónde es este programa (corre protegido o con otra cuenta).";

        var maker = facts?.Company is not { } company
            ? "Programa sin datos del fabricante"
            : "Programa de «" + company + "»";
        var signed = facts?.Signed switch
        {
            true => ", con firma digital válida", false => ", sin firma digital",
            _ => ""
        };
        var where = path is null ? "" : ". Está en " + Path.GetDirectoryName(path);
        return maker + signed + where + ".";
    }

    private static string TimeText(int minutes) => minutes switch
    {
        < 60 => $"{minutes} min",
        < 120 => $"1 hora y {minutes - 60} min",
        _ => $"{minutes / 60} horas"
    };

    public MonitorDetailsResult Details(string key, MonitorRequester who)
    {
        var sample = Measure();
        // A key that isn't found forces one new measurement. If it is still missing, the result
        // has an empty instance list.
        if (!sample.Items.Any(i => KeyOf(i.Info.Path, i.P.Name) == key))
        {
            // Puede haber arrancado después de la última muestra: se mide de nuevo.
            using (_lock.EnterScope()) _last = null;
            sample = Measure();
        }

        var now = DateTimeOffset.UtcNow;
        // ToDictionary throws on a duplicate key. It relies on each PID appearing at most once in
        // a snapshot.
        var byPid = sample.Items.ToDictionary(i => i.P.Pid);
        var instances = sample.Items
            .Where(i => KeyOf(i.Info.Path, i.P.Name) == key)
            .OrderByDescending(i => i.Cpu).ThenByDescending(i => i.P.PrivateMemory)
            .Take(40)
            .Select(i =>
            {
                var alive = now - ProcessSnapshot.ToDate(i.P.CreateTime);

                // La línea de orden solo al dueño o a un administrador.
                var launch = who.Sid is not null && string.Equals(i.Info.OwnerSid, who.Sid, StringComparison.OrdinalIgnoreCase) || who.IsAdministrator
                    ? ProcessSnapshot.CommandLine(i.P.Pid) : null;

                return new MonitorInstance(
                    Pid: i.P.Pid,
                    ParentPid: i.P.ParentPid,
                    ParentName: byPid.TryGetValue(i.P.ParentPid, out var parent)
                        && parent.P.CreateTime <= i.P.CreateTime ? parent.P.Name : null,
                    CpuPercent: Math.Round(i.Cpu, 1),
                    AverageCpuPercent: alive.TotalSeconds > 1
                        ? Math.Round(i.P.CpuTime / 1e7 / alive.TotalSeconds / Cores * 100, 1) : 0,
                    MemoryBytes: i.P.PrivateMemory,
                    Started: ProcessSnapshot.ToDate(i.P.CreateTime),
                    Owner: OwnerText(i.Info.OwnerSid, i.Info.Account),
                    CanClose: CloseBlocked(i, who) is null,
                    Stuck: Stuck(i, now),
                    CommandLine: launch is not null && launch.Length > 400
                        ? launch[..400] + "…" : launch
                );
            }).ToList();

        return new MonitorDetailsResult(key, instances);
    }

    /// <summary>
    /// Cierra los procesos del programa <paramref name="key"/>; con <paramref name="pid"/>
    /// distinto de 0, solo ese.
    /// </summary>
    public MonitorCloseResult Close(string key, int pid, MonitorRequester who)
    {
        // The cached sample is discarded both before and after closing: the targets are chosen
        // from current processes, and the next listing doesn't show the ones just closed.
        using (_lock.EnterScope()) _last = null;

        var candidates = Measure().Items
            .Where(i => KeyOf(i.Info.Path, i.P.Name) == key && (pid == 0 || i.P.Pid == pid))
            .ToList();
        if (candidates.Count == 0)
            return new MonitorCloseResult(Closed: 0, Skipped: 0, Message: "Ese programa ya no está abierto.");

        var name = ProgramCatalog.Lookup(candidates[0].P.Name)?.Name
            ?? Path.GetFileNameWithoutExtension(candidates[0].P.Name);

        var closed = 0;
        var skipped = 0;
        string? why = null;

        foreach (var i in candidates)
        {
            var blocked = CloseBlocked(i, who);
            // Only the first reason, whether a block or a terminator failure, is reported, even
            // when instances failed for different reasons.
            if (blocked is not null) { skipped++; why ??= blocked; continue; }

            var result = _terminator.Terminate(i.P.Pid, i.Info.Path);
            if (result.Terminated) { closed++; continue; }

            skipped++;
            why ??= result.Message;
        }

        using (_lock.EnterScope()) _last = null;

        var text = name switch
        {
            _ when closed == 0 => why ?? "No se pudo cerrar.",
            _ when skipped == 0 && closed == 1 => "Se cerró " + name + ".",
            _ when skipped == 0 => $"Se cerraron {closed} procesos de {name}.",
            _ => $"Se cerraron {closed} procesos de {name}; {skipped} no se pudieron ({why})."
        };

        return new MonitorCloseResult(Closed: closed, Skipped: skipped, Message: text);
    }

    private static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(10);

    private static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Carpetas donde se deja todo el mundo y donde casi nada legítimo arranca desde un exe.
    /// </summary>
    private static readonly string[] RiskyFolders =
    [
        @"\appdata\local\temp\", @"\downloads\", @"\appdata\roaming\", @"\users\public\", @"\windows\temp\"
    ];

    private static readonly SemaphoreSlim SignatureGate = new(2, 2);

    private sealed record ProcInfo(string? Path, string? OwnerSid, string? Account);

    private sealed record FileFacts(string? Company, string? Description, bool? Signed);

    private sealed record Item(RawProcess P, double Cpu, long Io, ProcInfo Info);

    private sealed record Sample(List<Item> Items, MonitorTotals Totals, long At);
}
