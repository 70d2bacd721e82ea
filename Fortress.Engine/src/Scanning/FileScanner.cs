/*
 * Scans one file on disk, or a buffer already in memory, with every available engine and merges
 * their findings into one verdict. Scan opens the file through IFileAccess, skips files above
 * MaxFileBytes, then in a single pass hashes the whole stream while copying a bounded prefix into
 * a pooled buffer; that prefix, the hash and the open handle reach each engine as a ScanItem. When
 * the content is classified as an archive, ArchiveScanner inspects it and calls back into the
 * private ScanContent for the entries it extracts, with archive inspection turned off for them.
 * Open and read failures become Skipped results, except the two antivirus error codes, which
 * become a Malicious result.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Fortress.Engine.Scanning;

/// <summary>Knobs for the scanner's safety bounds.</summary>
public sealed class FileScannerOptions
{
    /// <summary>Bytes handed to the engines per file. Larger files are only partially checked by the engines.</summary>
    public int MaxContentBytes { get; init; } = 32 * 1024 * 1024;

    /// <summary>Files larger than this are skipped outright — hashing a multi-GB backup is not a scan worth doing.</summary>
    public long MaxFileBytes { get; init; } = 1L * 1024 * 1024 * 1024;

    /// <summary>Limits for looking inside archives. Null disables that pass.</summary>
    public ArchiveLimits? Archives { get; init; } = new();
}

/// <summary>
/// Reads a file once, hashing all of it and keeping a bounded prefix for the engines, then
/// combines the engines' findings (and those of the entries of an archive) into one verdict.
/// </summary>
public sealed class FileScanner
{
    // ERROR_VIRUS_INFECTED and ERROR_VIRUS_DELETED as HRESULTs.
    private const int ErrorVirusInfected = unchecked((int)0x800700E1);
    private const int ErrorVirusDeleted = unchecked((int)0x800700E2);

    private readonly IReadOnlyList<IScanEngine> engines;
    private readonly FileScannerOptions _options;
    private readonly ArrayPool<byte> _pool;

    public FileScanner(IReadOnlyList<IScanEngine> engines, FileScannerOptions? options = null)
    {
        this.engines = engines;
        _options = options ?? new FileScannerOptions();
        // The pool serves both the content prefix and the 1 MiB chunk that ReadAndHash rents, so
        // its largest array is at least 1 MiB even when MaxContentBytes is smaller; with the
        // default 32 MiB the limit is 32 MiB, with 4 arrays kept per size bucket.
        _pool = ArrayPool<byte>.Create(Math.Max(_options.MaxContentBytes, 1024 * 1024), 4);
    }

    public IReadOnlyList<IScanEngine> Engines => engines;

    public FileScanResult Scan(string path, IFileAccess access, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(access);

        FileStream stream;
        // Catch clauses are tried in order, so the antivirus codes must be checked before the
        // general IOException clause, which would otherwise report the file as merely unreadable.
        try { stream = access.OpenRead(path); }
        catch (IOException e) when (IsBlockedByAntivirus(e)) { return BlockedByOtherAntivirus(path, 0); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Skipped(path, 0, e is UnauthorizedAccessException ? "Sin permiso para leerlo." : "No se pudo abrir: " + e.Message);
        }

        using (stream)
        {
            var size = stream.Length;
            // The size check comes before any read, so an oversized file is never hashed; the
            // message shows whole megabytes, e.g. 1610612736 bytes becomes 1536 MB.
            if (size > _options.MaxFileBytes)
                return Skipped(path, size, $"Demasiado grande para analizarlo ({size / (1024 * 1024)} MB).");

            // The cast to int cannot overflow because the minimum is at most MaxContentBytes; a
            // 100 MB file keeps 33554432 bytes by default, and an empty file keeps 0 yet still
            // rents a one-byte array.
            var keep = (int)Math.Min(size, _options.MaxContentBytes);
            var buffer = _pool.Rent(Math.Max(keep, 1));
            var used = 0;
            try
            {
                string sha256;
                int read;
                try
                {
                    (sha256, read) = ReadAndHash(stream, buffer, keep, _pool, ct);
                    // used is set only once ReadAndHash returns and limits how much of the rented
                    // buffer is cleared in the finally block.
                    used = read;
                }
                catch (IOException e) when (IsBlockedByAntivirus(e)) { return BlockedByOtherAntivirus(path, size); }
                catch (IOException e) { return Skipped(path, size, "No se pudo leer: " + e.Message); }

                // The rented array may be longer than requested, so only the bytes actually read
                // are exposed; the classifier sees at most their first 4096.
                var content = buffer.AsMemory(0, read);
                var item = new ScanItem
                {
                    Path = path,
                    Sha256 = sha256,
                    Size = size,
                    Content = content,
                    Kind = FileClassifier.Classify(path, content.Span[..Math.Min(read, 4096)]),
                    Handle = stream.SafeFileHandle,
                };

                var findings = new List<Finding>();
                string? notes = null;
                // Engines run in list order and unavailable ones are skipped; cancellation is
                // checked between engines and passes through, while other errors, except
                // out-of-memory, are added to the notes as "id: message " so the remaining engines
                // still run.
                foreach (var engine in engines)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!engine.Health.Available) continue;
                    try { findings.AddRange(engine.Scan(item, ct)); }
                    catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
                    {
                        notes = $"{notes}{engine.Id}: {e.Message} ";
                    }
                }

                // ReadAndHash has already consumed the stream, so the archive pass needs a
                // seekable stream to rewind to the start; it reads the whole file, not only the
                // kept prefix.
                if (item.Kind == FileKind.Archive && _options.Archives is { } limits && stream.CanSeek)
                {
                    stream.Position = 0;
                    var archive = ArchiveScanner.Inspect(stream, Path.GetFileName(path), (n, c, t) => ScanContent(n, c, false, t), limits, ct);
                    findings.AddRange(archive.Findings);
                    notes = Join(notes, ArchiveNote(archive));
                }

                // Trim removes the trailing space each engine error leaves in the notes.
                return new FileScanResult(path, FileScanStatus.Scanned, sha256, size, item.Kind, VerdictRules.Combine(findings), findings, notes?.Trim());
            }
            finally
            {
                // The read bytes are cleared before the buffer goes back to the shared pool, so
                // file content does not carry over to the next rent.
                Array.Clear(buffer, 0, used);
                _pool.Return(buffer);
            }
        }
    }

    /// <summary>Scans bytes that are already in memory, looking inside them if they are an archive.</summary>
    public FileScanResult ScanContent(string name, ReadOnlyMemory<byte> content, CancellationToken ct) =>
        ScanContent(name, content, true, ct);

    /// <summary>
    /// Only an exact match of HResult with one of the two codes counts as a block.
    /// </summary>
    private static bool IsBlockedByAntivirus(IOException e) =>
        e.HResult is ErrorVirusInfected or ErrorVirusDeleted;

    /// <summary>
    /// Without readable bytes there is no hash and the kind is Unknown, yet the verdict is
    /// Malicious, backed by a single high-severity finding.
    /// </summary>
    private static FileScanResult BlockedByOtherAntivirus(string path, long size) =>
        new(path, FileScanStatus.BlockedByOtherAntivirus, null, size, FileKind.Unknown, Verdict.Malicious,
            [new Finding("other-av", "Bloqueado por otro antivirus", Verdict.Malicious, Severity.High,
                "Otro antivirus de este equipo impidió leer el archivo porque lo considera infectado.")],
            "Otro antivirus lo bloqueó.");

    /// <summary>
    /// Null parts are dropped; two non-null parts are joined by one space, and two nulls give null.
    /// </summary>
    private static string? Join(string? a, string? b) =>
        b is null ? a : a is null ? b : a + " " + b;

    private static string? ArchiveNote(ArchiveScanner.Result r) =>
        Join(
            r.Encrypted > 0 ? $"Comprimido con contraseña: {r.Encrypted} archivo(s) de adentro no se pueden revisar." : null,
            r.Incomplete ? "Comprimido muy grande o dañado: se revisó solo una parte." : null);

    /// <summary>
    /// The hash covers all of the content, while engines see at most MaxContentBytes of it and get
    /// no file handle; the public overload passes archives as true and the archive callbacks pass
    /// false, so an entry is not inspected as an archive again. The archive pass also needs memory
    /// backed by an array, otherwise it does not run.
    /// </summary>
    private FileScanResult ScanContent(string name, ReadOnlyMemory<byte> content, bool archives, CancellationToken ct)
    {
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(content.Span));
        var kept = content.Length > _options.MaxContentBytes ? content[.._options.MaxContentBytes] : content;
        var item = new ScanItem
        {
            Path = name,
            Sha256 = sha256,
            Size = content.Length,
            Content = kept,
            Kind = FileClassifier.Classify(name, kept.Span[..Math.Min(kept.Length, 4096)]),
        };

        var findings = new List<Finding>();
        string? errors = null;
        foreach (var engine in engines.Where(e => e.Health.Available))
        {
            ct.ThrowIfCancellationRequested();
            try { findings.AddRange(engine.Scan(item, ct)); }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
            {
                // A failing engine must not stop the others from checking this entry.
                // Its error goes in the note, as for a file on disk.
                errors = $"{errors}{engine.Id}: {e.Message} ";
            }
        }

        string? note = null;
        if (archives && item.Kind == FileKind.Archive && _options.Archives is { } limits
            && MemoryMarshal.TryGetArray(content, out var segment))
        {
            using var stream = new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false);
            var archive = ArchiveScanner.Inspect(stream, name, (n, c, t) => ScanContent(n, c, false, t), limits, ct);
            findings.AddRange(archive.Findings);
            note = ArchiveNote(archive);
        }

        return new FileScanResult(name, FileScanStatus.Scanned, sha256, content.Length, item.Kind, VerdictRules.Combine(findings), findings, Join(errors?.Trim(), note));
    }

    /// <summary>Hashes the whole stream while copying at most <paramref name="keep"/> bytes into <paramref name="content"/>.</summary>
    private static (string Sha256, int Read) ReadAndHash(Stream stream, byte[] content, int keep, ArrayPool<byte> pool, CancellationToken ct)
    {
        // Reads until Read returns 0, hashing every chunk and copying only until keep is reached;
        // for keep 32 MiB and a 40 MiB file read in 1 MiB chunks, the first 32 chunks are copied,
        // the last 8 only hashed, and read ends at 33554432.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var read = 0;
        var chunk = pool.Rent(1024 * 1024);
        try
        {
            int n;
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                hash.AppendData(chunk, 0, n);
                if (read < keep)
                {
                    // take trims the final copy: with keep at 1.5 MiB, the first chunk copies 1
                    // MiB and the second only 0.5 MiB.
                    var take = Math.Min(n, keep - read);
                    Buffer.BlockCopy(chunk, 0, content, read, take);
                    read += take;
                }
            }
        }
        finally
        {
            pool.Return(chunk);
        }
        return (Convert.ToHexStringLower(hash.GetHashAndReset()), read);
    }

    /// <summary>
    /// A skipped file carries a Clean verdict and no findings; only its Status tells it apart from
    /// a file that was scanned and found clean.
    /// </summary>
    private static FileScanResult Skipped(string path, long size, string message) =>
        new(path, FileScanStatus.Skipped, null, size, FileKind.Unknown, Verdict.Clean, Array.Empty<Finding>(), message);
}
