using System.ComponentModel;
using System.Diagnostics;
using Fortress.Realtime.Native;

namespace Fortress.Realtime.Response;

/// <summary>Lo que pasó al intentar cerrar un proceso, con el texto para el usuario.</summary>
public sealed record TerminationResult(bool Terminated, string Message);

/// <summary>
/// Cierra un proceso malicioso. Nunca cierra los procesos del sistema ni este servicio, y antes de
/// cerrar comprueba que el pid siga siendo el mismo programa (los pids se reciclan).
/// </summary>
public sealed class ProcessTerminator
{
    /// <summary>Sin ellos Windows se cae o se cierra la sesión.</summary>
    private static readonly HashSet<string> SystemImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Registry", "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe",
        "lsass.exe", "lsaiso.exe", "svchost.exe", "fontdrvhost.exe", "dwm.exe", "MsMpEng.exe",
    };

    private long _terminated;

    /// <summary>Cuántos procesos se cerraron desde que arrancó.</summary>
    public long TerminatedCount => Interlocked.Read(ref _terminated);

    public TerminationResult Terminate(int pid, string? image)
    {
        if (pid <= 4)
            return new(false, "Es un proceso del sistema: no se cierra.");
        if (pid == Environment.ProcessId)
            return new(false, "Es FORTRESS 360: no se cierra a sí mismo.");

        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return new(false, "El proceso ya no estaba abierto."); }

        using (process)
        {
            string name;
            try { name = process.ProcessName; }
            catch (InvalidOperationException) { return new(false, "El proceso ya no estaba abierto."); }
            if (SystemImages.Contains(name) || SystemImages.Contains(name + ".exe"))
                return new(false, $"«{name}» es parte de Windows: no se cierra.");

            // El pid tiene que seguir siendo ese programa; si no se puede comprobar, no se arriesga.
            if (image is not null)
            {
                var now = ProcessNative.ImagePath(pid) ?? MainModule(process);
                if (now is null)
                    return new(false, "No se pudo comprobar qué programa es: no se cierra.");
                if (!string.Equals(Path.GetFullPath(now), Path.GetFullPath(image), StringComparison.OrdinalIgnoreCase))
                    return new(false, "Ese número de proceso ya es otro programa: no se cierra.");
            }

            try
            {
                process.Kill(entireProcessTree: false);
                process.WaitForExit(TimeSpan.FromSeconds(5));
            }
            catch (Win32Exception ex)
            {
                return new(false, $"Windows no dejó cerrar «{name}»: {ex.Message}");
            }
            catch (InvalidOperationException)
            {
                return new(false, "El proceso ya no estaba abierto.");
            }
            Interlocked.Increment(ref _terminated);
            return new(true, $"Se cerró «{name}» (pid {pid}).");
        }
    }

    private static string? MainModule(Process p)
    {
        try { return p.MainModule?.FileName; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }
}
