using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Fortress.Engine.Scanning;

namespace Fortress.Defense.Ransomware;

/// <summary>
/// La boveda: copias de los documentos del usuario que sobreviven al cifrado.
///
/// Guarda CONTENIDOS indexados por su SHA-256: dos versiones con los mismos
/// datos comparten un unico objeto en el disco. Conserva varias versiones por
/// ruta y puede restaurar cualquiera de ellas, no solo la inmediata. Al pasar
/// de la cuota borra primero las versiones que no son la ultima de su ruta.
/// </summary>
public sealed class VersionVault : IDisposable
{
    /// <summary>
    /// Carpetas donde no se guardan versiones: los directorios de herramientas
    /// se reproducen con su lockfile y no merecen ocupar la boveda.
    /// </summary>
    static readonly HashSet<string> NoWorthFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".svn", "bin", "obj", "build", "dist",
        ".dart_tool", ".gradle", ".idea", ".vs", ".vscode", "__pycache__",
        "venv", ".venv", "target", "ephemeral", ".pub-cache", "packages",
        ".next", ".nuxt", "out", "Debug", "Release",
    };

    readonly string _objects;
    readonly string _connectionString;
    readonly object _lock = new();
    long? _total;

    public VersionVault(string directory, long quotaBytes, long maxFileBytes = 64L * 1024 * 1024)
    {
        Directory.CreateDirectory(directory);
        _objects = Path.Combine(directory, "objects");
        Directory.CreateDirectory(_objects);
        QuotaBytes = quotaBytes;
        MaxFileBytes = maxFileBytes;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(directory, "indice.db"), Pooling = true,
        }.ToString();
        using var c = Open();
        using var cmd = c.CreateCommand();
        // WAL mode is recorded in the database file, so running it on every start only repeats the
        // setting.
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS versions (
                id     INTEGER PRIMARY KEY AUTOINCREMENT,
                path   TEXT NOT NULL COLLATE NOCASE,
                sha256 TEXT NOT NULL,
                size   INTEGER NOT NULL,
                time   TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_versions_path ON versions(path, id);
            CREATE INDEX IF NOT EXISTS ix_versions_sha ON versions(sha256);
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Cuota en bytes; se puede cambiar en marcha.
    /// </summary>
    public long QuotaBytes { get; set; }

    public long MaxFileBytes { get; }

    /// <summary>
    /// Bytes que ocupan los objetos; se calcula desde el disco la primera vez
    /// y luego se lleva la cuenta.
    /// </summary>
    long Total => _total ??= ObjectsBytes();

    /// <summary>
    /// Si una ruta merece tener versiones guardadas: no es una carpeta de
    /// herramientas (node_modules, .git, bin, obj, build, dist, ephemeral...) y
    /// no es un formato de dato efimero (.json, .xml, .log, .html, .htm).
    /// </summary>
    public static bool Worth(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var ext = Path.GetExtension(path);
        if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xml", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".log", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".html", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".htm", StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (var part in path.Split('\\', '/'))
            if (NoWorthFolders.Contains(part)) return false;
        return true;
    }

    /// <summary>Inicio del bloqueo, o null si no lo hay.</summary>
    public DateTimeOffset? LockdownSince { get; private set; }

    /// <summary>
    /// ¿Protege el bloqueo? Caduca solo a los 30 minutos: un bloqueo olvidado
    /// no deja el equipo sin copias para siempre.
    /// </summary>
    public bool Lockdown =>
        LockdownSince is { } since
            && DateTimeOffset.UtcNow - since < TimeSpan.FromMinutes(30);

    /// <summary>
    /// Only the first start is kept. Repeated alerts during an attack neither extend the 30 minutes
    /// nor move the start.
    /// An expired lockdown counts as none, so a later attack starts a new one.
    /// </summary>
    public void EnterLockdown(DateTimeOffset since) =>
        LockdownSince = Lockdown ? LockdownSince : since;

    /// <summary>
    /// Fin manual del bloqueo.
    /// </summary>
    public void EndLockdown() => LockdownSince = null;

    SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        // The busy timeout applies per connection, so it is set on every connection opened. This
        // lets concurrent writers wait up to 5 s instead of failing at once.
        cmd.CommandText = "PRAGMA busy_timeout = 5000;";
        cmd.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Guarda una copia del contenido si es nuevo para esa ruta. Devuelve si se
    /// guardo.
    /// </summary>
    public bool Store(string path, ReadOnlySpan<byte> content, DateTimeOffset time)
    {
        // During a lockdown nothing is stored, so files being encrypted never become the newest
        // version. Empty content is never stored, and neither is content larger than MaxFileBytes.
        if (Lockdown || content.Length == 0 || content.Length > MaxFileBytes
            || !Worth(path))
            return false;
        // Un archivo roto por dentro no entra en la boveda.
        if (DocumentIntegrity.Check(path, content) == DocumentState.Broken)
            return false;
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        // Si ya es la ultima version de la ruta, no hay nada que guardar.
        lock (_lock)
        {
            using var c = Open();
            // Only the newest version of the path is compared. Content equal to an older version
            // still gets a new row, but it reuses the existing object, so no bytes are added.
            if (Latest(c, path, null)?.Sha256 == sha)
                return false;
            var objFile = ObjectPath(sha);
            // Touching Total first makes it scan the objects folder before the new file exists.
            // Otherwise the first store after start-up would count the new object twice: once in
            // the scan and again in the addition below.
            if (Total is var _ && !File.Exists(objFile))
            {
                // Objeto nuevo: se escribe en un temporal y se renombra.
                Directory.CreateDirectory(Path.GetDirectoryName(objFile)!);
                // The object only appears under its final hash name after the whole content is
                // written. A crash mid-write leaves a .tmp file, never a partial object that would
                // later fail the hash check in Restore.
                var tmp = objFile + ".tmp";
                File.WriteAllBytes(tmp, content.ToArray());
                File.Move(tmp, objFile, overwrite: true);
                _total = Total + content.Length;
            }
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO versions (path, sha256, size, time) "
                + "VALUES ($p, $s, $z, $t);";
            cmd.Parameters.AddWithValue("$p", path);
            cmd.Parameters.AddWithValue("$s", sha);
            cmd.Parameters.AddWithValue("$z", content.Length);
            cmd.Parameters.AddWithValue("$t",
                time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
            EnforceQuota(c);
            return true;
        }
    }

    /// <summary>La version mas reciente de una ruta, o null si no hay.</summary>
    // Con <paramref name="before"/> fija, la mas reciente ANTERIOR a ese
    // instante.
    public VaultVersion? Latest(string path, DateTimeOffset? before = null)
    {
        lock (_lock)
        {
            using var c = Open();
            return Latest(c, path, before);
        }
    }

    static VaultVersion? Latest(SqliteConnection c, string path, DateTimeOffset? before)
    {
        using var cmd = c.CreateCommand();
        // The newest version is chosen by id, the insertion order, not by the stored time. The
        // time filter compares "O" strings in UTC; these have a fixed layout, so text order
        // follows time order.
        cmd.CommandText = "SELECT id, path, sha256, size, time FROM versions "
            + "WHERE path = $p" + (before is null ? "" : " AND time < $b")
            + " ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", path);
        if (before is { } b)
            cmd.Parameters.AddWithValue("$b",
                b.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>
    /// Las rutas bajo <paramref name="under"/> (null = toda la boveda) cuyo
    /// fichero falta o esta roto y que la boveda tiene guardadas: candidatas a
    /// restaurar. Por cada una devuelve la version mas reciente anterior a
    /// <paramref name="before"/> (null = la ultima), hasta <paramref name="limit"/>.
    /// </summary>
    public IReadOnlyList<VaultVersion> RestoreCandidates(string? under, DateTimeOffset? before,
        int limit = 5000)
    {
        var output = new List<VaultVersion>();
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT path FROM versions"
                + (under is null ? "" : " WHERE path LIKE $u ESCAPE '\\'") + ";";
            if (under is not null)
                cmd.Parameters.AddWithValue("$u",
                    under.TrimEnd('\\').Replace("\\", "\\\\", StringComparison.Ordinal)
                          .Replace("%", "\\%", StringComparison.Ordinal)
                          .Replace("_", "\\_", StringComparison.Ordinal) + "\\\\%");
            var paths = new List<string>();
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    paths.Add(r.GetString(0));
            foreach (var path in paths)
            {
                if (output.Count >= limit)
                    break;
                if (!NeedsRestore(path))
                    continue; // el fichero se sostiene solo
                var v = Latest(c, path, before);
                if (v is not null)
                    output.Add(v);
            }
        }
        return output;
    }

    /// <summary>
    /// ¿El fichero no se sostiene solo? Ausente, o roto segun sus primeros
    /// 64 KiB.
    /// </summary>
    static bool NeedsRestore(string path)
    {
        try
        {
            if (!File.Exists(path))
                return true;
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // At most 64 KiB is read, and never more than the file holds. An empty file gives an
            // empty buffer that is still checked.
            var head = new byte[(int)Math.Min(65536, Math.Min(f.Length, int.MaxValue))];
            f.ReadExactly(head);
            return DocumentIntegrity.Check(path, head) == DocumentState.Broken;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that is locked or denied is reported as not needing restore, so it is left
            // untouched.
            return false; // sin poder mirar no se toca
        }
    }

    /// <summary>
    /// Restaura una version en su ruta; el archivo actual, si existe, se
    /// aparta con el nombre .fortress-cifrado. La copia se verifica por su hash
    /// antes de escribirla.
    /// </summary>
    public void Restore(VaultVersion version, IFileAccess access)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(access);
        // A missing object throws here, before the current file is moved away.
        var content = File.ReadAllBytes(ObjectPath(version.Sha256));
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(content)),
                version.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("La copia de respaldo está dañada.");

        if (File.Exists(version.Path))
        {
            var cipher = version.Path + ".fortress-cifrado";
            // The first set-aside name has no number. Later ones start at -2 and count up until a
            // free name is found, so earlier set-aside files are never overwritten.
            for (var i = 2; File.Exists(cipher); i++)
                cipher = $"{version.Path}.fortress-cifrado-{i}";
            access.Move(version.Path, cipher);
        }
        access.CreateNew(version.Path, content);
    }

    /// <summary>
    /// Resumen de la boveda: rutas distintas, versiones, bytes ocupados, cuota
    /// y estado del bloqueo.
    /// </summary>
    public VaultStats Stats()
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(DISTINCT path), COUNT(*) FROM versions;";
            using var r = cmd.ExecuteReader();
            // COUNT with no GROUP BY always returns exactly one row, even on an empty table.
            r.Read();
            return new VaultStats(r.GetInt64(0), r.GetInt64(1), Total, QuotaBytes,
                Lockdown, LockdownSince);
        }
    }

    long ObjectsBytes()
    {
        return new DirectoryInfo(_objects)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length);
    }

    /// <summary>
    /// Hace hueco por debajo de la cuota: primero las versiones que no son la
    /// ultima de su ruta, luego las de rutas que ya no existen y, solo si aun
    /// asi no cabe, las mas viejas.
    /// </summary>
    void EnforceQuota(SqliteConnection c)
    {
        // This runs after the insert, so the vault may be briefly over quota. Each step stops as
        // soon as the total fits.
        if (Total <= QuotaBytes)
            return;
        // 1) Versiones viejas: toda version que no sea la ultima de su ruta.
        DeleteWhile(c, """
            SELECT v.id, v.sha256 FROM versions v
            WHERE v.id <> (SELECT MAX(id) FROM versions w WHERE w.path = v.path)
            ORDER BY v.id LIMIT 200;
            """, null);
        if (Total <= QuotaBytes)
            return;
        // 2) Versiones de rutas cuyo fichero ya no existe.
        DeleteWhile(c, "SELECT id, sha256, path FROM versions ORDER BY id LIMIT 200 OFFSET $o;",
            path => !File.Exists(path));
        if (Total <= QuotaBytes)
            return;
        // 3) Ultimo remedio: lo mas viejo.
        DeleteWhile(c, "SELECT id, sha256 FROM versions ORDER BY id LIMIT 200;", null);
    }

    /// <summary>
    /// Borra lotes de versiones mientras se supere la cuota. Sin
    /// <paramref name="filter"/> toda fila vale; con el, solo las que la
    /// funcion acepte, y <c>$o</c> salta las no aceptadas para avanzar. Un
    /// lote vacio corta el bucle.
    /// Se ejecuta bajo cerrojo (desde Store y Compact).
    /// </summary>
    void DeleteWhile(SqliteConnection c, string sql, Func<string, bool>? filter)
    {
        var skip = 0;
        while (Total > QuotaBytes)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            if (filter is not null)
                cmd.Parameters.AddWithValue("$o", skip);
            var ids = new List<(long Id, string Sha, string? Path)>();
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    ids.Add((r.GetInt64(0), r.GetString(1), r.FieldCount > 2 ? r.GetString(2) : null));
            if (ids.Count == 0)
                break;
            var deleted = 0;
            foreach (var (id, sha, path) in ids)
            {
                // The path column is read only when the query selects it. Only the step-2 query
                // does, and it is the one passed with a filter.
                if (filter is not null && !filter(path!))
                    continue;
                DeleteVersion(c, id, sha);
                deleted++;
                if (Total <= QuotaBytes)
                    return;
            }
            if (filter is not null)
                skip += ids.Count - deleted; // los no borrados se saltan en el siguiente lote
        }
    }

    void DeleteVersion(SqliteConnection c, long id, string sha,
        SqliteTransaction? tx = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM versions WHERE id = $id; "
            + "SELECT COUNT(*) FROM versions WHERE sha256 = $s;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$s", sha);
        // The object file is shared by every version with the same hash. It is removed only when
        // the deleted row was the last one pointing at it.
        if ((long)cmd.ExecuteScalar()! == 0)
        {
            var objFile = ObjectPath(sha);
            if (File.Exists(objFile))
            {
                var len = new FileInfo(objFile).Length;
                File.Delete(objFile);
                _total = Total - len;
            }
        }
    }

    /// <summary>
    /// Borra las versiones de rutas que no merecen guardarse y vuelve a aplicar
    /// la cuota, bajo cerrojo. Devuelve cuantas versiones borro.
    /// </summary>
    public int Compact()
    {
        var removed = 0;
        lock (_lock)
        {
            using var c = Open();
            var rows = new List<(long Id, string Sha, string Path)>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id, sha256, path FROM versions;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    rows.Add((r.GetInt64(0), r.GetString(1), r.GetString(2)));
            }
            // The removals for unworthy paths are committed together. Objects are deleted from
            // disk as each row goes, regardless of the commit.
            using (var tx = c.BeginTransaction())
            {
                foreach (var (id, sha, path) in rows)
                    if (!Worth(path))
                    {
                        DeleteVersion(c, id, sha, tx);
                        removed++;
                    }
                tx.Commit();
            }
            // Rows left after dropping unworthy paths. Comparing this with the final count gives
            // how many the quota pass deleted. For example, 100 rows with 10 unworthy leaves k =
            // 90; if 80 remain afterwards, 10 more go on top of the 10 already counted.
            var k = rows.Count - removed;
            EnforceQuota(c);
            using var countCommand = c.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM versions;";
            removed += k - (int)(long)countCommand.ExecuteScalar()!;
        }
        return removed;
    }

    /// <summary>
    /// The first two hex characters of the hash spread objects over at most 256 subfolders.
    /// </summary>
    string ObjectPath(string sha) =>
        Path.Combine(_objects, sha[..2], sha);

    static VaultVersion Read(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3),
        DateTimeOffset.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

    public void Dispose()
    {
        // La conexion se abre y cierra por operacion; al terminar se vacian
        // los pools.
        SqliteConnection.ClearAllPools();
    }
}
