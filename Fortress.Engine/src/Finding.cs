using Microsoft.Win32.SafeHandles;

namespace Fortress.Engine;

/// <summary>Una pista de una tecnología concreta sobre un archivo.</summary>
public sealed record Finding(
    string EngineId,
    string Name,
    Verdict Verdict,
    Severity Severity,
    string Detail);

/// <summary>Un archivo tal como llega a las técnicas, ya en memoria propia y ya con su origen resuelto.</summary>
public sealed class ScanItem
{
    /// <summary>Ruta tal como la pidió el usuario: el informe dice esto y no la forma canónica.</summary>
    public required string Path { get; init; }

    public required string Sha256 { get; init; }

    /// <summary>Tamaño real en el disco.</summary>
    public required long Size { get; init; }

    /// <summary>El propio archivo, copiado a memoria propia antes de analizar.</summary>
    public required ReadOnlyMemory<byte> Content { get; init; }

    /// <summary>Cuando no cabe entero, analizar el contenido decidiría mal: un archivo mayor no puede saberse limpio.</summary>
    public bool Truncated => Content.Length < Size;

    public required FileKind Kind { get; init; }

    /// <summary>
    /// Not required, so it stays null unless the creator sets it.
    /// </summary>
    public SafeFileHandle Handle { get; init; }

    /// <summary>
    /// Lowercased with the invariant culture, so the result is the same on any machine locale. It
    /// includes the dot, and is empty when the path has none.
    /// </summary>
    public string Extension => System.IO.Path.GetExtension(Path).ToLowerInvariant();
}
