using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Fortress.Contracts;
using Fortress.Core.Quarantine;
using Fortress.Core.Storage;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Scanning;

/// <summary>Cómo se recorren las carpetas de un análisis a pedido.</summary>
public sealed class ScanPolicy
{
    /// <summary>Carpetas que no se analizan (además de los datos del propio FORTRESS).</summary>
    public IReadOnlyList<string> Exclusions { get; init; } = [];

    /// <summary>Profundidad máxima de carpetas.</summary>
    public int MaxDepth { get; init; } = 64;
}

/// <summary>La cabecera de cada informe de análisis: con qué versión, en qué equipo y cuándo.</summary>
public sealed record ScanReportHeader(string Version)
{
    public string Machine { get; init; } = Environment.MachineName;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Un análisis rechazado, con su código de <see cref="ScanErrorCodes"/>.</summary>
public sealed class ScanException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// Los análisis a pedido: cada uno corre aparte sobre <see cref="FolderWalker"/> y
/// <see cref="FileScanner"/>, con su progreso en vivo, y queda guardado con sus detecciones.
/// </summary>
public sealed class ScanJobManager
{
    private sealed class Job(long id, string label, IReadOnlyList<string> roots, string userSid, DateTimeOffset started)
    {
        public long Id { get; } = id;
        public string Label { get; } = label;
        public IReadOnlyList<string> Roots { get; } = roots;
        public string UserSid { get; } = userSid;
        public DateTimeOffset Started { get; } = started;
        public CancellationTokenSource Cancel { get; } = new();
        public volatile string State = ScanStates.Queued;
        public volatile string? CurrentPath;
        public long Files, Bytes, Skipped;
        public int Suspicious, Malicious;
    }

    private readonly FileScanner _scanner;
    private readonly ScanRepository _repository;
    private readonly SignatureStore _signatures;
    private readonly QuarantineStore _quarantine;
    private readonly EventStore _events;
    private readonly FortressPaths _paths;
    private readonly ScanPolicy _policy;
    private readonly Func<ScanReportHeader> _header;
    private readonly ILogger<ScanJobManager> _logger;
    private readonly ConcurrentDictionary<long, Job> _live = new();
    private readonly object _startLock = new();

    public ScanJobManager(FileScanner scanner, ScanRepository repository, SignatureStore signatures, QuarantineStore quarantine,
        EventStore events, FortressPaths paths, ScanPolicy policy, Func<ScanReportHeader> header, ILogger<ScanJobManager> logger)
    {
        _scanner = scanner;
        _repository = repository;
        _signatures = signatures;
        _quarantine = quarantine;
        _events = events;
        _paths = paths;
        _policy = policy;
        _header = header;
        _logger = logger;
    }

    /// <summary>Carpeta de los informes en texto de cada análisis terminado.</summary>
    public string ReportsFolder => Path.Combine(_paths.Root, "informes");

