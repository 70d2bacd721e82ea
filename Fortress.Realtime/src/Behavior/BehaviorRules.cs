using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Fortress.Realtime.Behavior;

/// <summary>
/// Flags a program started from a path whose last two extensions pair a document type with an
/// executable type, so "factura.pdf.exe" matches and "factura.exe" does not.
/// </summary>
public sealed class DisguisedExecutableRule : IBehaviorRule
{
    public string Id => "disguised";

    /// <summary>
    /// The $ anchor makes only the final pair count; the 50 ms timeout makes a pathological path
    /// throw RegexMatchTimeoutException rather than stall the event thread.
    /// </summary>
    static readonly Regex Double = new(@"\.(pdf|docx?|xlsx?|jpe?g|png|txt|zip)\.(exe|scr|com|pif|bat|cmd)$",
        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));

    public BehaviorAlert Evaluate(ActivityEvent e, BehaviorContext ctx) =>
        e is ProcessStarted p && p.ImagePath is { } path && Double.IsMatch(path)
            ? new(Id, "Programa disfrazado de documento",
                Engine.Verdict.Blocked, Engine.Severity.Certain, p.Pid, path,
                $"Se abrió «{Path.GetFileName(path)}»: tiene doble extensión para parecer un documento.",
                Kill: false, p.Time)
            : null;
}

/// <summary>Apenas se agrega algo a la carpeta de Inicio de Windows, arranca solo
/// en cada encendido: persistencia clásica de espionaje y puertas traseras.</summary>
public sealed class StartupPersistenceRule : IBehaviorRule
{
    public string Id => "startup";

    static readonly HashSet<string> Risky = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".scr", ".bat", ".cmd", ".vbs", ".js", ".ps1", ".hta", ".lnk", ".url"
    };

    public BehaviorAlert Evaluate(ActivityEvent e, BehaviorContext ctx)
    {
        // Only creations and renames are checked; edits and deletions of an existing startup item
        // raise nothing, and the folder match is a substring, so it covers both per-user and
        // all-users Startup.
        if (e is not FileActivity { Change: FileChange.Created or FileChange.Renamed } f
            || !f.Path.Contains(@"\Start Menu\Programs\Startup\", StringComparison.OrdinalIgnoreCase)
            || !Risky.Contains(Path.GetExtension(f.Path)))
            return null;

        // A missing PID is reported as 0.
        return new(Id, "Programa agregado al inicio de Windows",
            Engine.Verdict.Blocked, Engine.Severity.High, f.Pid ?? 0, ImagePath: null,
            $"Se agregó «{Path.GetFileName(f.Path)}» a la carpeta de Inicio: arrancará solo con Windows.",
            Kill: false, f.Time);
    }
}

