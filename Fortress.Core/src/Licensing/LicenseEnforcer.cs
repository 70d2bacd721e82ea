using Fortress.Core.Defense;
using Fortress.Core.Intel;
using Fortress.Core.Realtime;
using Fortress.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Licensing;

/// <summary>
/// FORTRESS 360 se vigila solo: mientras esté corriendo vuelve a comprobar la licencia cada
/// minuto y, cuando cambia, lo deja anotado en el historial de eventos y reaplica el estado
/// de la licencia a los motores de protección.
/// </summary>
public sealed class LicenseEnforcer : IHostedService, IDisposable
{
    private LicenseManager _license;
    private RealtimeHost _realtime;
    private DefenseHost _defense;
    private WorldIntelHost _world;
    private EventStore _events;
    private ILogger<LicenseEnforcer> _logger;

    private readonly CancellationTokenSource _life = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Task _loop = Task.CompletedTask;

    public LicenseEnforcer(LicenseManager license, RealtimeHost realtime, DefenseHost defense,
        WorldIntelHost world, EventStore events, ILogger<LicenseEnforcer> logger)
    {
        _license = license;
        _realtime = realtime;
        _defense = defense;
        _world = world;
        _events = events;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribes before the loop starts so the first recheck's change is not missed.
        _license.LicensedChanged += OnChanged;

        // Al arrancar sin licencia queda anotado que corre la versión Gratis.
        if (!_license.IsLicensed)
        {
            _events.Add("info", "license",
                "FORTRESS 360 Gratis: protección básica encendida; las funciones PRO tienen candado.");
        }

        // Rechecks the licence once a minute until StopAsync cancels the token; a change arrives
        // through OnChanged.
        _loop = Task.Run(async () =>
        {
            using PeriodicTimer timer = new(TimeSpan.FromMinutes(1));
            try
            {
                while (await timer.WaitForNextTickAsync(_life.Token).ConfigureAwait(false))
                {
                    _license.Recheck();
                }
            }
            catch (OperationCanceledException)
            {
                // Se apaga sin más.
            }
        });
        return Task.CompletedTask;
    }

    // Anoto el cambio y aplico el estado en segundo plano.
    private void OnChanged(bool licensed)
    {
        _events.Add(
            licensed ? "info" : "warning",
            "license",
            licensed
                ? "Licencia activa: todas las funciones de tu plan están encendidas."
                : "Terminó tu licencia o tu prueba: sigues protegido con FORTRESS Gratis (protección básica). Las funciones PRO quedan con candado.");
        // Applying runs off the event thread so the caller of LicensedChanged does not wait on the
        // engines.
        _ = Task.Run(() => ApplyAsync());
    }

    /// <summary>
    /// Reaplica el estado de la licencia a los tres motores. Un error queda en el registro.
    /// </summary>
    public async Task ApplyAsync()
    {
        // The gate lets only one apply run at a time, so two quick licence changes cannot
        // interleave the engine updates.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Engines are updated in this order; if one throws, the ones after it are skipped for
            // this run and the error is logged.
            await _realtime.ApplyLicenseAsync().ConfigureAwait(false);
            _defense.ApplyLicense();
            await _world.ApplyLicenseAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogError(ex, "No se pudo aplicar el estado de la licencia");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribes first so no new apply is started while shutting down.
        _license.LicensedChanged -= OnChanged;
        await _life.CancelAsync().ConfigureAwait(false);
        // Waits for the timer loop to finish, bounded by the host's stop token.
        await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _life.Dispose();
        _gate.Dispose();
    }
}
