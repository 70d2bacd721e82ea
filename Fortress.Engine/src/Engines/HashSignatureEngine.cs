namespace Fortress.Engine.Engines;

/// <summary>
/// Detección por huella: SHA-256 del contenido contra la base local de firmas.
/// Las huellas son públicas (VirusShare/MalwareBazaar), así que no es
/// información protegida.
/// </summary>
public sealed class HashSignatureEngine : IScanEngine
{
    private ISignatureLookup _signatures;

    public HashSignatureEngine(ISignatureLookup signatures)
    {
        _signatures = signatures;
        Health = new EngineHealth(true, "Base local de huellas");
    }

    public string Id => "hash";
    public string DisplayName => "Firmas por huella (SHA-256)";
    public EngineHealth Health { get; }

    public IReadOnlyList<Finding> Scan(ScanItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Lookup uses the item's precomputed SHA-256. A null result means no known threat and
        // yields an empty list, never null.
        var threat = _signatures.Find(item.Sha256);
        return threat is null
            ? Array.Empty<Finding>()
            : new[] {
                new Finding(
                    EngineId: Id,
                    Name: threat,
                    Verdict: Verdict.Malicious,
                    Severity: Severity.High,
                    Detail: "La huella SHA-256 coincide con una amenaza conocida.")
            };
    }
}