    /// <summary>
    /// Valida las rutas (completas, locales y existentes) y arranca el análisis en segundo plano.
    /// Devuelve su id; un análisis de las mismas rutas ya en marcha es <see cref="ScanErrorCodes.Busy"/>.
    /// </summary>
    public long Start(IReadOnlyList<string> paths, string? label, string userSid)
    {
        if (paths is null || paths.Count == 0)
            throw new ScanException(ScanErrorCodes.InvalidPath, "Indica al menos una carpeta o archivo.");
        var roots = new List<string>();
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p) || p.StartsWith(@"\\", StringComparison.Ordinal))
                throw new ScanException(ScanErrorCodes.InvalidPath, $"«{p}» no es una ruta completa de este equipo.");
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
            if (!Directory.Exists(full) && !File.Exists(full))
                throw new ScanException(ScanErrorCodes.NotFound, $"«{p}» no existe.");
            roots.Add(full);
        }

        Job job;
        lock (_startLock)
        {
            var key = Key(roots);
            if (_live.Values.Any(j => Key(j.Roots) == key))
                throw new ScanException(ScanErrorCodes.Busy, "Ya hay un análisis de esas rutas en marcha.");
            var name = string.IsNullOrWhiteSpace(label) ? string.Join(", ", roots.Select(Path.GetFileName)) : label.Trim();
            var id = _repository.CreateJob(name, roots, userSid);
            job = new Job(id, name, roots, userSid, DateTimeOffset.UtcNow);
            _live[id] = job;
        }
        _ = Task.Run(() => Run(job), CancellationToken.None);
        return job.Id;
    }

    private static string Key(IEnumerable<string> roots) =>
        string.Join("|", roots.Select(r => r.ToUpperInvariant()).Order(StringComparer.Ordinal).Distinct());

    private void Run(Job job)
    {
        var ct = job.Cancel.Token;
        string? message = null;
        // El estado final se ve solo cuando la fila está guardada y el informe escrito.
        var state = ScanStates.Failed;
        try
        {
            job.State = ScanStates.Running;
            Save(job, null, false);
            var walker = new FolderWalker(DirectFileAccess.Instance,
                new WalkOptions { Exclusions = [.. _policy.Exclusions, _paths.Root], MaxDepth = _policy.MaxDepth });
            var lastSave = DateTimeOffset.UtcNow;
            foreach (var path in walker.Files(job.Roots, ct))
            {
                job.CurrentPath = path;
                var r = _scanner.Scan(path, DirectFileAccess.Instance, ct);
                if (r.Status == FileScanStatus.Skipped) { Interlocked.Increment(ref job.Skipped); continue; }
                Interlocked.Increment(ref job.Files);
                Interlocked.Add(ref job.Bytes, r.Size);
                if (r.Verdict > Verdict.Clean) Record(job, r);
                // El progreso se guarda cada pocos segundos, no en cada archivo.
                if (DateTimeOffset.UtcNow - lastSave > TimeSpan.FromSeconds(2))
                {
                    Save(job, null, false);
                    lastSave = DateTimeOffset.UtcNow;
                }
            }
            state = ScanStates.Completed;
            if (walker.SkippedDirectories > 0)
                message = $"{walker.SkippedDirectories} carpeta(s) no se pudieron leer.";
        }
        catch (OperationCanceledException)
        {
            state = ScanStates.Cancelled;
            message = "Cancelado a pedido.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogError(ex, "Falló el análisis {Id}", job.Id);
            message = "El análisis falló: " + ex.Message;
        }
        finally
        {
            job.CurrentPath = null;
            try
            {
                Save(job, message, true, state);
                WriteReport(job.Id);
                _events.Add(job.Malicious > 0 ? "warning" : "info", "scan",
                    $"Análisis «{job.Label}» {StateText(state)}: {job.Files} archivos, {job.Suspicious + job.Malicious} detección(es).");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logger.LogError(ex, "No se pudo guardar el final del análisis {Id}", job.Id);
            }
            job.State = state;
            _live.TryRemove(job.Id, out _);
            job.Cancel.Dispose();
        }
    }

    private static string StateText(string state) => state switch
    {
        ScanStates.Completed => "terminado",
        ScanStates.Cancelled => "cancelado",
        _ => "fallido",
    };

    private void Record(Job job, FileScanResult r)
    {
        var malicious = r.Verdict >= Verdict.Malicious;
        if (malicious) Interlocked.Increment(ref job.Malicious);
        else Interlocked.Increment(ref job.Suspicious);
        var top = r.Findings.Where(f => f.Verdict == r.Verdict).OrderByDescending(f => f.Severity).FirstOrDefault()
            ?? r.Findings.OrderByDescending(f => f.Verdict).FirstOrDefault();
        _repository.AddDetection(job.Id, new DetectionInfo(0, r.Path, r.Sha256,
            malicious ? "malicious" : "suspicious",
            (top?.Severity ?? Severity.Medium).ToString().ToLowerInvariant(),
            top?.Name ?? "Amenaza",
            string.Join(",", r.Findings.Select(f => f.EngineId).Distinct()),
            string.Join(" ", r.Findings.Select(f => f.Detail).Distinct()),
            DetectionActions.None, null));
    }

    private void Save(Job job, string? message, bool finished, string? state = null) =>
        _repository.UpdateJob(job.Id, state ?? job.State, Interlocked.Read(ref job.Files), Interlocked.Read(ref job.Bytes),
            Interlocked.Read(ref job.Skipped), job.Suspicious, job.Malicious, message, finished);

    /// <summary>Un análisis del usuario (todos, para un administrador: <paramref name="userSid"/> null), con el progreso en vivo si sigue en marcha.</summary>
    public ScanJobInfo? Get(long id, string? userSid)
    {
        // Lo vivo se mira antes que la fila: un estado final en vivo ya está guardado en ella.
        _live.TryGetValue(id, out var job);
        if (_repository.GetJob(id) is not { } found || !Owns(found.UserSid, userSid))
            return null;
        return job is not null ? Live(found.Job, job) : found.Job;
    }

    /// <summary>Los análisis en marcha del usuario (o de todos).</summary>
    public IReadOnlyList<ScanJobInfo> Active(string? userSid) =>
        _live.Values.Where(j => Owns(j.UserSid, userSid) && j.State is ScanStates.Queued or ScanStates.Running).OrderBy(j => j.Id)
            .Select(j => Get(j.Id, userSid)).OfType<ScanJobInfo>().ToList();

    private static ScanJobInfo Live(ScanJobInfo stored, Job job) => stored with
    {
        State = job.State,
        FilesScanned = Interlocked.Read(ref job.Files),
        BytesScanned = Interlocked.Read(ref job.Bytes),
        FilesSkipped = Interlocked.Read(ref job.Skipped),
        Suspicious = job.Suspicious,
        Malicious = job.Malicious,
        CurrentPath = job.CurrentPath,
    };

    private static bool Owns(string owner, string? userSid) =>
        userSid is null || string.Equals(owner, userSid, StringComparison.OrdinalIgnoreCase);

    /// <summary>Pide que pare; false si no está en marcha o no es suyo.</summary>
    public bool Cancel(long id, string? userSid)
    {
        if (!_live.TryGetValue(id, out var job) || !Owns(job.UserSid, userSid)) return false;
        try { job.Cancel.Cancel(); }
        catch (ObjectDisposedException) { return false; }
        return true;
    }

    public IReadOnlyList<ScanJobInfo> History(string? userSid, int limit) => _repository.History(userSid, limit);

    /// <summary>El informe completo de un análisis, con sus detecciones.</summary>
    public ScanReport? Report(long id, string? userSid)
    {
        if (Get(id, userSid) is not { } j) return null;
        return new ScanReport(j.Id, j.Label, j.State, j.Paths, j.StartedAt, j.FinishedAt, j.FilesScanned, j.BytesScanned,
            j.FilesSkipped, j.Suspicious, j.Malicious, j.CurrentPath, j.Message, j.Detections);
    }

    /// <summary>
    /// Aparta a la cuarentena una detección guardada, a nombre del dueño del análisis. Quien no es
    /// administrador solo puede con las suyas.
    /// </summary>
    public ActionResult QuarantineDetection(long detectionId, string userSid, bool isAdministrator, IFileAccess access)
    {
        if (_repository.GetDetection(detectionId) is not { } found || !(isAdministrator || Owns(found.UserSid, userSid)))
            throw new ScanException(ScanErrorCodes.NotFound, "Esa detección no existe.");
        var d = found.Detection;
        if (d.Action == DetectionActions.Quarantined)
            return new ActionResult(true, "Ya estaba en la cuarentena.");
        if (d.Sha256 is null || d.Path is null)
            throw new ScanException(ScanErrorCodes.QuarantineFailed, "Ese archivo no se llegó a leer: no se puede apartar.");
        try
        {
            _quarantine.Quarantine(d.Path, d.Sha256, d.Threat ?? "Amenaza", access, found.UserSid, found.JobId, detectionId);
        }
        catch (QuarantineException ex)
        {
            _repository.SetDetectionAction(detectionId, DetectionActions.QuarantineFailed, ex.Message);
            throw new ScanException(ScanErrorCodes.QuarantineFailed, ex.Message);
        }
        _repository.SetDetectionAction(detectionId, DetectionActions.Quarantined, "Apartado a la cuarentena (se puede restaurar).");
        _events.Add("info", "quarantine", $"Se apartó a la cuarentena {Path.GetFileName(d.Path)} ({d.Threat}).");
        return new ActionResult(true, "Apartado a la cuarentena (se puede restaurar).");
    }

    /// <summary>
    /// Vuelve a analizar lo que hay en cuarentena (del usuario, o todo) y borra lo que sigue siendo
    /// malicioso. Devuelve cuántos se revisaron y cuántos se borraron.
    /// </summary>
    public (int Rescanned, int Removed) RescanQuarantine(string? userSid)
    {
        var rescanned = 0;
        var removed = 0;
        foreach (var (item, owner) in _quarantine.List(userSid))
        {
            if (userSid is not null && !Owns(owner, userSid)) continue;
            rescanned++;
            if (_quarantine.Rescan(item.Id, _scanner) != "malicious") continue;
            _quarantine.Delete(item.Id);
            removed++;
        }
        if (rescanned > 0)
            _events.Add("info", "quarantine", $"Cuarentena revisada de nuevo: {rescanned} archivo(s), {removed} borrado(s) por seguir infectados.");
        return (rescanned, removed);
    }

    /// <summary>El informe en texto de un análisis terminado, con su cabecera, en <see cref="ReportsFolder"/>.</summary>
    private void WriteReport(long id)
    {
        if (_repository.GetJob(id) is not { } found) return;
        var j = found.Job;
        var header = _header();
        var text = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture, $"FORTRESS 360 {header.Version} — informe de análisis n.º {j.Id}")
            .AppendLine(CultureInfo.InvariantCulture, $"Equipo: {header.Machine} · Generado: {header.CreatedAt:O} · Huellas cargadas: {_signatures.Count}")
            .AppendLine(CultureInfo.InvariantCulture, $"Análisis: {j.Label} ({j.State}) · Inicio: {j.StartedAt:O} · Fin: {j.FinishedAt:O}")
            .AppendLine("Rutas: " + string.Join("; ", j.Paths))
            .AppendLine(CultureInfo.InvariantCulture, $"Archivos: {j.FilesScanned} · Omitidos: {j.FilesSkipped} · Sospechosos: {j.Suspicious} · Maliciosos: {j.Malicious}");
        if (j.Message is not null) text.AppendLine(j.Message);
        foreach (var d in j.Detections)
            text.AppendLine(CultureInfo.InvariantCulture, $"[{d.Verdict}/{d.Severity}] {d.Path} — {d.Threat} ({d.Engines}): {d.Detail}");
        Directory.CreateDirectory(ReportsFolder);
        File.WriteAllText(Path.Combine(ReportsFolder, $"analisis-{j.Id}.txt"), text.ToString());
    }
}
