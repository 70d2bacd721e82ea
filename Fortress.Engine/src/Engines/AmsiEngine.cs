using Fortress.Engine.Native;

namespace Fortress.Engine.Engines;

/// <summary>
/// Interfaz de Protección contra Software Malicioso (AMSI), la misma que usa
/// Defender. Habla del antivirus del propio Windows, por lo que no hay
/// analizador con el que quedarse sin base de datos.
/// </summary>
public sealed class AmsiEngine : IScanEngine, IDisposable
{
    /// <summary>Límite por debajo del que AMSI opera con fiabilidad; por
    /// encima, el contenido se trocea con solape.</summary>
    public const int MaxBytes = 16 * 1024 * 1024;

    private readonly nint _context;
    private bool _disposed;

    public AmsiEngine()
    {
        try
        {
            // AMSI counts as healthy only when the result is zero and a nonzero context was
            // returned; either condition failing reports it unavailable.
            var hr = Amsi.Initialize("FORTRESS 360", out _context);
            Health = hr == 0 && _context != 0
                ? new EngineHealth(true, "Antivirus instalado en Windows, vía AMSI")
                : new EngineHealth(false, $"AMSI no está disponible (0x{hr:X8})");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing DLL or export is reported as unhealthy instead of letting the constructor
            // throw.
            Health = new EngineHealth(false, "Este Windows no tiene AMSI");
        }
    }

    public string Id => "amsi";
    public string DisplayName => "Antivirus de Windows (AMSI)";
    public EngineHealth Health { get; }

    /// <summary>Solape entre trozos: una firma partida entre dos trozos se ve entera en uno de ellos.</summary>
    private const int Overlap = 64 * 1024;

    public IReadOnlyList<Finding> Scan(ScanItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!Health.Available || _disposed)
            return Array.Empty<Finding>();

        // Una sesión agrupa los trozos de un mismo archivo; sin sesión AMSI analiza igual.
        if (Amsi.OpenSession(_context, out var session) != 0)
            session = 0;
        try
        {
            var content = item.Content;
            for (var offset = 0; ; offset += MaxBytes - Overlap)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = content.Slice(offset, Math.Min(MaxBytes, content.Length - offset));
                int result;
                unsafe
                {
                    fixed (byte* p = chunk.Span)
                    {
                        var hr = Amsi.ScanBuffer(_context, p, (uint)chunk.Length, item.Path, session, out result);
                        if (hr != 0)
                            throw new InvalidOperationException($"AMSI no pudo analizar (0x{hr:X8}).");
                    }
                }
                if (result >= Amsi.ResultDetected)
                {
                    return new[]
                    {
                        new Finding(Id, "Detectado por el antivirus de Windows", Verdict.Malicious, Severity.High,
                            "El antivirus instalado en Windows (AMSI) lo reconoce como malicioso."),
                    };
                }
                if (offset + chunk.Length >= content.Length)
                    return Array.Empty<Finding>();
            }
        }
        finally
        {
            if (session != 0)
                Amsi.CloseSession(_context, session);
        }
    }

    public void Dispose()
    {
        // Uninitialize only a context that was actually obtained, and only once; later Dispose
        // calls do nothing.
        if (!_disposed && _context != 0)
        {
            Amsi.Uninitialize(_context);
        }
        _disposed = true;
    }
}
