using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fortress.Contracts;
using Fortress.Core.Storage;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Cloud;

/// <summary>
/// El cliente de Fortress Cloud.
/// <para>
/// Habla con la consola por HTTPS saliente — el aparato nunca abre un puerto: solo pide con quién
/// comunicarse, se autentica con un código de inscripción y, a partir de ahí, trae su política y le
/// devuelve qué tiene puesto.
/// </para>
/// <para>
/// Todo lo que aplica está acotado por <see cref="ICloudPolicyTarget.Modules"/>: la consola puede pedir
/// tiempo real y USB, nada más. Qué tan fuerte es el tiempo real, con qué motor y con cuáles exclusiones
/// es decisión de esta computadora, no del servidor.
/// </para>
/// </summary>
public sealed partial class CloudAgent : IHostedService, IDisposable
{
    /// <summary>Prefijo de las claves del agente en la tabla <c>settings</c>.</summary>
    private const string Prefix = "cloud.";

    private readonly SettingsStore _store;
    private readonly ICloudPolicyTarget _target;
    private readonly EventStore _events;
    private readonly Func<HttpMessageHandler> _handler;
    private readonly DataProtectionScope _scope;
    private readonly string _version;
    private readonly ILogger<CloudAgent> _logger;

    private CancellationTokenSource? _life;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _verifyGate = new(1, 1);
    private Task _loop = Task.CompletedTask;
    private Task _verifyLoop = Task.CompletedTask;

