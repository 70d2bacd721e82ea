namespace Fortress.Engine.Scanning;

/// <summary>Cómo terminó el análisis de un archivo.</summary>
public enum FileScanStatus
{
    /// <summary>Se leyó y pasó por las técnicas.</summary>
    Scanned,
    /// <summary>No se revisó: no se pudo leer o es demasiado grande.</summary>
    Skipped,
    /// <summary>Otro antivirus impidió leerlo porque lo considera infectado.</summary>
    BlockedByOtherAntivirus,
}

/// <summary>
/// The outcome of scanning one file. <paramref name="Status"/> distinguishes a successful
/// scan from a file that could not be read — conflating "clean" with "unreadable" would let
/// a locked file masquerade as safe.
/// </summary>
public sealed record FileScanResult(
    string Path,
    FileScanStatus Status,
    string? Sha256,
    long Size,
    FileKind Kind,
    Verdict Verdict,
    IReadOnlyList<Finding> Findings,
    string? Message);
