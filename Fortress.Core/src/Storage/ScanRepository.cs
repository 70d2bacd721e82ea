/*
 * Stores scan jobs and their detections, with each method opening and disposing its own connection
 * from FortressDatabase. CreateJob creates a job in the queued state, UpdateJob overwrites its
 * counters and state, and AddDetection attaches detections to it by job id, which
 * SetDetectionAction can later change. At startup, CloseInterruptedJobs turns leftover queued or
 * running jobs into failed ones. Reads go through ReadJobs and ReadDetection, and GetJob and
 * GetDetection also return the owning user SID so callers can compare it with the requester.
 */
using System.Globalization;
using System.Text.Json;
using Fortress.Contracts;
using Microsoft.Data.Sqlite;

namespace Fortress.Core.Storage;

/// <summary>
/// Persistencia del análisis y sus detecciones. Es la única capa que conoce el esquema
/// de scan_jobs / detections.
/// </summary>
public sealed class ScanRepository
{
    private readonly FortressDatabase _database;

    public ScanRepository(FortressDatabase database)
    {
        _database = database;
    }

    /// <summary>Crea el registro del análisis (estado queued) y devuelve su identificador.</summary>
    public long CreateJob(string label, IReadOnlyList<string> paths, string userSid)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The SELECT runs on the same connection right after the INSERT, so last_insert_rowid
        // yields this row's id, and ExecuteScalar returns that value as a long.
        cmd.CommandText =
            """
            INSERT INTO scan_jobs (label, state, paths_json, user_sid, started_at) VALUES ($l, $s, $p, $u, $t);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$l", label);
        cmd.Parameters.AddWithValue("$s", "queued");
        // The path list is stored as JSON text and decoded by ReadJobs with the same serializer
        // context.
        cmd.Parameters.AddWithValue("$p",
            JsonSerializer.Serialize(paths.ToList(), ScanJsonContext.Default.ListString));
        cmd.Parameters.AddWithValue("$u", userSid);
        cmd.Parameters.AddWithValue("$t", FortressDatabase.Now());
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Actualiza el progreso del análisis (contadores y, al llegar a un estado
    /// terminal, la marca de fin).</summary>
    public void UpdateJob(long id, string state, long files, long bytes, long skipped,
        int suspicious, int malicious, string? message, bool finished)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Counters are overwritten, not added to, so callers pass running totals. finished_at
        // changes only when $fin is true; otherwise the CASE keeps its current value, which is
        // NULL for a running job.
        cmd.CommandText =
            """
            UPDATE scan_jobs SET state = $s, files_scanned = $f, bytes_scanned = $b, files_skipped = $k, suspicious = $su,
                malicious = $m, message = $msg, finished_at = CASE WHEN $fin THEN $t ELSE finished_at END
            WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$s", state);
        cmd.Parameters.AddWithValue("$f", files);
        cmd.Parameters.AddWithValue("$b", bytes);
        cmd.Parameters.AddWithValue("$k", skipped);
        cmd.Parameters.AddWithValue("$su", suspicious);
        cmd.Parameters.AddWithValue("$m", malicious);
        cmd.Parameters.AddWithValue("$msg", (object?)message ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fin", finished);
        // The time is bound on every call but is written only when finished is true.
        cmd.Parameters.AddWithValue("$t", FortressDatabase.Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Al arrancar: los análisis que seguían en cola o en curso cuando el servicio se paró
    /// no vuelven por sí solos — se marcan como fallidos para no dejarlos colgados
    /// para siempre.
    /// </summary>
    public int CloseInterruptedJobs()
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Conserva los contadores que tuviera: el historial debe reflejar lo hecho.
        cmd.CommandText =
            "UPDATE scan_jobs SET state = $f, finished_at = $t, message = 'El servicio se detuvo durante el análisis.' WHERE state IN ($q, $r);";
        cmd.Parameters.AddWithValue("$f", "failed");
        cmd.Parameters.AddWithValue("$t", FortressDatabase.Now());
        cmd.Parameters.AddWithValue("$q", "queued");
        cmd.Parameters.AddWithValue("$r", "running");
        // Returns the number of jobs closed, or 0 when none were left queued or running.
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Guarda una detección del análisis y devuelve su identificador.</summary>
    public long AddDetection(long jobId, DetectionInfo d)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO detections (job_id, path, sha256, verdict, severity, threat, engines, detail, action, action_message, created_at)
            VALUES ($j, $p, $h, $v, $s, $t, $e, $d, $a, $am, $c);
            SELECT last_insert_rowid();
            """;
        // OpenConnection turns on foreign_keys, so a jobId with no scan_jobs row makes this insert
        // fail.
        cmd.Parameters.AddWithValue("$j", jobId);
        cmd.Parameters.AddWithValue("$p", d.Path);
        // A null hash or action message is stored as SQL NULL, which ReadDetection maps back to
        // null.
        cmd.Parameters.AddWithValue("$h", (object?)d.Sha256 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$v", d.Verdict);
        cmd.Parameters.AddWithValue("$s", d.Severity);
        cmd.Parameters.AddWithValue("$t", d.Threat);
        cmd.Parameters.AddWithValue("$e", d.Engines);
        cmd.Parameters.AddWithValue("$d", d.Detail);
        cmd.Parameters.AddWithValue("$a", d.Action);
        cmd.Parameters.AddWithValue("$am", (object?)d.ActionMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c", FortressDatabase.Now());
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Actualiza la acción y el detalle de una detección (aislada, fallo del aislamiento...).</summary>
    public void SetDetectionAction(long detectionId, string action, string? message)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // An id that matches no row updates nothing and raises no error.
        cmd.CommandText = "UPDATE detections SET action = $a, action_message = $m WHERE id = $id;";
        cmd.Parameters.AddWithValue("$a", action);
        cmd.Parameters.AddWithValue("$m", (object?)message ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", detectionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Una detección por su identificador, con el usuario propietario de su análisis.</summary>
    public (DetectionInfo Detection, long JobId, string UserSid)? GetDetection(long id)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Columns 0 to 9 follow the order ReadDetection expects; 10 and 11 are the job id and
        // owner, read after it. Because of the inner join, a detection whose job row is missing
        // also yields null.
        cmd.CommandText =
            "SELECT d.id, d.path, d.sha256, d.verdict, d.severity, d.threat, d.engines, d.detail, d.action, d.action_message, d.job_id, j.user_sid " +
            "FROM detections d JOIN scan_jobs j ON j.id = d.job_id WHERE d.id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return (ReadDetection(reader), reader.GetInt64(10), reader.GetString(11));
    }

    /// <summary>Un análisis por su identificador, con el usuario que lo pidió.</summary>
    public (ScanJobInfo Job, string UserSid)? GetJob(long id)
    {
        using var connection = _database.OpenConnection();
        // Passes limit 1 and keeps the default withDetections, so the single job comes back with
        // its detections loaded.
        var jobs = ReadJobs(connection, "WHERE id = $id", c => { c.Parameters.AddWithValue("$id", id); }, 1);
        return jobs.Count == 0 ? null : jobs[0];
    }

    /// <summary>
    /// Historial de análisis, sin sus detecciones.
    /// De todos los usuarios si <paramref name="userSid"/> es null; si no, solo los del usuario indicado.
    /// </summary>
    public IReadOnlyList<ScanJobInfo> History(string? userSid, int limit)
    {
        using var connection = _database.OpenConnection();
        // An empty filter when userSid is null returns every user's jobs. The limit is clamped to
        // 1..200, so 0 becomes 1 and 1000 becomes 200.
        return ReadJobs(connection, userSid is null ? "" : "WHERE user_sid = $u",
            c => { if (userSid is not null) { c.Parameters.AddWithValue("$u", userSid); } },
            Math.Clamp(limit, 1, 200), withDetections: false).Select(j => j.Job).ToList();
    }

    /// <summary>
    /// Runs one query for the jobs, newest id first, and then, unless withDetections is false, one
    /// detections query per job. The where text must use only parameter names that bind adds.
    /// </summary>
    private static List<(ScanJobInfo Job, string UserSid)> ReadJobs(
        SqliteConnection c, string where, Action<SqliteCommand> bind, int limit, bool withDetections = true)
    {
        var jobs = new List<(ScanJobInfo Job, string UserSid)>();
        using (var cmd = c.CreateCommand())
        {
            // The filter text and the integer limit are spliced into the SQL, while values go in
            // as parameters through bind.
            cmd.CommandText =
                $"SELECT id, label, state, paths_json, started_at, finished_at, files_scanned, bytes_scanned, files_skipped, suspicious, malicious, message, user_sid " +
                $"FROM scan_jobs {where} ORDER BY id DESC LIMIT {limit};";
            bind(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A stored JSON null deserializes to null and is replaced by an empty list.
                var paths = JsonSerializer.Deserialize(r.GetString(3), ScanJsonContext.Default.ListString) ?? [];
                // Detections start empty here and are filled in by the second pass below.
                jobs.Add((new ScanJobInfo(
                    r.GetInt64(0), r.GetString(1), r.GetString(2), paths,
                    Date(r.GetString(4)), r.IsDBNull(5) ? null : Date(r.GetString(5)),
                    r.GetInt64(6), r.GetInt64(7), r.GetInt64(8), r.GetInt32(9), r.GetInt32(10), null,
                    r.IsDBNull(11) ? null : r.GetString(11), []), r.GetString(12)));
            }
        }

        if (!withDetections)
        {
            return jobs;
        }

        // Detections are read after the job reader above has been disposed, with one query per
        // job, in id order, which is insertion order.
        for (var i = 0; i < jobs.Count; i++)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText =
                "SELECT id, path, sha256, verdict, severity, threat, engines, detail, action, action_message FROM detections WHERE job_id = $j ORDER BY id;";
            cmd.Parameters.AddWithValue("$j", jobs[i].Job.Id);
            using var r = cmd.ExecuteReader();
            var dets = new List<DetectionInfo>();
            while (r.Read())
            {
                dets.Add(ReadDetection(r));
            }

            // The list holds value tuples, so each entry is written back by index with a copy of
            // the ScanJobInfo that has Detections set.
            jobs[i] = (jobs[i].Job with { Detections = dets }, jobs[i].UserSid);
        }

        return jobs;
    }

    /// <summary>
    /// Expects the columns id, path, sha256, verdict, severity, threat, engines, detail, action and
    /// action_message at positions 0 to 9; only sha256 and action_message may be NULL.
    /// </summary>
    private static DetectionInfo ReadDetection(SqliteDataReader r) =>
        new(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3),
            r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8),
            r.IsDBNull(9) ? null : r.GetString(9));

    /// <summary>
    /// Parses the round-trip "O" strings written by FortressDatabase.Now, keeping their offset.
    /// </summary>
    private static DateTimeOffset Date(string s) =>
        DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
