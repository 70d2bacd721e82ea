/*
 * Hosts the pipe server as a background loop: it records a start event, restarts the pipe after
 * any failure other than cancellation with a doubling delay, and records a stop event on shutdown.
 */
using System.Runtime.Versioning;
using Fortress.Core.Ipc;
using Fortress.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Hosting;

/// <summary>
/// The BackgroundService wrapper the Windows host runs. The pipe loop restarts itself
/// on failure with a capped backoff so a transient error never costs the whole service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FortressWorker(PipeServer pipe, EventStore events, ServiceRuntime runtime,
    ILogger<FortressWorker> logger) : BackgroundService
{
    private readonly PipeServer _pipe = pipe;
    private readonly EventStore _events = events;
    private readonly ServiceRuntime _runtime = runtime;
    private readonly ILogger<FortressWorker> _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Any run mode other than "service" adds a test-mode note to the start event.
        _events.Add("info", "service", "Servicio iniciado (versión " + _runtime.Version +
                                       (_runtime.RunMode == "service" ? "" : ", modo de prueba") + ").");
        // The delay goes 1, 2, 4, 8, 16, 32 s, then stays at 60.
        var wait = TimeSpan.FromSeconds(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // If RunAsync returns normally, the loop reopens the pipe at once with no delay.
                await _pipe.RunAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "La tubería falló; se vuelve a abrir en {Seconds} s", wait.TotalSeconds);
                _events.Add("error", "ipc", "La comunicación con la interfaz falló y se reinicia: " + ex.Message);
                // A stop during the delay ends the loop rather than throwing out of ExecuteAsync.
                try { await Task.Delay(wait, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 60));
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels the token and waits for ExecuteAsync, so the stop event comes
        // after the loop ends.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        try { _events.Add("info", "service", "Servicio detenido."); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _logger.LogError(ex, "No se pudo anotar la parada"); }
    }
}
