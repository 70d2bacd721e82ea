using System.Net;

namespace Fortress.Defense.Intel;

public sealed partial class WorldArcMonitor
{
    /// <summary>
    /// Un paso: elige una IP que no se haya consultado en la ventana (primero las que tocaron el
    /// equipo, después la lista negra de AbuseIPDB, que se renueva cada <see cref="WorldArcOptions.HotRefresh"/>),
    /// la consulta y guarda sus arcos. Una llave rechazada detiene las consultas hasta que cambie;
    /// el límite diario las pausa hasta que se reinicia.
    /// </summary>
    public async Task StepAsync(CancellationToken ct)
    {
        var key = _key();
        if (string.IsNullOrWhiteSpace(key))
        {
            Detail = "Falta la llave de AbuseIPDB: sin ella no se sabe hacia dónde fue cada ataque.";
            return;
        }
        if (key == _badKey)
        {
            Detail = "AbuseIPDB rechazó la llave: revisa la que guardaste.";
            return;
        }
        var now = _time.GetUtcNow();
        if (now < _pausedUntil)
        {
            Detail = $"Se acabaron las consultas del día en AbuseIPDB; se sigue a las {_pausedUntil.ToLocalTime():HH:mm}.";
            return;
        }

        try
        {
            if (now - _hotAt > _options.HotRefresh)
            {
                _hot = await _client.BlacklistAsync(key, ct).ConfigureAwait(false);
                _hotAt = now;
            }

            IPAddress? ip;
            lock (_lock)
            {
                // Lo consultado hace más de una ventana se puede volver a consultar.
                foreach (var old in _checked.Where(x => now - x.Value > _options.Window).Select(x => x.Key).ToList())
                    _checked.Remove(old);
                ip = _candidates().Concat(_hot).FirstOrDefault(x => !_checked.ContainsKey(x));
            }
            if (ip is null)
            {
                Detail = "No hay direcciones nuevas que consultar.";
                return;
            }

            var arcs = await _client.CheckAsync(key, ip, ct).ConfigureAwait(false);
            Checks++;
            var added = 0;
            lock (_lock)
            {
                _checked[ip] = now;
                foreach (var arc in arcs)
                    if (_seen.Add($"{arc.Ip}|{arc.ToCountry}|{arc.Time.ToUnixTimeSeconds()}"))
                    {
                        _arcs.Add(arc);
                        added++;
                    }
                Prune(now);
            }
            if (added > 0)
                SaveCache();
            Detail = $"{ip}: {_client.LastSummary}.";
        }
        catch (AbuseIpdbKeyException ex)
        {
            _badKey = key;
            Detail = ex.Message + " Revisa la llave que guardaste.";
        }
        catch (AbuseIpdbLimitException ex)
        {
            _pausedUntil = ex.Reset;
            Detail = $"{ex.Message} Se sigue a las {ex.Reset.ToLocalTime():HH:mm}.";
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            Detail = "Sin conexión con AbuseIPDB: " + ex.Message;
        }
    }
}
