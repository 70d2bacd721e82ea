using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Fortress.Core.Storage;

/// <summary>
/// Base de datos SQLite del servicio. Toda la I/O es síncrona a elección deliberada: las
/// operaciones son rápidas (bases pequeñas, WAL en almacenamiento local) y se abre una conexión por
/// operación.
/// Cada conexión configura la seguridad ante caídas (synchronous=FULL) y un tiempo de espera.
/// </summary>
public sealed class FortressDatabase
{
    /// <summary>
    /// Migraciones en orden. No se edita ni se reordena ninguna ya aplicada: para cambiar el esquema
    /// se añade una nueva entrada.
    /// </summary>
    internal static readonly IReadOnlyList<string> Migrations =
    [
        """
        CREATE TABLE IF NOT EXISTS service_events (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp TEXT    NOT NULL,
            level     TEXT    NOT NULL CHECK (level IN ('info','warning','error')),
            category  TEXT    NOT NULL,
            message   TEXT    NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_service_events_timestamp ON service_events(timestamp);
        CREATE TABLE IF NOT EXISTS settings (
            key        TEXT PRIMARY KEY,
            value      TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        """,
        // ---- Firmas de malware conocidas --------------------------------------------------------
        //
        // SHA-256 de los ficheros conocidamente maliciosos. Viven en la base y no en código
        // para poder ampliarse después sin reinstalar.
        //
        // Nace escrita solo con el fichero de prueba EICAR: es inofensivo a posta (el formato
        // estándar de la industria para comprobar un antivirus sin correr malware real) y da una
        // prueba determinista de extremo a extremo.
        """
        CREATE TABLE IF NOT EXISTS signatures (
            sha256   TEXT PRIMARY KEY CHECK (length(sha256) = 64),
            threat   TEXT NOT NULL,
            source   TEXT NOT NULL,
            added_at TEXT NOT NULL
        );
        INSERT OR IGNORE INTO signatures (sha256, threat, source, added_at) VALUES
            ('275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f', 'EICAR-Test-File (archivo de prueba, inofensivo)', 'eicar.org', '2026-11-15T00:00:00Z');
        CREATE TABLE IF NOT EXISTS allowlist (
            sha256   TEXT PRIMARY KEY,
            reason   TEXT NOT NULL,
            user_sid TEXT NOT NULL,
            added_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS scan_jobs (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            label         TEXT NOT NULL,
            state         TEXT NOT NULL,
            paths_json    TEXT NOT NULL,
            user_sid      TEXT NOT NULL,
            started_at    TEXT NOT NULL,
            finished_at   TEXT,
            files_scanned INTEGER NOT NULL DEFAULT 0,
            bytes_scanned INTEGER NOT NULL DEFAULT 0,
            files_skipped INTEGER NOT NULL DEFAULT 0,
            suspicious    INTEGER NOT NULL DEFAULT 0,
            malicious     INTEGER NOT NULL DEFAULT 0,
            message       TEXT
        );
        CREATE TABLE IF NOT EXISTS detections (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            job_id         INTEGER NOT NULL REFERENCES scan_jobs(id),
            path           TEXT NOT NULL,
            sha256         TEXT,
            verdict        TEXT NOT NULL,
            severity       TEXT NOT NULL,
            threat         TEXT NOT NULL,
            engines        TEXT NOT NULL,
            detail         TEXT NOT NULL,
            action         TEXT NOT NULL,
            action_message TEXT,
            created_at     TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_detections_job ON detections(job_id);
        CREATE TABLE IF NOT EXISTS quarantine (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            original_path  TEXT NOT NULL,
            sha256         TEXT NOT NULL,
            threat         TEXT NOT NULL,
            size           INTEGER NOT NULL,
            store_file     TEXT NOT NULL,
            user_sid       TEXT NOT NULL,
            job_id         INTEGER,
            detection_id   INTEGER,
            state          TEXT NOT NULL CHECK (state IN ('held','restored','deleted')),
            quarantined_at TEXT NOT NULL,
            changed_at     TEXT NOT NULL
        );
        """,
        // Incidencias: un incidente parte de un proceso raíz y agrupa sus elementos.
        """
        CREATE TABLE IF NOT EXISTS incidents (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            root_name  TEXT NOT NULL,
            root_pid   INTEGER NOT NULL,
            verdict    TEXT NOT NULL,
            severity   TEXT NOT NULL,
            opened_at  TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS incident_items (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            incident_id INTEGER NOT NULL REFERENCES incidents(id),
            kind        TEXT NOT NULL,
            title       TEXT NOT NULL,
            verdict     TEXT NOT NULL,
            severity    TEXT NOT NULL,
            pid         INTEGER NOT NULL,
            path        TEXT,
            detail      TEXT NOT NULL,
            action      TEXT NOT NULL,
            time        TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_incident_items_incident ON incident_items(incident_id);
        """,
        // Cortafuegos: reglas manuales por IP y por app.
        //
        // Cuarentena: origen del aislamiento (con valor por defecto 'scan') y resultado del
        // reanálisis posterior.
        """
        CREATE TABLE IF NOT EXISTS firewall_rules (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            kind       TEXT NOT NULL CHECK (kind IN ('ip','app')),
            value      TEXT NOT NULL,
            reason     TEXT NOT NULL,
            created_by TEXT NOT NULL,
            created_at TEXT NOT NULL,
            UNIQUE (kind, value)
        );
        ALTER TABLE quarantine ADD COLUMN source TEXT NOT NULL DEFAULT 'scan';
        ALTER TABLE quarantine ADD COLUMN rescan_verdict TEXT;
        ALTER TABLE quarantine ADD COLUMN rescan_at TEXT;
        """,
    ];

