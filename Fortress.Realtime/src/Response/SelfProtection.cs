using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fortress.Realtime.Response;

/// <summary>
/// Lo que el servicio hace para defenderse: que un usuario sin privilegios no pueda cerrarlo, y
/// revisar que sus archivos sigan siendo los que se instalaron.
/// </summary>
public static partial class SelfProtection
{
    /// <summary>La revisión de los archivos: si se hizo, si todo está bien y qué falta o cambió.</summary>
    public sealed record IntegrityReport(bool Checked, bool Ok, IReadOnlyList<string> Problems);

    private const uint DaclSecurityInformation = 0x4;

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentProcess();

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetKernelObjectSecurity(nint handle, uint information, byte[] descriptor);

    /// <summary>
    /// Deja el proceso solo al alcance de SYSTEM y de los administradores: un usuario normal ya no lo
    /// puede cerrar ni leer su memoria; solo consultar lo básico (su ruta, que el puente del navegador
    /// comprueba). False fuera de Windows o si Windows no lo permite.
    /// </summary>
    public static bool HardenCurrentProcess()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var sd = new RawSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x1000;;;AU)");
            var bytes = new byte[sd.BinaryLength];
            sd.GetBinaryForm(bytes, 0);
            return SetKernelObjectSecurity(GetCurrentProcess(), DaclSecurityInformation, bytes);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compara los archivos de la instalación con el manifiesto (un objeto JSON de ruta relativa a
    /// SHA-256). Sin manifiesto no hay revisión.
    /// </summary>
    public static IntegrityReport VerifyIntegrity(string installDir, string manifest)
    {
        if (!File.Exists(manifest))
            return new(false, true, ["No hay manifiesto de integridad: no se revisaron los archivos."]);

        Dictionary<string, string>? expected;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            expected = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException or ArgumentException)
        {
            return new(true, false, ["El manifiesto de integridad está dañado."]);
        }

        var problems = new List<string>();
        foreach (var (relative, sha) in expected)
        {
            var path = Path.GetFullPath(Path.Combine(installDir, relative));
            try
            {
                if (!File.Exists(path)) { problems.Add("Falta " + relative); continue; }
                using var f = File.OpenRead(path);
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(f)), sha, StringComparison.OrdinalIgnoreCase))
                    problems.Add("Cambió " + relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add("No se pudo leer " + relative);
            }
        }
        return new(true, problems.Count == 0, problems);
    }
}