    /// <summary>
    /// Cada cuánto se revisa que la configuración siga como la consola dice.
    /// <para>
    /// No es el latido: el latido le recuerda a la consola *cada cuánto estar en línea*, y por eso
    /// vive en la política, con su mínimo y su máximo. La corrección no depende de la consola: un
    /// equipo puede estar horas sin informar y durante todo ese tiempo nadie puede cambiarle la
    /// protección en tiempo real. Esta vigilancia es local, barata y no espera a nadie.
    /// </para>
    /// </summary>
    public static readonly TimeSpan VerifyEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Crea el agente de la nube; con <paramref name="machineScope"/> el token se protege para la
    /// máquina y no para el usuario actual.
    /// </summary>
    public CloudAgent(SettingsStore store, ICloudPolicyTarget target, EventStore events, string version,
        bool machineScope, ILogger<CloudAgent> logger, Func<HttpMessageHandler>? handler = null)
    {
        _store = store; _target = target; _events = events; _version = version;
        _scope = machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        _logger = logger;
        _handler = handler ?? (() => new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) });
    }

    // ------------------------------------------------------------ estado persistido

    private string? Get(string k) => _store.Get(Prefix + k) is { Length: > 0 } v ? v : null;
    /// <summary>
    /// Null is stored as an empty string, and Get reads an empty value back as null, so clearing a
    /// key and never setting it look the same.
    /// </summary>
    private void Set(string k, string? v) => _store.Set(Prefix + k, v ?? "");

    /// <summary>
    /// Borrar la marca de inscripción no la quita de la base de datos sin cifrar: deja
    /// <c>cloud.token</c> huérfano. Por eso el agente no se considera inscripto hasta que ese único
    /// secreto descifra (ver <see cref="Enrolled"/>); cualquier ruta —suspensión, baja desde la
    /// consola o desde este equipo— tiene que dejarlo en null, o quedaría un secreto cifrado muerto
    /// en la base de datos de todos modos.
    /// </summary>
    private string? Token
    {
        // Protegido con DPAPI de Windows: cada máquina y cada usuario (salvo que la inscripción se hiciera como servicio)
        // descifra el suyo, así que el token de un equipo no sirve en ningún otro.
        get
        {
            if (Get("token") is not { } s)
                return null;

            // Un token que no descifra (otro equipo, otro usuario o dato dañado) cuenta como ausente.
            try
            {
                // The entropy bytes and scope must match those used in the setter, or every stored
                // token reads as absent.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), "Fortress360.Cloud"u8.ToArray(), _scope));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
        }

        set => Set("token", value is null ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), "Fortress360.Cloud"u8.ToArray(), _scope)));
    }

    /// <summary>Inscripto: sabe con quién hablar y tiene de dónde sacar el token — el de DPAPI y no el de texto plano.</summary>
    public bool Enrolled => Get("server") is not null && Token is not null;

    private CloudPolicy? Policy => Get("policy") is { } s
        ? System.Text.Json.JsonSerializer.Deserialize(s, CloudJsonContext.Default.CloudPolicy) : null;

    /// <summary>Versión de la política que tiene aplicada.</summary>
    private int Applied => int.TryParse(Get("applied"), CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Estado para la interfaz.</summary>
    public CloudAgentStatus Status()
    {
        var results = Get("results") is { } r
            ? System.Text.Json.JsonSerializer.Deserialize(r, CloudJsonContext.Default.ListPolicyItemResult) ?? []
            : [];

        return new CloudAgentStatus(
            Enrolled, Get("server"), Get("client"),
            Guid.TryParse(Get("device"), out var d) ? d : null,
            Get("name"),
            DateTimeOffset.TryParse(Get("contact"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var c) ? c : null,
            Get("error"), Policy, Applied, results, Get("revoked") == "true",
            Compliant, Drift,
            DateTimeOffset.TryParse(Get("checked"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ck) ? ck : null,
            Locks());
    }

    /// <summary>Si la configuración local sigue lo que la consola mandó, verificado al aplicar.</summary>
    private bool? Compliant => Get("compliant") switch { "true" => true, "false" => false, _ => null };

    /// <summary>Lo que se corrigió solo y todavía no se le informó a la consola.</summary>
    private List<string> Drift => Get("drift") is { } s
        ? System.Text.Json.JsonSerializer.Deserialize(s, CloudJsonContext.Default.ListString) ?? [] : [];

    /// <summary>
    /// Qué cosas las define la nube y no se pueden cambiar aquí.
    /// </summary>
    public IReadOnlyList<string> Locks()
    {
        // Sin revocar y misma política: los candados de una política vencida no tienen quién los toque.
        if (!Enrolled || Get("revoked") == "true" || Policy is not { } p)
            return [];

        var locks = new List<string>();
        // Real-time is locked only when the policy requires it. USB is locked whenever the policy
        // sets any USB mode.
        if (p.RealtimeRequired)
            locks.Add("realtime");
        if (p.UsbMode is not null)
            locks.Add("usb");
        return locks;
    }

    /// <summary>
    /// Mensaje para la interfaz cuando se quiere cambiar algo que controla la nube; null si
    /// <paramref name="item"/> no está bloqueado.
    /// </summary>
    public string? LockMessage(string item) =>
        !Locks().Contains(item) ? null
        : $"Esto lo controla tu empresa ({Get("client") ?? "Fortress Cloud"}): no se puede cambiar en esta computadora.";

    /// <summary>
    /// Revisa que la protección y los USB de este equipo sigan como la consola los dejó, y repone en
    /// silencio lo que se haya movido.
    /// <para>
    /// Se compara punto por punto con lo que manda la política (<see cref="ICloudPolicyTarget.Check"/>);
    /// lo que no cumple vuelve a su sitio por el mismo camino por el que se aplicó.
    /// </para>
    /// </summary>
    /// <returns>Qué se corrigió, para el informe de aplicación.</returns>
    public async Task<IReadOnlyList<string>> VerifyAsync(CancellationToken ct = default)
    {
        // Sin candados que hacer cumplir no hay nada que verificar; y sin política no se sabe con qué compara.
        if (Locks().Count == 0 || Policy is not { } p)
            return [];

        // Una sola verificación a la vez.
        await _verifyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var desvios = new List<string>();
            foreach (var x in _target.Check(p).Where(x => !x.Ok))
            {
                desvios.Add(x.Item);

                // Degradación honesta: la consola manda y aquí se observa. Si la aplicación falla, el
                // evento lo dice — mejor un «no se pudo corregir» que un aviso de siempre igual.
                var r = x.Item == "realtime" ? await _target.ApplyRealtimeAsync(true).ConfigureAwait(false)
                    : _target.ApplyUsb(p.UsbMode!);
                _events.Add("warning", "cloud", r.Ok
                    ? $"Alguien cambió «{Nombre(x.Item)}» en esta computadora: se volvió a poner como manda tu empresa."
                    : $"«{Nombre(x.Item)}» no cumple la política de tu empresa y no se pudo corregir: {r.Detail}");
            }

            // El estado que sale en consola y en el informe es el del último control, no el de la
            // última vez que llegó la consola: así la tarjeta dice la verdad minuto a minuto.
            var ahora = _target.Check(p);
            Set("compliant", ahora.All(x => x.Ok) ? "true" : "false");
            Set("checked", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            // Acumula entre latidos: un desvío de hace diez minutos no se pierde si la consola todavía
            // no se enteró — se limpia entero al llegar el latido.
            if (desvios.Count > 0)
                Set("drift", System.Text.Json.JsonSerializer.Serialize(Drift.Concat(desvios).Distinct().ToList(), CloudJsonContext.Default.ListString));

            return desvios;
        }
        finally { _verifyGate.Release(); }
    }

    private static string Nombre(string item) => item switch
    {
        "realtime" => "Protección en tiempo real",
        "usb" => "Control de USB",
        _ => item,
    };

    /// <summary>La dirección del servidor: totalmente calificada y cifrada (un servidor de inscripciones no habla en claro más que en local).</summary>
    public static Uri? ValidServer(string server)
    {
        if (!Uri.TryCreate(server.Trim().TrimEnd('/'), UriKind.Absolute, out var u)
            || !string.IsNullOrEmpty(u.Query) || u.AbsolutePath is not ("/" or ""))
            return null;

        // Plain HTTP is allowed only for loopback addresses. Every other scheme returns null.
        return u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback) ? u : null;
    }

    private HttpClient Client(Uri server, string? token = null)
    {
        // A new client is created for each operation and owns its handler, so disposing the client
        // also disposes the handler from the factory.
        var http = new HttpClient(_handler(), disposeHandler: true)
        {
            BaseAddress = server,
            // El del protocolo (§5): 30 s por petición.
            Timeout = TimeSpan.FromSeconds(30),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Fortress360/{_version}");
        if (token is not null)
            http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    /// <summary>
    /// Se inscribe con el código de inscripción y se queda con su propio token.
    /// </summary>
    /// <returns>El mensaje para la interfaz, y si salió bien.</returns>
    public async Task<(bool Ok, string Message)> EnrollAsync(string server, string code, string? name, string who, CancellationToken ct = default)
    {
        if (ValidServer(server) is not { } uri)
            return (false, "La dirección del servidor debe empezar con https:// (por ejemplo https://consola.example).");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If no name is given, the machine name is used, and that same value is also stored
            // under "name".
            var machine = string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name.Trim();
            using var http = Client(uri);
            using var res = await http.PostAsJsonAsync(CloudApi.Enroll,
                new EnrollRequest(code, machine, RuntimeInformation.OSDescription, _version),
                CloudJsonContext.Default.EnrollRequest, ct).ConfigureAwait(false);

            if (!res.IsSuccessStatusCode)
            {
                var why = await ReadError(res, ct).ConfigureAwait(false);
                return (false, res.StatusCode == HttpStatusCode.TooManyRequests ? "Demasiados intentos: espera un minuto." : why);
            }

            var r = await res.Content.ReadFromJsonAsync(CloudJsonContext.Default.EnrollResponse, ct).ConfigureAwait(false)!;
            // The server is stored without a trailing slash. StepAsync passes it through
            // ValidServer again before use.
            Set("server", uri.ToString().TrimEnd('/'));
            // The token is stored only in protected form. Enrolled stays false until it decrypts
            // with this scope.
            Token = r.Token;
            Set("device", r.DeviceId.ToString());
            Set("client", r.ClientName);
            Set("name", machine);
            Set("revoked", "false");
            Set("error", null);

            // Sin política aplicada: la versión 0 hace que el primer latido la traiga.
            Set("applied", "0");
            Set("contact", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            _events.Add("info", "cloud", $"{who} inscribió este equipo en Fortress Cloud ({r.ClientName}).");
            // The initial policy from the enrollment response is applied at once, still inside the
            // gate, so a heartbeat cannot run in between.
            await ApplyAsync(http, r.Policy, ct).ConfigureAwait(false);
            return (true, $"Equipo inscrito en «{r.ClientName}».");
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return (false, $"No se pudo conectar con el servidor: {ex.Message}");
        }
        finally { _gate.Release(); }
    }

    /// <summary>El mensaje de error del protocolo (§6): <c>{ "message": "…" }</c>.</summary>
    private static async Task<string> ReadError(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            return (await res.Content.ReadFromJsonAsync(CloudJsonContext.Default.CloudError, ct).ConfigureAwait(false))?.Message
                ?? $"Error {(int)res.StatusCode}.";
        }

        catch (System.Text.Json.JsonException) { return $"El servidor respondió {(int)res.StatusCode}."; }
    }

    /// <summary>Olvida la inscripción de este equipo (no avisa al servidor).</summary>
    public void Leave(string who)
    {
        // This list must name every key the agent writes, or the value survives leaving and may be
        // read after a new enrollment.
        foreach (var k in new[] { "server", "token", "device", "client", "name", "policy", "applied", "results", "contact", "error", "revoked", "telemetry", "compliant", "drift", "checked" })
            Set(k, null);

        _events.Add("warning", "cloud", $"{who} sacó este equipo de Fortress Cloud.");
    }

    // ------------------------------------------------------------ bucle

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _life = new CancellationTokenSource();
        var ct = _life.Token;
        // The loops run with CancellationToken.None, so startup never cancels them. Only _life
        // stops them.
        _loop = Task.Run(() => LoopAsync(ct), CancellationToken.None);

        // Corregir la manipulación no depende del ciclo del latido: una política puede
        // estirarlo a 24 h y un vigilante no se guía por la consola. Verificar es local (se
        // lee el registro y el motor) y no habla con nadie, así que no comparte espera con el
        // latido.
        _verifyLoop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes first, so the first check runs one minute after start. Errors
                // are logged and the loop continues, and only cancellation ends it.
                try { await Task.Delay(VerifyEvery, ct).ConfigureAwait(false); await VerifyAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _logger.LogError(ex, "Verificación de la política"); }
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_life is null)
            return;

        await _life.CancelAsync().ConfigureAwait(false);
        try
        {
            // Shutdown waits at most 10 seconds for both loops, and a timeout or cancellation here
            // is ignored.
            await Task.WhenAll([_loop, _verifyLoop]).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await StepAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogError(ex, "Agente de la nube"); }

            // The heartbeat interval comes from the policy and falls back to 5 minutes. It is kept
            // between 1 minute and 1440 (24 h), so a policy value of 0 waits 1 minute and 3000
            // waits 1440.
            var every = Math.Clamp(Policy?.HeartbeatMinutes ?? 5, 1, 1440);
            try { await Task.Delay(TimeSpan.FromMinutes(every), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Una pregunta a la consola: latido con su estado y, si la suya es otra, la política nueva.
    /// <para>Pública para probar contra un servidor real sin esperar al reloj; el bucle llama a lo mismo.</para>
    /// </summary>
    public async Task StepAsync(CancellationToken ct)
    {
        if (!Enrolled || Get("revoked") == "true")
            return;

        // The stored server is validated again on every step, and a token that no longer decrypts
        // stops the step without contacting anyone.
        if (ValidServer(Get("server")!) is not { } uri || Token is not { } token)
            return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var http = Client(uri, token);
            // The drift is captured before sending. The heartbeat reports exactly this list, and
            // it is cleared only after a successful reply.
            var drift = Drift;
            using var res = await http.PostAsJsonAsync(CloudApi.Heartbeat,
                new HeartbeatRequest(_version, Applied, _target.Modules(), Compliant, drift),
                CloudJsonContext.Default.HeartbeatRequest, ct).ConfigureAwait(false);

            // Un 401: la consola dio el equipo de baja o el cliente está suspendido.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Any 401 revokes the enrollment. The revoked flag then makes every later step
                // return early until the device is enrolled again.
                Revoked();
                return;
            }

            if (!res.IsSuccessStatusCode)
            {
                var why = await ReadError(res, ct).ConfigureAwait(false);
                Set("error", why);
                return;
            }

            var hb = await res.Content.ReadFromJsonAsync(CloudJsonContext.Default.HeartbeatResponse, ct).ConfigureAwait(false)!;

            Set("contact", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            Set("error", null);

            // Lo mandado se le dijo a la consola; lo que se hiciera entre un latido y otro es historia.
            if (drift.Count > 0)
                Set("drift", null);

            // The policy is fetched only when the console's version differs from the applied one.
            // After enrollment the applied version is 0, so the first heartbeat pulls it unless
            // the console reports 0.
            if (hb.PolicyVersion != Applied && await http.GetFromJsonAsync(CloudApi.Policy, CloudJsonContext.Default.CloudPolicy, ct).ConfigureAwait(false) is { } p)
                await ApplyAsync(http, p, ct).ConfigureAwait(false);

            await SendTelemetryAsync(http, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) && !ct.IsCancellationRequested)
        {
            // Sin conexión se sigue protegiendo en local; el próximo latido vuelve a intentar.
            Set("error", $"Sin conexión con Fortress Cloud: {ex.Message}");
        }
        finally { _gate.Release(); }
    }

    /// <summary>La consola dio el equipo de baja: queda local, sin contacto, y lo registra (§8.2).</summary>
    private void Revoked()
    {
        Set("revoked", "true");
        // No sólo se marca revocado: también se olvida la credencial cifrada.
        Token = null;
        Set("error", "La consola dio de baja este equipo (o el cliente está suspendido). Ya no habla con la nube.");
        _events.Add("warning", "cloud", "Fortress Cloud dio de baja este equipo.");
    }

    // ------------------------------------------------------------ aplicar

    private async Task ApplyAsync(HttpClient http, CloudPolicy p, CancellationToken ct)
    {
        // Cada módulo se aplica por su camino local.
        var results = new List<PolicyItemResult>
        {
            await _target.ApplyRealtimeAsync(p.RealtimeRequired).ConfigureAwait(false),
        };

        if (p.UsbMode is { } usb)
            results.Add(_target.ApplyUsb(usb));

        // Telemetry is always reported as applied, and any mode other than "none" or "full" is
        // described as basic.
        results.Add(new PolicyItemResult("telemetry", true, p.Telemetry switch
        {
            "none" => "Sin telemetría.",
            "full" => "Telemetría completa (sin nombres de usuario ni contenido de archivos).",
            _ => "Telemetría básica (solo contadores).",
        }));

        // The policy, results and applied version are stored before the report is posted. If that
        // post fails, the device still counts the version as applied and will not refetch it.
        Set("policy", System.Text.Json.JsonSerializer.Serialize(p, CloudJsonContext.Default.CloudPolicy));
        Set("results", System.Text.Json.JsonSerializer.Serialize(results, CloudJsonContext.Default.ListPolicyItemResult));
        // Applied is what the next heartbeat reports and compares against the console's version.
        Set("applied", p.Version.ToString(CultureInfo.InvariantCulture));
        _events.Add(results.All(r => r.Ok) ? "info" : "warning", "cloud",
            $"Política {p.Version} de Fortress Cloud aplicada ({results.Count(r => r.Ok)} de {results.Count} puntos).");

        // El estado de hoy respecto de lo que acaba de decir la consola.
        Set("compliant", _target.Check(p).All(x => x.Ok) ? "true" : "false");
        Set("checked", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        // Le informa a la consola qué se aplicó.
        using var pong = await http.PostAsJsonAsync(CloudApi.PolicyApplied,
            new PolicyAppliedRequest(p.Version, results), CloudJsonContext.Default.PolicyAppliedRequest, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------ telemetría

    /// <summary>
    /// Quita el nombre de usuario de una ruta antes de mandarla (Categoría 6, §5): «C:\Users\juan\…» se va como
    /// «C:\Users\*\…».
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([a-zA-Z]:\\Users\\)[^\\]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex UserFolder();

    private async Task SendTelemetryAsync(HttpClient http, CancellationToken ct)
    {
        // Without a stored policy, telemetry defaults to basic mode, which sends counters only.
        var mode = Policy?.Telemetry ?? "basic";
        if (mode == "none")
            return;

        // Desde el último envío, o desde hace un día para el primero. Como mucho doscientas
        // detecciones por latido.
        var since = DateTimeOffset.TryParse(Get("telemetry"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t : DateTimeOffset.UtcNow.AddDays(-1);
        // The cutoff is taken before detections are read. A detection logged during the send falls
        // after it and goes in the next batch rather than being skipped.
        var now = DateTimeOffset.UtcNow;

        // Solo en modo completo va el detalle de qué se detectó.
        List<TelemetryDetection>? detections = mode == "full"
            ? [.. _target.DetectionsSince(since).OrderBy(d => d.Time).Take(200).Select(d => d with { Path = d.Path is null ? null : UserFolder().Replace(d.Path, "$1*") })]
            : null;
        // With a full batch the cutoff stops at its newest detection, so the rest go next time.
        if (detections is { Count: 200 })
            now = detections[^1].Time;

        using var res = await http.PostAsJsonAsync(CloudApi.Telemetry,
            new TelemetryRequest(mode, _target.Counters(), detections),
            CloudJsonContext.Default.TelemetryRequest, ct).ConfigureAwait(false);

        // Si falla se reintenta: no se avanza el corte. Un rechazo también deja el corte quieto.
        if (res.IsSuccessStatusCode)
            Set("telemetry", now.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <inheritdoc />
    public void Dispose() { _life?.Dispose(); _gate.Dispose(); _verifyGate.Dispose(); }
}
