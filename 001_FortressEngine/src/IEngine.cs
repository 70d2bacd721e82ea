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
