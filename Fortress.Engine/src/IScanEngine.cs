namespace Fortress.Engine;

/// <summary>Estado de una técnica antes de analizar. Es información de operación, no un hallazgo sobre ningún archivo.</summary>
public sealed record EngineHealth(bool Available, string Detail);

/// <summary>
/// Orden entre los vereditos.
/// </summary>
public static class VerdictRules
{
    /// <summary>Gana el peor veredicto; sin hallazgos, el archivo queda limpio.</summary>
    public static Verdict Combine(IEnumerable<Finding> findings)
        => findings.Select(f => f.Verdict).DefaultIfEmpty(Verdict.Clean).Max();
}

/// <summary>Veredicto sobre un archivo o un hecho; los miembros suben en gravedad, así que el peor es el <c>Max</c>.</summary>
public enum Verdict
{
    Trusted,
    Clean,
    Suspicious,
    Malicious,
    Blocked,
}

/// <summary>Gravedad de un hallazgo; sube con cada miembro.</summary>
public enum Severity
{
    Info,
    Medium,
    High,
    Critical,
    Certain,
}

/// <summary>Qué es un archivo según sus propios bytes (ver <see cref="FileClassifier"/>).</summary>
public enum FileKind
{
    Unknown,
    Document,
    Script,
    Archive,
    PortableExecutable,
}

/// <summary>Una técnica de análisis: recibe el archivo ya en memoria y devuelve sus hallazgos.</summary>
public interface IScanEngine
{
    string Id { get; }
    string DisplayName { get; }
    EngineHealth Health { get; }
    IReadOnlyList<Finding> Scan(ScanItem item, CancellationToken ct);
}

/// <summary>La base de huellas: el nombre de la amenaza de un SHA-256, o null si no es conocida.</summary>
public interface ISignatureLookup
{
    string? Find(string sha256);
}
