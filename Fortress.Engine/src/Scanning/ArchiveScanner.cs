using System.Diagnostics;

namespace Fortress.Engine.Scanning;

public sealed class ArchiveLimits
{
    public int MaxDepth { get; init; } = 2;
    public int MaxEntries { get; init; } = 1_000;

    /// <summary>Tope de lo que se descomprime de un solo elemento: unos pocos KB comprimidos pueden ocupar gigas al descomprimir.</summary>
    public int MaxEntryBytes { get; init; } = 32 * 1024 * 1024;

    public long MaxTotalBytes { get; init; } = 256L * 1024 * 1024;
    public TimeSpan MaxTime { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Recorre el contenido de los comprimidos. Lo que se descomprime son bytes de quien ataca, por eso
/// lo que se protege aqui son tamano, tiempo y anidamiento.
/// </summary>
public static partial class ArchiveScanner
{
    public sealed record Result(IReadOnlyList<Finding> Findings, int Scanned, int Encrypted, bool Incomplete);

    public static Result Inspect(Stream archive, string name, Func<string, ReadOnlyMemory<byte>, CancellationToken, FileScanResult> scan,
        ArchiveLimits? limits = null, CancellationToken ct = default)
    {
        // One State is shared by every nesting level, so the limits apply to the whole tree and
        // not to each inner archive.
        var s = new State(limits ?? new ArchiveLimits(), Stopwatch.StartNew());
        var findings = new List<Finding>();
        Walk(archive, name, 0, scan, s, findings, ct);
        return new Result(findings, s.Scanned, s.Encrypted, s.Incomplete);
    }

    private sealed class State(ArchiveLimits limits, Stopwatch clock)
    {
        public ArchiveLimits Limits { get; } = limits;
        public Stopwatch Clock { get; } = clock;
        public int Entries, Scanned, Encrypted;
        public long Total;
        public bool Incomplete;
        /// <summary>
        /// This is only checked before each entry. The entry in progress always finishes, even
        /// after the time runs out.
        /// </summary>
        public bool Exhausted => Entries >= Limits.MaxEntries || Total >= Limits.MaxTotalBytes || Clock.Elapsed > Limits.MaxTime;
    }

    private static bool Entry(string? key, bool encrypted, Func<Stream> open, string where, int depth,
        Func<string, ReadOnlyMemory<byte>, CancellationToken, FileScanResult> scan, State s, List<Finding> findings, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (s.Exhausted) { s.Incomplete = true; return false; }
        s.Entries++;

        var loc = $"{where} → {key ?? "(sin nombre)"}";
        // Encrypted entries count toward MaxEntries but are never read or scanned.
        if (encrypted) { s.Encrypted++; return true; }

        byte[] data;
        try
        {
            // Exhausted guarantees Total < MaxTotalBytes, so the budget is positive. For example,
            // with 250 MB already read, only 6 MB of the 32 MB cap is allowed. Larger entries are
            // cut at that size.
            data = Read(open, (int)Math.Min(s.Limits.MaxEntryBytes, s.Limits.MaxTotalBytes - s.Total), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            s.Incomplete = true;
            return true;
        }
        s.Total += data.Length;

        // Cada entrada vuelve a pasar por el mismo analisis que un archivo suelto.
        s.Scanned++;
        var r = scan(key ?? "archivo", data, ct);
        foreach (var f in r.Findings.Where(f => f.Verdict != Verdict.Clean))
            findings.Add(f with { Detail = "Dentro del comprimido: " + loc + ". " + f.Detail });

        // Depth starts at 0. With MaxDepth 2, one nested archive is opened, and archives inside it
        // are not.
        if (r.Kind == FileKind.Archive && depth + 1 < s.Limits.MaxDepth)
            using (var inner = new MemoryStream(data, writable: false))
                Walk(inner, loc, depth + 1, scan, s, findings, ct);

        // This runs after the nested walk because the inner stream reads this same array.
        Array.Clear(data); // bytes del software analizado en memoria solo el tiempo necesario
        return true;
    }

    private static byte[] Read(Func<Stream> open, int max, CancellationToken ct)
    {
        using var input = open();
        using var dest = new MemoryStream();
        var buf = new byte[81920];
        int n;
        // Each read asks only for what is left under max, so the result never exceeds it.
        while (dest.Length < max && (n = input.Read(buf, 0, (int)Math.Min(buf.Length, max - dest.Length))) > 0)
        {
            ct.ThrowIfCancellationRequested();
            dest.Write(buf, 0, n);
        }
        return dest.ToArray();
    }
}
