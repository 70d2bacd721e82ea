using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Fortress.Engine.Native;
using Microsoft.Win32.SafeHandles;

namespace Fortress.Engine.Engines;

/// <summary>
/// Heurística estructural sobre ejecutables (PE): extensión disfrazada,
/// secciones escribibles y ejecutables a la vez, entropía alta (cifrado o
/// comprimido), puntos de entrada fuera de las secciones y empaquetadores
/// conocidos. Complementa a la detección por firma y a AMSI.
/// </summary>
public sealed class PeAnalyzer : IScanEngine
{
    /// <summary>Puntuación mínima para generar un aviso por sí sola.</summary>
    public const int SuspiciousThreshold = 3;

    public string Id => "pe";
    public string DisplayName => "Análisis de ejecutables (PE)";
    public EngineHealth Health { get; } = new EngineHealth(true, "Cabeceras, secciones, entropía y firma digital");

    private static readonly HashSet<string> DisguiseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".jpg", ".jpeg", ".png", ".gif", ".txt", ".mp3", ".mp4", ".zip"
    };

    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".scr", ".com", ".pif", ".bat", ".cmd", ".js", ".vbs"
    };

    private static readonly HashSet<string> PackerSections = new(StringComparer.OrdinalIgnoreCase)
    {
        "UPX0", "UPX1", ".aspack", ".adata", ".themida", ".vmp0", ".vmp1",
        ".enigma1", "MPRESS1", ".petite"
    };

    public IReadOnlyList<Finding> Scan(ScanItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only portable executables are scored; every other kind returns no findings.
        if (item.Kind != FileKind.PortableExecutable)
        {
            return Array.Empty<Finding>();
        }

        var signals = new List<(int Weight, string Desc)>();
        var file = Path.GetFileName(item.Path);

        // Extensión disfrazada: el clásico «evil.pdf.exe» o un .exe con icono
        // de documento.
        if (DisguiseExtensions.Contains(item.Extension))
        {
            signals.Add((3, $"Es un programa, pero tiene extensión de {item.Extension} (ejecutable disfrazado)."));
        }
        // Takes the extension before the last one. For "invoice.pdf.exe" this is ".pdf", which
        // triggers the double-extension signal.
        var secondExtension = Path.GetExtension(Path.GetFileNameWithoutExtension(file));
        if (ExecutableExtensions.Contains(item.Extension) && DisguiseExtensions.Contains(secondExtension))
        {
            signals.Add((2, $"Doble extensión «{file}»: se hace pasar por {secondExtension}."));
        }

        try
        {
            // Wraps the array behind the memory when one is available, which avoids a copy;
            // otherwise it copies once. The stream is read-only, so the reader cannot alter the
            // content.
            using var data = MemoryMarshal.TryGetArray(item.Content, out var segment)
                ? new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false)
                : new MemoryStream(item.Content.ToArray(), writable: false);
            using var reader = new PEReader(data);
            var pe = reader.PEHeaders;
            var entry = pe.PEHeader?.AddressOfEntryPoint ?? 0;
            // An entry address of zero starts as covered, so such files never get the
            // outside-sections signal.
            var entryCovered = entry == 0; // PE sin punto de entrada (DLL de carga)
            foreach (var section in pe.SectionHeaders)
            {
                var chars = section.SectionCharacteristics;
                var writable = chars.HasFlag(SectionCharacteristics.MemWrite);
                var executable = chars.HasFlag(SectionCharacteristics.MemExecute) ||
                                 chars.HasFlag(SectionCharacteristics.ContainsCode);
                if (executable && writable)
                {
                    signals.Add((2, $"La sección «{section.Name}» se puede escribir y ejecutar a la vez."));
                }
                if (PackerSections.Contains(section.Name))
                {
                    signals.Add((1, $"Comprimido con un empaquetador («{section.Name}»)."));
                }
                // Entropy is measured only on executable sections of at least 4096 raw bytes, so
                // tiny sections do not produce skewed values.
                if (executable && section.SizeOfRawData >= 4096)
                {
                    var off = section.PointerToRawData;
                    // The raw range must lie inside the content before slicing. The long cast
                    // keeps offset plus size from overflowing int.
                    if (off >= 0 && (long)off + section.SizeOfRawData <= item.Content.Length)
                    {
                        var entropy = Entropy(item.Content.Span.Slice(off, section.SizeOfRawData));
                        if (entropy > 7.2)
                        {
                            signals.Add((1, $"El código de «{section.Name}» parece cifrado o comprimido (entropía {entropy:0.00})."));
                        }
                    }
                }
                // The section's extent is the larger of its virtual and raw sizes, so an entry
                // point in either span counts as inside.
                if (entry >= section.VirtualAddress &&
                    entry < section.VirtualAddress + Math.Max(section.VirtualSize, section.SizeOfRawData))
                {
                    entryCovered = true;
                }
            }
            if (!entryCovered)
            {
                signals.Add((2, "El punto de entrada está fuera de las secciones del programa."));
            }
        }
        catch (BadImageFormatException)
        {
            // «MZ» pero sin PE detrás (el texto de prueba EICAR empieza igual):
            // no hay nada que analizar estructuralmente.
        }

        // Weights add up. A disguised extension alone (3) reaches the threshold, and a
        // writable-executable section (2) plus a packer section (1) also reaches 3.
        var score = signals.Sum(s => s.Weight);
        if (score < SuspiciousThreshold)
        {
            return Array.Empty<Finding>();
        }
        // Un ejecutable con firma digital de confianza se alivia: sigue pudiendo
        // ser malicioso (firmas robadas), pero deja de ser el caso default.
        var safe = item.Handle is { IsInvalid: false } h &&
                   WinTrust.IsValidlySigned(item.Path, h);
        // The signature check runs only after the score qualifies, and only with a valid open
        // handle. Without a handle the item is never treated as signed.
        if (safe)
        {
            return Array.Empty<Finding>();
        }
        // A score of 5 or more is High; 3 or 4 is Medium.
        var severity = score >= 5 ? Severity.High : Severity.Medium;
        return new[] {
            new Finding(Id, "Ejecutable sospechoso", Verdict.Suspicious, severity,
                string.Join(" ", signals.Select(s => s.Desc)))
        };
    }

    /// <summary>Entropía de Shannon en bits por byte (0–8).</summary>
    public static double Entropy(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return 0;
        // One counter per byte value. The 1 KB stack buffer avoids a heap allocation for each
        // section.
        Span<int> freq = stackalloc int[256];
        foreach (var b in data) freq[b]++;
        double entropy = 0;
        foreach (var count in freq)
        {
            if (count <= 0) continue;
            // If all 256 byte values occur equally often, each p is 1/256 and the total is 8. A
            // single repeated byte gives 0.
            var p = (double)count / data.Length;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }
}
