/*
 * Scans files after their write activity has gone quiet, and scans started programs' images at
 * once. File events collect per path in _pending; every 200 ms a dispatcher moves entries that
 * have been quiet for Options.Quiet into a bounded queue, and process starts go into that queue
 * directly. Dedicated threads drain the queue, skip files whose length and write time are
 * unchanged, and requeue skipped files for retry. On a malicious verdict with AutoRespond set,
 * running copies are terminated and the file is quarantined before Detected is raised. Nothing is
 * processed until RunAsync runs, and when it is cancelled the queue is completed and replaced for
 * the next start.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Fortress.Realtime.Response;

namespace Fortress.Realtime;

/// <summary>Escaneador de respuesta rápida con debounce, cola acotada y actuación en cascada.</summary>
public sealed class RealtimeScanner : IDisposable
{
    private readonly FileScanner _scanner;
    private readonly RealtimeOptions _options;
    /// <summary>
    /// Called with the file path, its SHA-256 and the threat name; the success flag chooses the
    /// action and the message is appended to the outcome text.
    /// </summary>
    private readonly Func<string, string, string, (bool Ok, string Message)> _quarantine;
    private readonly ProcessTable _processes;
    private readonly ProcessTerminator _terminator;
    /// <summary>
    /// Not readonly because DispatchPendingAsync swaps in a fresh queue after each stop; Tries
    /// carries the retry count for skipped files.
    /// </summary>
    private Channel<(string Path, int? Pid, bool ProcessStart, int Tries)> _queue;
    /// <summary>
    /// Per path: last activity time, last known pid and retry count; keys ignore case, so events
    /// for "A.exe" and "a.EXE" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Last, int? Pid, int Tries)> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Length and write-time ticks recorded at the last completed scan, used to skip unchanged
    /// files.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Length, long Stamp)> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly string[] _excluded;
    private long _scanned, _dropped, _detections, _skipped;

    public event Action<RealtimeOutcome>? Detected;

    public long Scanned => Interlocked.Read(ref _scanned);
    public long Dropped => Interlocked.Read(ref _dropped);
    public long Detections => Interlocked.Read(ref _detections);
    public long Skipped => Interlocked.Read(ref _skipped);
    public int Pending => _pending.Count;

    public RealtimeScanner(FileScanner scanner, RealtimeOptions options,
        Func<string, string, string, (bool Ok, string Message)> quarantine,
        ProcessTable processes, ProcessTerminator terminator)
    {
        ArgumentNullException.ThrowIfNull(options);
        _scanner = scanner;
        _options = options;
        _quarantine = quarantine;
        _processes = processes;
        _terminator = terminator;
        // Normalized to one trailing backslash, so "C:\Temp" and "C:\Temp\" both become
        // "C:\Temp\", and a prefix test does not match "C:\Temporary\x".
        _excluded = options.ExcludedFolders.Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f)) + '\\').ToArray();
        _queue = NewQueue();
    }

    /// <summary>
    /// When the queue is full, the oldest item is discarded, so TryWrite still succeeds and the
    /// callback counts the loss in _dropped.
    /// </summary>
    private Channel<(string Path, int? Pid, bool ProcessStart, int Tries)> NewQueue() =>
        Channel.CreateBounded<(string, int?, bool, int)>(new BoundedChannelOptions(_options.QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        }, _ => Interlocked.Increment(ref _dropped));

    /// <summary>Nombres de sistema que cambian constantemente y no merecen abrirse.</summary>
    private static readonly HashSet<string> NoiseFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys", "hiberfil.sys", "swapfile.sys", "dumpstack.log.tmp",
    };
    private static readonly string[] NoiseSuffixes = [".etl", ".evtx", "-wal", "-shm", "-journal", ".blf", ".regtrans-ms"];

    private static readonly string[] AlwaysExcluded =
    [
        "\\$recycle.bin\\", "\\system volume information\\", "\\windows\\prefetch\\",
        "\\windows\\softwaredistribution\\datastore\\", "\\windows\\system32\\winevt\\",
        "\\windows\\system32\\logfiles\\", "\\windows\\servicing\\", "\\windows\\winsxs\\",
    ];

    /// <summary>Indica si la ruta se omite: bases y registros que cambian solos, o carpetas excluidas.</summary>
    public bool IsExcluded(string path)
    {
        // Suffixes and fragments are lowercase and matched ordinally on this copy; folder prefixes
        // are compared against the original path ignoring case.
        var lower = path.ToLowerInvariant();
        return NoiseFiles.Contains(Path.GetFileName(path))
            || NoiseSuffixes.Any(s => lower.EndsWith(s, StringComparison.Ordinal))
            || AlwaysExcluded.Any(x => lower.Contains(x, StringComparison.Ordinal))
            || _excluded.Any(x => path.StartsWith(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Recibe la actividad de un archivo y la agenda (debounce: espera a que se detenga).</summary>
    public void OnFileActivity(FileActivity f)
    {
        ArgumentNullException.ThrowIfNull(f);
        // A deleted file has nothing left to scan.
        if (f.Change == FileChange.Deleted || IsExcluded(f.Path))
        {
            return;
        }
        // Each event pushes Last forward and restarts the quiet wait; a null pid keeps the earlier
        // one, and Tries is kept so a pending retry does not reset its count.
        _pending.AddOrUpdate(
            f.Path,
            _ => (f.Time, f.Pid, 0),
            (_, old) => (f.Time, f.Pid ?? old.Pid, old.Tries));
    }

    /// <summary>Recibe un inicio de proceso: se deriva al escaneo inmediato, sin debounce.</summary>
    public void OnProcessStarted(ProcessStarted p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (!string.IsNullOrEmpty(p.ImagePath) && !IsExcluded(p.ImagePath))
        {
            // TryWrite on a completed queue returns false, and the start is then dropped without
            // notice.
            _queue.Writer.TryWrite((p.ImagePath, p.Pid, true, 0));
        }
    }

    /// <summary>Arranca la cola y el despachador. Se detiene con la cancelación.</summary>
    public Task RunAsync(CancellationToken ct)
    {
        var tasks = Enumerable.Range(0, _options.Workers).Select(i => StartWorker(i, ct)).ToList();
        // CancellationToken.None lets the dispatcher always start, so its finally block runs even
        // if cancellation has already happened.
        tasks.Add(Task.Run(() => DispatchPendingAsync(ct), CancellationToken.None));
        return Task.WhenAll(tasks);
    }

    private async Task DispatchPendingAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var (path, info) in _pending)
                {
                    // With Quiet at 2 s and Last at 10:00:01.0, a tick at 10:00:02.9 skips the
                    // path and one at 10:00:03.1 dispatches it.
                    if (now - info.Last < _options.Quiet)
                    {
                        continue;
                    }
                    // TryRemove hands over the latest stored value, so the queued item gets the
                    // newest pid and retry count rather than the enumerated snapshot.
                    if (_pending.TryRemove(path, out var item))
                    {
                        _queue.Writer.TryWrite((path, item.Pid, false, item.Tries));
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _queue.Writer.TryComplete();
            // The next start reads from a new queue, which takes the writes from now on.
            _queue = NewQueue();
        }
    }

    private Task StartWorker(int n, CancellationToken ct)
    {
        // Continuations of whoever awaits RunAsync then do not run on this worker thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                // Blocks this dedicated thread; cancellation throws and a completed queue returns
                // false, and either one ends the loop.
                while (_queue.Reader.WaitToReadAsync(ct).AsTask().GetAwaiter().GetResult())
                {
                    while (_queue.Reader.TryRead(out var read))
                    {
                        // A file whose scan or response throws ends neither this worker nor the process.
                        try
                        {
                            ScanOne(read.Path, read.Pid, read.ProcessStart, read.Tries, ct);
                        }
                        catch (Exception ex) when (ex is not (OperationCanceledException or OutOfMemoryException)) { }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ChannelClosedException) { }
            // Completes the task that RunAsync waits on.
            done.TrySetResult();
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = $"fortress-rt-{n}" }.Start();
        return done.Task;
    }

    private void ScanOne(string path, int? pid, bool processStart, int tries, CancellationToken ct)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            // Missing files and files larger than MaxFileBytes are dropped without being counted.
            if (!info.Exists || info.Length > _options.MaxFileBytes)
            {
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return;
        }

        var stamp = (info.Length, info.LastWriteTimeUtc.Ticks);
        // Sin cambios desde el último análisis: no se vuelve a escanear.
        if (_seen.TryGetValue(path, out var prev) && prev.Length == stamp.Length && prev.Stamp == stamp.Ticks)
        {
            return;
        }

        // The scan runs synchronously on the worker thread.
        var result = _scanner.Scan(path, DirectFileAccess.Instance, ct);

        // Archivo en uso o reservado por otro antivirus: se reintenta un poco después.
        if (result.Status == FileScanStatus.Skipped)
        {
            Interlocked.Increment(ref _skipped);
            // The first attempt has tries 0 and retries carry 1 to 10, so a file that keeps being
            // skipped is scanned at most eleven times. Each retry waits until its future Last plus
            // Quiet has passed. TryAdd leaves any newer pending entry in place.
            if (tries < 10 && File.Exists(path))
            {
                _pending.TryAdd(path, (DateTimeOffset.UtcNow.AddSeconds(1), pid, tries + 1));
            }
            return;
        }

        Interlocked.Increment(ref _scanned);
        // Clearing everything bounds memory, at the cost of rescanning each unchanged file once.
        if (_seen.Count > 50_000)
        {
            _seen.Clear();
        }
        _seen[path] = stamp;

        if (result.Verdict == Verdict.Clean)
        {
            return;
        }
        Interlocked.Increment(ref _detections);
        // A flagged file that stays is not remembered as done, so launching it later is caught.
        _seen.TryRemove(path, out _);

        string action;
        string message;
        // Suspicious verdicts, or any verdict while AutoRespond is off, are only reported.
        if (result.Verdict == Verdict.Malicious && _options.AutoRespond)
        {
            (action, message) = Respond(result);
        }
        else
        {
            action = "none";
            message = "Solo se informa (sospechoso).";
        }

        // Raised on the worker thread; an exception thrown by a handler is swallowed by the
        // worker's per-item catch.
        Detected?.Invoke(new RealtimeOutcome(result, pid, processStart, action, message, DateTimeOffset.UtcNow));
    }

    /// <summary>Actuación en cascada: cierra cada copia corriendo y luego aparta el archivo.</summary>
    private (string Action, string Message) Respond(FileScanResult r)
    {
        var parts = new List<string>();
        // Every running process whose image is this path is terminated before quarantine is
        // attempted.
        foreach (var p in _processes.RunningImage(r.Path))
        {
            parts.Add(_terminator.Terminate(p.Pid, r.Path).Message);
        }

        // Without a completed scan and a hash, the quarantine delegate is never called.
        if (r.Status != FileScanStatus.Scanned || r.Sha256 is null)
        {
            // El archivo no se pudo leer entero: no se puede apartar.
            parts.Add("Otro antivirus lo bloqueó: no se pudo apartar.");
            return ("quarantine_failed", string.Join(" ", parts));
        }

        // The first malicious finding names the threat; "Amenaza" is used when there is none.
        var threat = r.Findings.Where(f => f.Verdict == Verdict.Malicious).Select(f => f.Name).FirstOrDefault() ?? "Amenaza";
        var (ok, qMsg) = _quarantine(r.Path, r.Sha256, threat);
        parts.Add(qMsg);
        return (ok ? "quarantined" : "quarantine_failed", string.Join(" ", parts));
    }

    /// <summary>
    /// Only completes the current writer and does not cancel the worker threads.
    /// </summary>
    public void Dispose() => _queue.Writer.TryComplete();
}
