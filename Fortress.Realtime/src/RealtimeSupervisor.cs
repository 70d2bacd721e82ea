using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Fortress.Engine;
using Fortress.Realtime.Behavior;
using Fortress.Realtime.Correlation;
using Fortress.Realtime.Native;
using Fortress.Realtime.Response;
using Fortress.Realtime.Sources;
using Microsoft.Extensions.Logging;

namespace Fortress.Realtime;

/// <summary>
/// Orquesta las fuentes, despacha los eventos a análisis y actuación, y registra los incidentes.
/// Nada de esto es bloqueante para quien la consume: los eventos se encolan y se procesan aparte.
/// </summary>
public sealed class RealtimeSupervisor : IDisposable
{
    private sealed class SourceState(IActivitySource source)
    {
        public IActivitySource Source { get; } = source;
        /// <summary>
        /// Written by the source loop and read by Health without locking, so readers may see a
        /// slightly stale value.
        /// </summary>
        public bool Running;
        public string? Detail = "Sin iniciar";
        public long Events;
    }

    private readonly List<SourceState> _sources;
    private readonly ProcessTable _processes;
    private readonly BehaviorEngine _behavior;
    private readonly CorrelationEngine _correlation;
    private readonly RealtimeScanner _scanner;
    private readonly ProcessTerminator _terminator;
    private readonly IRealtimeSink _sink;
    private readonly ILogger _logger;
    /// <summary>
    /// Sources call Emit from their own threads. When 50,000 events are waiting, the oldest is
    /// dropped; TryWrite still returns true in that case, so EventsDropped does not count it.
    /// </summary>
    private readonly Channel<ActivityEvent> _events = Channel.CreateBounded<ActivityEvent>(new BoundedChannelOptions(50_000)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
    });
    private readonly ConcurrentQueue<BehaviorAlert> _recentAlerts = new();
    private CancellationTokenSource? _cts;
    private Task _running = Task.CompletedTask;
    private long _received, _dropped, _alerts;

    /// <summary>Se emite por cada evento procesado.</summary>
    public event Action<ActivityEvent>? Observed;

    public RealtimeSupervisor(
        IReadOnlyList<IActivitySource> sources,
        ProcessTable processes,
        BehaviorEngine behavior,
        CorrelationEngine correlation,
        RealtimeScanner scanner,
        ProcessTerminator terminator,
        IRealtimeSink sink,
        ILogger logger)
    {
        _sources = sources.Select(s => new SourceState(s)).ToList();
        _processes = processes;
        _behavior = behavior;
        _correlation = correlation;
        _scanner = scanner;
        _terminator = terminator;
        _sink = sink;
        _logger = logger;
        ArgumentNullException.ThrowIfNull(scanner);
        scanner.Detected += OnScanOutcome;
    }

    public bool Running => _cts is not null && !_cts.IsCancellationRequested;
    public long EventsReceived => Interlocked.Read(ref _received);
    public long EventsDropped => Interlocked.Read(ref _dropped);
    public long Alerts => Interlocked.Read(ref _alerts);
    public RealtimeScanner Scanner => _scanner;

    /// <summary>Estado de las fuentes.</summary>
    public IReadOnlyList<SourceHealth> Health =>
        _sources.Select(s => new SourceHealth(s.Source.Id, s.Source.Name, s.Running, s.Source.ProvidesProcessIds,
            s.Detail, Interlocked.Read(ref s.Events))).ToList();

    /// <summary>Hay una fuente que informa de archivos creados, cambiados o leídos.</summary>
    public bool WatchingFiles => _sources.Any(s => s.Running && s.Source.Id is "etw" or "watcher");

    /// <summary>Hay una fuente que informa de los programas que se abren.</summary>
    public bool WatchingProcesses => _sources.Any(s => s.Running && s.Source.Id is "etw" or "polling");

    public void Start()
    {
        if (Running)
        {
            return;
        }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Each source runs in its own loop, so one source failing or restarting does not affect
        // the others.
        var tasks = _sources.Select(s => Task.Run(() => RunSourceAsync(s, ct), CancellationToken.None)).ToList();
        tasks.Add(Task.Run(() => DispatchAsync(ct), CancellationToken.None));
        tasks.Add(_scanner.RunAsync(ct));
        _running = Task.WhenAll(tasks);

        // Fuera del arranque: recorrer los procesos en ejecución puede tardar con muchos
        // programas, y no debe retrasar que el resto del módulo quede en marcha.
        _ = Task.Run(SeedRunningProcesses, CancellationToken.None);
        _logger.LogInformation("Tiempo real iniciado con {Count} fuente(s)", _sources.Count);
    }

    /// <summary>
    /// Anota los procesos que ya estaban abiertos al arrancar. Sin esto, de un proceso
    /// abierto antes de Fortress solo se conoce lo que se observó después, y su historia se ve
    /// incompleta.
    /// </summary>
    private void SeedRunningProcesses()
    {
        try
        {
            var seeded = _processes.SeedRunning(ProcessNative.ImagePath, ParentOf);
            _logger.LogInformation("Programas ya abiertos anotados: {Count}", seeded);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "No se pudieron anotar los programas ya abiertos");
        }
    }

    /// <summary>El padre real de un proceso, para reconstruir el árbol del que ya estaba abierto.</summary>
    private static int ParentOf(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return ProcessTree.ParentPid(p.Handle);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // El proceso ya no existía o no se deja consultar: queda con padre desconocido.
            return 0;
        }
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }
        await _cts.CancelAsync().ConfigureAwait(false);
        try
        {
            // The wait is capped at 15 seconds; after a timeout the sources are still marked
            // stopped and the token is disposed.
            await _running.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("El tiempo real tardó en detenerse");
        }
        foreach (var s in _sources)
        {
            s.Running = false;
            s.Detail = "Detenida";
        }
        _cts.Dispose();
        _cts = null;
    }

    private async Task RunSourceAsync(SourceState s, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                s.Detail = "En ejecución";
                s.Running = true;
                await s.Source.RunAsync(e =>
                {
                    Interlocked.Increment(ref s.Events);
                    Emit(e);
                }, ct).ConfigureAwait(false);
                // A source that returns without being cancelled is marked "Terminó" and started
                // again after the delay.
                s.Detail = ct.IsCancellationRequested ? "Detenida" : "Terminó";
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The exception message is kept as the source's Detail so Health shows why it went
                // down.
                s.Detail = ex.Message;
                _logger.LogError(ex, "Se cayó la fuente {Source}", s.Source.Name);
            }
            finally
            {
                s.Running = false;
            }
            // Se reintenta solo: una fuente caída no debe dejar a Fortress ciego.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Entrada única de eventos; nunca bloquea a quien llama.</summary>
    public void Emit(ActivityEvent e)
    {
        Interlocked.Increment(ref _received);
        // A full channel drops the oldest event instead of failing, so this branch is not expected
        // to run under normal load.
        if (!_events.Writer.TryWrite(e))
        {
            Interlocked.Increment(ref _dropped);
        }
    }

    private async Task DispatchAsync(CancellationToken ct)
    {
        var lastPrune = DateTimeOffset.UtcNow;
        try
        {
            await foreach (var e in _events.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    Handle(e);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.LogError(ex, "Error al procesar un evento");
                }
                // Pruning is driven by event time, not the wall clock, so the process table is not
                // pruned while no events arrive.
                if (e.Time - lastPrune > TimeSpan.FromMinutes(1))
                {
                    _processes.Prune(e.Time);
                    lastPrune = e.Time;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Handle(ActivityEvent e)
    {
        // The process table is updated before anything else so the scanner and the behaviour rules
        // see the process that produced this event.
        _processes.Apply(e);

        switch (e)
        {
            case FileActivity f: _scanner.OnFileActivity(f); break;
            case ProcessStarted p: _scanner.OnProcessStarted(p); break;
        }

        foreach (var alert in _behavior.Evaluate(e))
        {
            Interlocked.Increment(ref _alerts);
            var action = "none";
            var message = "Alerta (no se tomó ninguna acción).";
            // A process is only closed for a malicious alert that asks for it; suspicious alerts
            // are recorded without action.
            if (alert.Kill && alert.Verdict == Verdict.Malicious)
            {
                var r = _terminator.Terminate(alert.Pid, alert.ImagePath);
                action = r.Terminated ? "terminated" : "terminate_failed";
                message = r.Message;
            }
            _recentAlerts.Enqueue(alert);
            // Only the latest 200 alerts are kept.
            while (_recentAlerts.Count > 200)
            {
                _recentAlerts.TryDequeue(out _);
            }
            Record(new IncidentItem("behavior", alert.Title, alert.Verdict, alert.Severity,
                alert.Pid, alert.ImagePath, alert.Detail, action + ": " + message, alert.Time));
        }

        Observed?.Invoke(e);
    }

    /// <summary>
    /// Registra una alerta que se decidió fuera del comportamiento de procesos. Aparece en
    /// Incidentes igual que las de comportamiento. Cerrar el proceso depende de la alerta:
    /// solo se cierra si la alerta lo pide, es maliciosa y tiene un proceso conocido.
    /// </summary>
    public void RaiseAlert(BehaviorAlert alert, string kind = "behavior", string? path = null,
        string? extraAction = null)
    {
        ArgumentNullException.ThrowIfNull(alert);
        Interlocked.Increment(ref _alerts);
        var action = extraAction ?? "none: Alerta.";
        // Pid 0 means the process is unknown, and nothing is closed in that case.
        if (alert.Kill && alert.Verdict == Verdict.Malicious && alert.Pid > 0)
        {
            var r = _terminator.Terminate(alert.Pid, alert.ImagePath);
            action = (r.Terminated ? "terminated" : "terminate_failed") + ": "
                + r.Message + (extraAction is null ? "" : " " + extraAction);
        }

        Record(new IncidentItem(kind, alert.Title, alert.Verdict, alert.Severity, alert.Pid,
            path ?? alert.ImagePath, alert.Detail, action, alert.Time));
    }

    /// <summary>La tabla de procesos observados.</summary>
    public ProcessTable Processes => _processes;

    private void OnScanOutcome(RealtimeOutcome o)
    {
        // The most severe finding matching the overall verdict names the incident; if there is
        // none, Critical is used.
        var top = o.Result.Findings.Where(f => f.Verdict == o.Result.Verdict).OrderByDescending(f => f.Severity).FirstOrDefault();
        var title = (o.OnProcessStart ? "Programa " : "Archivo ") + (o.Result.Verdict == Verdict.Malicious ? "malicioso" : "sospechoso")
            + (o.OnProcessStart ? " al abrirse" : "");
        Record(new IncidentItem("file", title, o.Result.Verdict, top?.Severity ?? Severity.Critical, o.Pid ?? 0,
            o.Result.Path, top?.Name + ": " + string.Join(" ", o.Result.Findings.Select(f => f.Detail).Distinct()),
            o.Action + ": " + o.ActionMessage, o.Time));
    }

    private void Record(IncidentItem item)
    {
        // The incident goes to correlation first; a failure in the sink is logged and never stops
        // the event loop.
        var incident = _correlation.Add(item);
        try
        {
            _sink.Record(incident, item);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogError(ex, "No se pudo guardar el incidente");
        }
    }

    public void Dispose()
    {
        // Unsubscribing keeps the scanner, which may outlive this object, from calling into it
        // after disposal.
        _scanner.Detected -= OnScanOutcome;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
