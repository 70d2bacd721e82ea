/*
 * Moves files into an encrypted quarantine and manages them afterwards. Quarantine reads a file
 * through IFileAccess, checks its SHA-256 against the scanned hash, and writes an AES-GCM copy
 * under a random name in Directory. It then removes the original and records a 'held' row.
 * Restore, Rescan, Delete and Purge find held rows through List or Get, locate the copy through
 * StoreFile and decrypt it with ReadEncrypted. Finish marks the row's final state and deletes the
 * copy. All encryption and decryption share the single key loaded in the constructor.
 */
using System.Globalization;
using System.Security.Cryptography;
using Fortress.Contracts;
using Fortress.Core.Storage;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Quarantine;

/// <summary>
/// Quarantine store: infected files are not deleted, they are moved into the store
/// as AES-256-GCM cipher text under a DPAPI-protected key, with a metadata row in the database.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class QuarantineStore
{
    /// <summary>Largest file that can be quarantined: 512 MiB.</summary>
    public const long MaxBytes = 536_870_912L;

    /// <summary>
    /// Written as the header of every store file and also passed as GCM associated data, so a
    /// changed header fails authentication as well as the prefix check.
    /// </summary>
    private static readonly byte[] Magic = "F360Q1"u8.ToArray();

    private readonly FortressDatabase _database;
    private readonly ILogger<QuarantineStore> _logger;
    /// <summary>
    /// 32-byte AES key held for the object's lifetime; every store file depends on it, so losing
    /// the key file makes existing copies unreadable.
    /// </summary>
    private readonly byte[] _key;

    public QuarantineStore(FortressPaths paths, FortressDatabase database, ILogger<QuarantineStore> logger, bool machineScope)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _database = database;
        _logger = logger;
        Directory = Path.Combine(paths.Root, "quarantine");
        System.IO.Directory.CreateDirectory(Directory);
        _key = LoadOrCreateKey(Path.Combine(Directory, "llave.dpapi"),
            machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
    }

    public string Directory { get; }

    /// <summary>
    /// The same entropy bytes are used for Protect and Unprotect. If the key file exists but cannot
    /// be unprotected, the exception leaves the constructor and no new key replaces it.
    /// </summary>
    private static byte[] LoadOrCreateKey(string file, DataProtectionScope scope) =>
        File.Exists(file)
            ? ProtectedData.Unprotect(File.ReadAllBytes(file), "Fortress360.Quarantine"u8.ToArray(), scope)
            : WriteNewKey(file, scope);

    private static byte[] WriteNewKey(string file, DataProtectionScope scope)
    {
        // 32 random bytes select AES-256.
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(file, ProtectedData.Protect(key, "Fortress360.Quarantine"u8.ToArray(), scope));
        return key;
    }

    /// <summary>Quarantine a file: read it, encrypt it into the store, remove the original.</summary>
    public long Quarantine(string path, string expectedSha256, string threat, IFileAccess access,
        string userSid, long? jobId = null, long? detectionId = null, string source = "scan")
    {
        ArgumentNullException.ThrowIfNull(access);

        byte[] content;
        try
        {
            using var stream = access.OpenRead(path);
            // Size is checked before allocating the buffer. The message divides by 1 MiB as an
            // integer, so a 600 MiB file (629,145,600 bytes) reads 600 MB.
            if (stream.Length > MaxBytes)
                throw new QuarantineException($"Es demasiado grande para la cuarentena ({stream.Length / 1048576L} MB).", null);
            content = new byte[stream.Length];
            // If the file shrinks while being read, ReadExactly throws EndOfStreamException, an
            // IOException, which the catch below wraps. The oversize QuarantineException is not
            // caught there and passes through unchanged.
            stream.ReadExactly(content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new QuarantineException(ex is UnauthorizedAccessException
                ? "No tienes permiso para mover este archivo."
                : "No se pudo leer: " + ex.Message, ex);
        }

        // Hashes the bytes actually read, so the stored copy is exactly the content that was
        // scanned. The comparison ignores case because the caller's hex may be upper-case.
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        if (!string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new QuarantineException("El archivo cambió desde que se analizó: vuelve a analizarlo.", null);

        // "N" format gives 32 lowercase hex digits, plus ".fq" making 35 characters, which is the
        // shape StoreFile accepts.
        var storeName = Guid.NewGuid().ToString("N") + ".fq";
        var storePath = Path.Combine(Directory, storeName);
        // The encrypted copy is written and flushed before the original is touched, so a copy
        // exists at every point.
        WriteEncrypted(storePath, content);

        try
        {
            access.Delete(path);
            // A delete that returns without removing the file is turned into an IOException so the
            // same rollback runs.
            if (StillExists(path, access))
                throw new IOException("El archivo sigue en su lugar.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rolls back only the store copy; the original was never removed on this path.
            File.Delete(storePath);
            throw new QuarantineException(ex is UnauthorizedAccessException
                ? "No tienes permiso para mover este archivo (puede necesitar un administrador)."
                : "No se pudo mover: " + ex.Message, ex);
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Both timestamps get the same instant. last_insert_rowid in the same command returns the
        // new row's id.
        command.CommandText = """
            INSERT INTO quarantine (original_path, sha256, threat, size, store_file, user_sid, job_id, detection_id, state, quarantined_at, changed_at, source)
            VALUES ($p, $h, $t, $s, $f, $u, $j, $d, 'held', $now, $now, $src);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$p", path);
        command.Parameters.AddWithValue("$h", sha);
        command.Parameters.AddWithValue("$t", threat);
        command.Parameters.AddWithValue("$s", (long)content.Length);
        command.Parameters.AddWithValue("$f", storeName);
        command.Parameters.AddWithValue("$u", userSid);
        // Absent job and detection ids are stored as SQL NULL.
        command.Parameters.AddWithValue("$j", (object?)jobId ?? DBNull.Value);
        command.Parameters.AddWithValue("$d", (object?)detectionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", FortressDatabase.Now());
        command.Parameters.AddWithValue("$src", source);
        long id;
        try { id = (long)command.ExecuteScalar()!; }
        catch (SqliteException ex)
        {
            // The original is put back and the store copy dropped, so a failed insert loses nothing.
            access.CreateNew(path, content);
            File.Delete(storePath);
            throw new QuarantineException("No se pudo registrar en la cuarentena: " + ex.Message, ex);
        }
        _logger.LogInformation("Cuarentena {Id}: {Threat} ({Sha})", id, threat, sha);
        return id;
    }

    /// <summary>
    /// With no SID, every held row is returned. With a SID, that user's rows plus rows owned by
    /// S-1-1-0 (the well-known Everyone SID) are returned. Newest ids come first.
    /// </summary>
    public IReadOnlyList<(QuarantineItem Item, string UserSid)> List(string? userSid = null)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, original_path, sha256, threat, size, quarantined_at, job_id, user_sid, source, rescan_verdict, rescan_at FROM quarantine WHERE state = 'held'"
            + (userSid == null ? "" : " AND (user_sid = $u OR user_sid = 'S-1-1-0')")
            + " ORDER BY id DESC;";
        if (userSid != null)
            command.Parameters.AddWithValue("$u", userSid);

        using var reader = command.ExecuteReader();
        var items = new List<(QuarantineItem Item, string UserSid)>();
        while (reader.Read())
        {
            // user_sid (column 7) goes into the tuple's second slot. Columns 8–10 fill source and
            // the optional rescan fields, and timestamp text is parsed in round-trip form.
            items.Add((new QuarantineItem(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.IsDBNull(6) ? null : reader.GetInt64(6),
                reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10)
                    ? null
                    : DateTimeOffset.Parse(reader.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)),
                reader.GetString(7)));
        }
        return items;
    }

    /// <summary>
    /// Loads every held row and filters in memory. The nullable cast makes a missing or no longer
    /// held id yield null instead of a default tuple.
    /// </summary>
    public (QuarantineItem Item, string UserSid)? Get(long id) =>
        List(null).Cast<(QuarantineItem Item, string UserSid)?>().FirstOrDefault(x => x!.Value.Item.Id == id);

    /// <summary>Restore into ‘folder’, or its original directory. Verifies the hash first.</summary>
    public void Restore(long id, IFileAccess access, string? folder = null)
    {
        ArgumentNullException.ThrowIfNull(access);
        var entry = Get(id) ?? throw new QuarantineException("Ese elemento ya no está en cuarentena.", null);
        var item = entry.Item;

        // GCM authentication rejects altered bytes; the hash comparison further requires the
        // plaintext to match the hash recorded at quarantine time.
        var content = ReadEncrypted(Path.Combine(Directory, StoreFile(id)));
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(content)), item.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new QuarantineException("La copia en cuarentena está dañada: no se restaura.", null);

        // With a folder, only the file name is kept: folder D:\x and original C:\a\b.exe give
        // D:\x\b.exe.
        var target = folder == null ? item.OriginalPath : Path.Combine(folder, Path.GetFileName(item.OriginalPath));
        try
        {
            access.CreateNew(target, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File.Exists is checked only after the failure, to tell an existing target apart from
            // other IO errors.
            throw new QuarantineException(
                ex is UnauthorizedAccessException ? "No tienes permiso para escribir en esa carpeta."
                : File.Exists(target) ? "Ya hay otro archivo con ese nombre en esa carpeta."
                : "No se pudo restaurar: " + ex.Message, ex);
        }
        // The row is closed and the copy deleted only after the restored file was written.
        Finish(id, "restored");
    }

    /// <summary>Decrypt to memory and re-scan: clean / suspicious / malicious.</summary>
    public string Rescan(long id, FileScanner scanner)
    {
        ArgumentNullException.ThrowIfNull(scanner);
        var entry = Get(id) ?? throw new QuarantineException("Ese elemento ya no está en cuarentena.", null);
        var item = entry.Item;

        var content = ReadEncrypted(Path.Combine(Directory, StoreFile(id)));
        // Scans in memory under the original file name. Any verdict other than Suspicious or
        // Malicious is recorded as "clean".
        var verdict = scanner.ScanContent(Path.GetFileName(item.OriginalPath), content, CancellationToken.None).Verdict switch
        {
            Verdict.Suspicious => "suspicious",
            Verdict.Malicious => "malicious",
            _ => "clean",
        };

        // Only the rescan columns change; the item stays held.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE quarantine SET rescan_verdict = $v, rescan_at = $t WHERE id = $id;";
        command.Parameters.AddWithValue("$v", verdict);
        command.Parameters.AddWithValue("$t", FortressDatabase.Now());
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        return verdict;
    }

    /// <summary>Retention: older than ‘maxDays’ or over ‘maxBytes’, oldest first.</summary>
    public int Purge(int maxDays, long maxBytes)
    {
        // Oldest first, so the size limit evicts the oldest items first. total starts as the size
        // of all held items.
        var items = List(null).Select(x => x.Item).OrderBy(i => i.QuarantinedAt).ToList();
        var removed = 0;
        var total = items.Sum(i => i.Size);
        foreach (var item in items)
        {
            // Each item goes if it is too old or the running total is still over the limit. With
            // maxBytes 100 and sizes 60, 50, 30 (total 140), the 60 is removed, leaving 80. The
            // others are then removed only for age.
            if (DateTimeOffset.UtcNow - item.QuarantinedAt > TimeSpan.FromDays(maxDays) || total > maxBytes)
            {
                Finish(item.Id, "deleted");
                total -= item.Size;
                removed++;
            }
        }
        if (removed > 0)
            _logger.LogInformation("Retención de la cuarentena: {Count} elemento(s) eliminado(s)", removed);
        return removed;
    }

    public void Delete(long id)
    {
        // Only held items can be deleted; the row is kept with state "deleted".
        if (Get(id) == null)
            throw new QuarantineException("Ese elemento ya no está en cuarentena.", null);
        Finish(id, "deleted");
    }

    private void Finish(long id, string state)
    {
        // StoreFile runs first, so an invalid or missing record throws before the state changes.
        var storePath = Path.Combine(Directory, StoreFile(id));
        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE quarantine SET state = $s, changed_at = $t WHERE id = $id;";
            command.Parameters.AddWithValue("$s", state);
            command.Parameters.AddWithValue("$t", FortressDatabase.Now());
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
        // File.Delete does not throw when the file is already gone, so a missing copy still lets
        // the row close.
        File.Delete(storePath);
        _logger.LogInformation("Cuarentena {Id}: {State}", id, state);
    }

    private string StoreFile(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT store_file FROM quarantine WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        var name = command.ExecuteScalar() as string ?? throw new QuarantineException("No existe ese elemento.", null);
        // Exactly 32 lowercase hex digits plus ".fq" means the stored name holds no separators or
        // "..", so Path.Combine stays inside Directory.
        if (name.Length != 35 || !name.EndsWith(".fq", StringComparison.Ordinal) || !name[..32].All(char.IsAsciiHexDigitLower))
            throw new QuarantineException("Registro de cuarentena inválido.", null);
        return name;
    }

    private void WriteEncrypted(string file, byte[] content)
    {
        // A fresh random 12-byte nonce per file keeps nonces distinct under the shared key; the
        // tag is 16 bytes.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[content.Length];
        using (var aes = new AesGcm(_key, 16))
            aes.Encrypt(nonce, content, cipher, tag, Magic);

        // Layout is magic (6) | nonce (12) | tag (16) | cipher, so a 1,000-byte file becomes 1,034
        // bytes. CreateNew refuses an existing name, and WriteThrough with Flush(true) pushes the
        // data to disk before the original is deleted.
        using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(Magic);
        stream.Write(nonce);
        stream.Write(tag);
        stream.Write(cipher);
        stream.Flush(true);
    }

    private byte[] ReadEncrypted(string file)
    {
        var data = File.ReadAllBytes(file);
        // 28 is nonce plus tag, so the shortest valid file is 34 bytes, which holds empty content.
        if (data.Length < Magic.Length + 28 || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new QuarantineException("La copia en cuarentena está dañada.", null);

        var nonce = data.AsSpan(Magic.Length, 12);
        var tag = data.AsSpan(Magic.Length + 12, 16);
        var cipher = data.AsSpan(Magic.Length + 28);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(_key, 16);
            // A wrong key, altered bytes or a different header all surface as a tag mismatch.
            aes.Decrypt(nonce, cipher, tag, plain, Magic);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new QuarantineException("La copia en cuarentena fue alterada: no se restaura.", ex);
        }
        return plain;
    }

    /// <summary>
    /// Only not-found exceptions mean the file is gone; any other exception propagates to
    /// Quarantine's catch.
    /// </summary>
    private static bool StillExists(string path, IFileAccess access)
    {
        try
        {
            access.GetAttributes(path);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }
}
