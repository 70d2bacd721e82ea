using Fortress.Engine.Native;

namespace Fortress.Engine.Engines;

/// <summary>
/// Interfaz de Protección contra Software Malicioso (AMSI), la misma que usa
/// Defender. Habla del antivirus del propio Windows, por lo que no hay
/// analizador con el que quedarse sin base de datos (OC-22).
/// </summary>
public sealed class AmsiEngine : IScanEngine, IDisposable
{
    /// <summary>Límite por debajo del que AMSI opera con fiabilidad; por
    /// encima, el contenido se trocea con solape (OC-23).</summary>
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
