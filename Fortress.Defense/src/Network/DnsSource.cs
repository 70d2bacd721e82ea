using System.Net;
using Fortress.Realtime;
using Fortress.Realtime.Sources;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace Fortress.Defense.Network;

/// <summary>
/// Quién pregunta por qué dirección de internet. Lo cuenta el proveedor de Windows del
/// cliente DNS.
/// </summary>
public sealed class DnsSource : IActivitySource
{
    public const string SessionName = "Fortress360-DNS";

    private const string Provider = "Microsoft-Windows-DNS-Client";

    public string Id => "dns";
    public string Name => "Consultas DNS (ETW)";
    public bool ProvidesProcessIds => true;

    public Task RunAsync(Action<ActivityEvent> emit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(emit);

        // Sin administrador, Windows no deja seguir las consultas. Se dice así *antes* de
        // lanzar el hilo, que si no solo se sabría con el servicio ya encendido.
        if (TraceEventSession.IsElevated() != true)
            throw new SourceUnavailableException(
                "Ver qué sitios se consultan solo funciona con el programa instalado (o abierto como administrador).");

        // Todo el tiempo en un hilo propio: el Process() de la sesión no vuelve hasta que se para.
        return Task.Factory.StartNew(() =>
        {
            // Una sesión que se quedó de otro arranque da «ya se está ejecutando»: se cierra esa.
            TraceEventSession.GetActiveSession(SessionName)?.Stop(noThrow: true);

            using var session = new TraceEventSession(SessionName)
            {
                StopOnDispose = true
            };

            session.EnableProvider(Provider, TraceEventLevel.Informational);
            session.Source.Dynamic.All += e =>
            {
                // 3008: la respuesta. Es la que dice a qué direcciones lleva el sitio,
                // y la que de verdad se puede bloquear.
                if ((int)e.ID != 3008) return;
                // Events without a string QueryName are skipped; QueryResults may be absent, and
                // ParseResults turns null into an empty list.
                if (e.PayloadByName("QueryName") is not string query) return;

                emit(new DnsQuery(e.ProcessID, query,
                    ParseResults(e.PayloadByName("QueryResults") as string), DateTimeOffset.UtcNow));
            };

            // Stopping the session makes Process() return; the cancellation check then turns that
            // into cancellation, and any other return is an unexpected close.
            using var reg = ct.Register(() => session.Stop(noThrow: true));
            session.Source.Process();
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("La sesión ETW de DNS se cerró sola.");
        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>Las respuestas van separadas por «;»; CNAMEs e IPs mezcladas.</summary>
    internal static IReadOnlyList<IPAddress> ParseResults(string? results)
    {
        if (results is null) return [];

        // Entries that are not addresses, such as CNAME names, fail TryParse and are dropped.
        return results.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => IPAddress.TryParse(x, out var ip) ? ip : null)
            .OfType<IPAddress>()
            // Direcciones IPv4 escritas a lo IPv6 (::ffff:1.2.3.4): para la lista de amenazas
            // son la misma dirección que 1.2.3.4.
            .Select(ip => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip)
            .Distinct()
            .ToList();
    }
}