/// <summary>Cambio masivo de ficheros del usuario en segundos: ransomware.</summary>
public sealed class MassFileChangeRule : IBehaviorRule
{
    static readonly Regex DevFolder = new(
        @"\\(bin|obj|build|dist|out|target|node_modules|\.git|\.vs|\.idea|\.dart_tool|\.gradle|__pycache__|\.next|\.nuget|packages)\\",
        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));

    static readonly Regex UserFolder = new(
        @"^[a-z]:\\users\\[^\\]+\\(?!appdata\\)",
        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));

    /// <summary>Lo que delatan si lo tocan: documentos, fotos, media o archivos
    /// comprimidos. Los ficheros genéricos no cuentan: en desarrollo se construye,
    /// instala y compila miles de ellos y no es ningún ataque.</summary>
    static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp",
        ".pdf", ".rtf", ".txt", ".csv", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif",
        ".tiff", ".heic", ".psd", ".mp4", ".mov", ".mp3", ".wav", ".zip", ".rar", ".7z",
        ".dwg", ".sql", ".mdb", ".accdb", ".pst", ".key", ".pages", ".numbers"
    };

    readonly int _threshold;
    readonly int _thresholdWithoutPid;
    readonly TimeSpan _window;
    readonly Func<string, bool> _isUserFile;
    /// <summary>
    /// One sliding window per PID; events without a PID all share key -1, which is why they get the
    /// higher threshold.
    /// </summary>
    readonly ConcurrentDictionary<int, Queue<(DateTimeOffset At, bool ExtensionChanged)>> _byPid = new();
    readonly ConcurrentDictionary<int, DateTimeOffset> _lastAlert = new();

    /// <param name="thresholdWithoutPid">un sensor sin PID atribuye a una sola causa
    /// tanto el cifrador como tu actividad normal: sube el listón para no inundarte
    /// de falsos positivos de ritmo.</param>
    public MassFileChangeRule(int threshold = 40, int thresholdWithoutPid = 150,
        TimeSpan? window = null, Func<string, bool> isUserFile = null)
    {
        _threshold = threshold;
        _thresholdWithoutPid = thresholdWithoutPid;
        _window = window ?? TimeSpan.FromSeconds(10);
        _isUserFile = isUserFile ?? (p => UserFolder.IsMatch(p));
    }

    public string Id => "mass-change";

    /// <summary>¿Este cambio cuenta? Un documento que pasa a otra extensión (cambiar
    /// su formato o cifrarlo) siempre; el resto solo si es de los que delatan.</summary>
    internal static bool Counts(FileActivity f, out bool extensionChanged)
    {
        // A rename counts as an extension change even when neither name is a document, e.g.
        // "notas.txt" to "notas.txt.locked" or "a.dat" to "a.enc".
        extensionChanged = f.Change == FileChange.Renamed && f.OldPath is not null
            && !string.Equals(Path.GetExtension(f.OldPath), Path.GetExtension(f.Path), StringComparison.OrdinalIgnoreCase);

        // Build and package folders are excluded even for extension changes, so compilers renaming
        // thousands of files never count.
        if (DevFolder.IsMatch(f.Path)) return false;

        return extensionChanged
            || Documents.Contains(Path.GetExtension(f.Path))
            || (f.OldPath is not null && Documents.Contains(Path.GetExtension(f.OldPath)));
    }

    public BehaviorAlert Evaluate(ActivityEvent e, BehaviorContext ctx)
    {
        // Plain content writes are ignored; only creations, renames and deletions feed the window.
        if (e is not FileActivity f || f.Change == FileChange.Changed
            || !_isUserFile(f.Path) || !Counts(f, out var extensionChanged))
            return null;

        var pid = f.Pid ?? -1;
        var queue = _byPid.GetOrAdd(pid, _ => new Queue<(DateTimeOffset, bool)>());
        int count, cifradas;
        // The queue is not thread-safe, so enqueue, trimming and both counts happen under its own
        // lock to stay consistent with each other.
        lock (queue)
        {
            queue.Enqueue((f.Time, extensionChanged));
            while (queue.Count > 0 && f.Time - queue.Peek().At > _window) queue.Dequeue();
            count = queue.Count;
            cifradas = queue.Count(x => x.ExtensionChanged);
        }

        // A PID of 0 also falls into the no-PID threshold, since only positive PIDs are treated as
        // attributed.
        var threshold = pid > 0 ? _threshold : _thresholdWithoutPid;
        // With the defaults, 40 counted changes within 10 s from one PID alert, then that PID
        // stays silent for a minute even if the rate continues.
        if (count < threshold || (_lastAlert.TryGetValue(pid, out var last) && f.Time - last < TimeSpan.FromMinutes(1)))
            return null;
        // The check and this write are not atomic, so two threads crossing the threshold together
        // can both alert.
        _lastAlert[pid] = f.Time;

        var name = pid > 0
            ? (ctx?.Processes.Get(pid)?.Name ?? $"pid {pid}")
            : "un programa desconocido";

        return new(Id, "Cambios masivos de archivos (posible ransomware)",
            Engine.Verdict.Blocked, Engine.Severity.Certain, Math.Max(pid, 0),
            pid > 0 ? ctx?.Processes.Get(pid)?.ImagePath : null,
            $"{name} cambió {count} documentos tuyos en {(int)_window.TotalSeconds} s ({cifradas} con la extensión cambiada).",
            Kill: false, f.Time);
    }
}