    private readonly ILogger<FortressDatabase> _logger;
    private readonly string _connectionString;

    public FortressDatabase(FortressPaths paths, ILogger<FortressDatabase> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _logger = logger;
        FilePath = paths.DatabaseFile;
        // DefaultTimeout is in seconds and bounds command execution; busy_timeout below bounds
        // waiting on locks.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 5,
        }.ToString();
    }

    public string FilePath { get; }

    /// <summary>Versión de esquema aplicada (0 = sin migrar).</summary>
    public int SchemaVersion { get; private set; }

    /// <summary>Modo de journal reportado por SQLite (debe ser "wal").</summary>
    public string JournalMode { get; private set; } = "";

    /// <summary>Resultado de la última comprobación de integridad.</summary>
    public bool Healthy { get; private set; }

    /// <summary>Cuándo se revisó la integridad de la base.</summary>
    public DateTimeOffset? IntegrityCheckedAt { get; private set; }

    /// <summary>
    /// Si al arrancar se encontró la base dañada y se apartó para empezar de cero (con su copia en
    /// <c>.danada-AAAAmmddHHmmss</c> junto a ella). Es informativo, no un error.
    /// </summary>
    public bool RecoveredFromCorruption { get; private set; }

    /// <summary>Abre una conexión ya configurada (tiempo de espera, claves foráneas, synchronous=FULL).
    /// Quien la pide es responsable de cerrarla.</summary>
    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        try
        {
            using var pragma = connection.CreateCommand();
            // busy_timeout como guarda: en WAL prácticamente no hay contención de escritura.
            pragma.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA foreign_keys = ON; PRAGMA synchronous = FULL;";
            pragma.ExecuteNonQuery();
        }
        catch
        {
            // Si la configuración falla, la conexión se cierra aquí: nadie más la tiene.
            connection.Dispose();
            throw;
        }
        return connection;
    }

    /// <summary>
    /// Prepara la base: crea el directorio si falta, activa WAL y aplica migraciones pendientes.
    /// </summary>
    public void Initialize()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

        // Una base que ya existe pero no se puede leer es un estado de disco malo, no un error del
        // servicio: mantenerla tal cual dejaría al endpoint sin protección hasta que alguien entrara
        // a mano. Se aparta y se sigue de cero.
        if (File.Exists(FilePath) && !PassesIntegrityCheck())
        {
            SetAsideCorruptDatabase();
        }

        using var connection = OpenConnection();

        JournalMode = Scalar(connection, "PRAGMA journal_mode = WAL;") ?? "";

        Execute(connection, "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, applied_at TEXT NOT NULL);");
        var applied = int.Parse(
            Scalar(connection, "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;") ?? "0",
            CultureInfo.InvariantCulture);

        // A database written by a newer service is refused rather than run with a schema this code
        // does not know.
        if (applied > Migrations.Count)
        {
            throw new InvalidOperationException(
                $"La base tiene el esquema {applied}, más nuevo que el de este servicio ({Migrations.Count}).");
        }

        // Each migration commits with its version row, so a failure leaves earlier ones applied
        // and retries from the failed one on next start.
        for (var v = applied + 1; v <= Migrations.Count; v++)
        {
            using var tx = connection.BeginTransaction();
            Execute(connection, Migrations[v - 1], tx);
            // Only an integer and the round-trip timestamp are interpolated, neither containing
            // quotes.
            Execute(connection, $"INSERT INTO schema_migrations (version, applied_at) VALUES ({v}, '{Now()}');", tx);
            tx.Commit();
            _logger.LogInformation("Migración {Version} aplicada", v);
        }

        // Set only after every pending migration committed; an exception above leaves it at 0.
        SchemaVersion = Migrations.Count;
        IntegrityCheckedAt = DateTimeOffset.UtcNow;
        // integrity_check returns "ok" as its single row when sound; any other first row marks the
        // database unhealthy.
        Healthy = string.Equals(Scalar(connection, "PRAGMA integrity_check;"), "ok", StringComparison.Ordinal);
    }

    /// <summary>Tamaño total de los ficheros de la base (incluidos WAL y shm).</summary>
    public long SizeBytes()
    {
        long total = 0;
        // WAL mode keeps pending writes in -wal and the index in -shm, so the main file alone
        // understates the size.
        foreach (var path in new[] { FilePath, FilePath + "-wal", FilePath + "-shm" })
        {
            if (File.Exists(path))
            {
                total += new FileInfo(path).Length;
            }
        }

        return total;
    }

    /// <summary>
    /// The "O" format is ISO 8601 with a fixed width in UTC, so these strings sort in time order as
    /// text.
    /// </summary>
    internal static string Now() =>
        DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// La única comprobación en la que se confía para decidir que la base está rota.
    /// </summary>
    private bool PassesIntegrityCheck()
    {
        try
        {
            using var connection = OpenConnection();
            return string.Equals(Scalar(connection, "PRAGMA integrity_check;"), "ok", StringComparison.Ordinal);
        }
        catch (SqliteException ex)
        {
            // Ni siquiera abre como base de datos (fichero aplastado, disco con error): es el
            // mismo caso que un integrity_check que no termina bien.
            _logger.LogError(ex, "La base no se pudo abrir para revisarla");
            return false;
        }
        finally
        {
            // Sin esto la conexión abierta tiene el fichero tomado y no se puede apartar más abajo.
            SqliteConnection.ClearAllPools();
        }
    }

    private void SetAsideCorruptDatabase()
    {
        // Second resolution; two set-asides in the same second would collide on File.Move, which
        // then throws.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // The -wal and -shm files are moved with the main file so a fresh database never replays a
        // stale WAL from the damaged one.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = FilePath + suffix;
            if (File.Exists(path))
            {
                // Nunca se borra: la base dañada puede traer la última cuarentena intacta.
                File.Move(path, FilePath + ".danada-" + stamp + suffix);
            }
        }

        RecoveredFromCorruption = true;
        _logger.LogError(
            "La base estaba dañada: se apartó como fortress.db.danada-{Stamp} y se creó una nueva",
            stamp);
    }

    private static void Execute(SqliteConnection c, string sql, SqliteTransaction? tx = null)
    {
        using var command = c.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static string? Scalar(SqliteConnection c, string sql)
    {
        using var command = c.CreateCommand();
        command.CommandText = sql;
        // Convert.ToString turns a null or DBNull result into an empty string.
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
