/*
 * Stores what real-time protection detects in SQLite and reads it back for display. Record writes
 * an incident and one of its items in a single transaction, then logs a readable line through
 * EventStore. Clear deletes items and their incidents together. AlertsSince pages items by
 * ascending id, and LastAlertId gives a starting point for that paging. Recent loads the newest
 * incidents first and then fills in each one's items. Verdicts, severities and times are stored as
 * text through V, S, T and D.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using Fortress.Contracts;
using Fortress.Core.Storage;
using Fortress.Realtime;
using Fortress.Realtime.Correlation;
using Microsoft.Data.Sqlite;

namespace Fortress.Core.Realtime;

/// <summary>
/// Lo que la protección en tiempo real detectó, guardado para mostrarlo.
/// </summary>
public sealed class IncidentStore : IRealtimeSink
{
    private readonly FortressDatabase _database;
    private readonly EventStore _events;
    /// <summary>
    /// Serializes the writers, Record and Clear, within this instance. The read methods do not take
    /// it.
    /// </summary>
    private readonly object _lock;

    public IncidentStore(FortressDatabase database, EventStore events)
    {
        _database = database;
        _events = events;
        _lock = new object();
    }

    /// <summary>
    /// Both arguments are required. The incident instance is changed: its StoredId is set on the
    /// first insert, so later calls with the same instance update that row instead of inserting a
    /// new one.
    /// </summary>
    public void Record(Incident incident, IncidentItem item)
    {
        ArgumentNullException.ThrowIfNull(incident);
        ArgumentNullException.ThrowIfNull(item);

        lock (_lock)
        {
            using var connection = _database.OpenConnection();
            using var tx = connection.BeginTransaction();

            var changed = 0;
            // A StoredId of 0 means the incident has never been written, so the update is skipped.
            if (incident.StoredId != 0)
            {
                using var upd = connection.CreateCommand();
                upd.Transaction = tx;
                upd.CommandText = @"
UPDATE incidents SET
    verdict    = $v,
    severity   = $s,
    updated_at = $u
WHERE id = $id;";
                upd.Parameters.AddWithValue("$v", V(incident.Verdict));
                upd.Parameters.AddWithValue("$s", S(incident.Severity));
                upd.Parameters.AddWithValue("$u", T(incident.Updated));
                upd.Parameters.AddWithValue("$id", incident.StoredId);
                changed = upd.ExecuteNonQuery();
            }

            // The update can also touch no rows, for example after Clear removed the incident. In
            // that case a fresh row is inserted, so the item below never points to a missing
            // incident.
            if (changed == 0)
            {
                using var ins = connection.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"
INSERT INTO incidents (root_name, root_pid, verdict, severity, opened_at, updated_at)
VALUES ($n, $p, $v, $s, $o, $u);
SELECT last_insert_rowid();";
                ins.Parameters.AddWithValue("$n", incident.RootName);
                ins.Parameters.AddWithValue("$p", incident.RootPid);
                ins.Parameters.AddWithValue("$v", V(incident.Verdict));
                ins.Parameters.AddWithValue("$s", S(incident.Severity));
                ins.Parameters.AddWithValue("$o", T(incident.Opened));
                ins.Parameters.AddWithValue("$u", T(incident.Updated));
                // The trailing SELECT in the same batch returns the new rowid, which ExecuteScalar
                // reads as a long.
                incident.StoredId = (long)ins.ExecuteScalar()!;
            }

            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = tx;
                insert.CommandText = @"
INSERT INTO incident_items (incident_id, kind, title, verdict, severity, pid, path, detail, action, time)
VALUES ($i, $k, $t, $v, $s, $p, $path, $d, $a, $time);";
                insert.Parameters.AddWithValue("$i", incident.StoredId);
                insert.Parameters.AddWithValue("$k", item.Kind);
                insert.Parameters.AddWithValue("$t", item.Title);
                insert.Parameters.AddWithValue("$v", V(item.Verdict));
                insert.Parameters.AddWithValue("$s", S(item.Severity));
                insert.Parameters.AddWithValue("$p", item.Pid);
                // A missing path is stored as NULL, and the readers check column 5 with IsDBNull.
                insert.Parameters.AddWithValue("$path", (object?)item.Path ?? System.DBNull.Value);
                // Detail is capped at 2000 characters, so a 2500-character detail keeps only its
                // first 2000.
                insert.Parameters.AddWithValue("$d", item.Detail.Length > 2000 ? item.Detail[..2000] : item.Detail);
                insert.Parameters.AddWithValue("$a", item.Action);
                insert.Parameters.AddWithValue("$time", T(item.Time));
                insert.ExecuteNonQuery();
            }

            // After the commit, the incident row and the item appear together or not at all.
            tx.Commit();
        }

        // Logging happens after the commit and outside the lock. A malicious item becomes an
        // "error" and every other verdict a "warning".
        _events.Add(
            item.Verdict == Engine.Verdict.Malicious ? "error" : "warning",
            "realtime",
            EventText(item));
    }

    /// <summary>
    /// Lo que ve el usuario en el registro. No se cuenta la regla interna que
    /// precede a ": " en la acción: solo lo que va después.
    /// </summary>
    public static string EventText(IncidentItem item)
    {
        var raw = item.Action;

        // Los hechos del sitio web no llevan archivo y ya explican todo solos.
        if (raw.StartsWith("site: ", StringComparison.Ordinal))
        {
            return item.Title + ". Para pagar, usa «Pago seguro».";
        }

        // For action "rule7: Blocked write." with title "Ransomware" and path C:\x\b.exe, why is
        // "Blocked write.". The result is "Ransomware: b.exe. Blocked write.". Without ": " the
        // whole action is used.
        var sep = raw.IndexOf(": ", StringComparison.Ordinal);
        var why = (sep < 0 ? raw : raw[(sep + 2)..]).Trim();

        var subject = item.Title + (item.Path is null ? "" : ": " + Path.GetFileName(item.Path)) + ".";
        // An empty reason leaves only the subject. TrimEnd keeps the line from ending in "..".
        return why.Length == 0 ? subject : subject + " " + why.TrimEnd('.') + ".";
    }

    /// <summary>
    /// Returns what ExecuteNonQuery reports for the two DELETE statements. Both run under the lock
    /// in one transaction.
    /// </summary>
    public int Clear(IReadOnlyCollection<long> ids)
    {
        lock (_lock)
        {
            using var connection = _database.OpenConnection();
            using var tx = connection.BeginTransaction();
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // Sin ids, se borra todo.
            var where = ids.Count == 0 ? "" : " WHERE {0} IN (" +
                string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")";
            // The {0} placeholder becomes incident_id for items and id for incidents, so one id
            // list removes the incidents and their items. The ids are longs formatted with the
            // invariant culture, so the list holds only digits, minus signs and commas.
            cmd.CommandText =
                $"DELETE FROM incident_items{string.Format(CultureInfo.InvariantCulture, where, "incident_id")}; " +
                $"DELETE FROM incidents{string.Format(CultureInfo.InvariantCulture, where, "id")};";
            var removed = cmd.ExecuteNonQuery();
            tx.Commit();
            return removed;
        }
    }

    /// <summary>
    /// Returns items whose id is strictly greater than afterId, oldest first. Passing the last id
    /// seen fetches the next page. Unlike Recent, each item carries its own id and its incident id.
    /// </summary>
    public IReadOnlyList<IncidentItemInfo> AlertsSince(long afterId, int limit = 50)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"SELECT kind, title, verdict, severity, pid, path, detail, action, time, id, incident_id FROM incident_items " +
            $"WHERE id > $a ORDER BY id LIMIT {Math.Clamp(limit, 1, 200)};";
        cmd.Parameters.AddWithValue("$a", afterId);

        using var reader = cmd.ExecuteReader();
        var result = new List<IncidentItemInfo>();
        while (reader.Read())
        {
            result.Add(new IncidentItemInfo(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt32(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                D(reader.GetString(8)),
                reader.GetInt64(9),
                reader.GetInt64(10)));
        }
        return result;
    }

    /// <summary>Id de la última alerta que hay. Sirve para arrancar la ventana de
    /// alertas solo con lo que pase desde ese momento.</summary>
    public long LastAlertId()
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // COALESCE turns an empty table into 0, so AlertsSince(0) then returns items from the very
        // first one.
        cmd.CommandText = "SELECT COALESCE(MAX(id), 0) FROM incident_items;";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The limit is clamped to 1..100. Incidents are ordered by their stored updated_at text,
    /// newest first.
    /// </summary>
    public IReadOnlyList<IncidentInfo> Recent(int limit)
    {
        limit = Math.Clamp(limit, 1, 100);
        using var connection = _database.OpenConnection();

        var incidents = new List<IncidentInfo>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText =
                $"SELECT id, root_name, root_pid, verdict, severity, opened_at, updated_at FROM incidents " +
                $"ORDER BY updated_at DESC LIMIT {limit};";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                incidents.Add(new IncidentInfo(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    D(reader.GetString(5)),
                    D(reader.GetString(6)),
                    Array.Empty<IncidentItemInfo>()));
            }
        }

        // Items are loaded per incident, in id order, after the first reader has been disposed.
        for (var i = 0; i < incidents.Count; i++)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
SELECT kind, title, verdict, severity, pid, path, detail, action, time
FROM   incident_items
WHERE  incident_id = $i
ORDER  BY id;";
            cmd.Parameters.AddWithValue("$i", incidents[i].Id);
            using var reader = cmd.ExecuteReader();
            var items = new List<IncidentItemInfo>();
            while (reader.Read())
            {
                items.Add(new IncidentItemInfo(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.GetString(6),
                    reader.GetString(7),
                    D(reader.GetString(8))));
            }
            // IncidentInfo is a record, so with copies it and replaces the empty item array.
            incidents[i] = incidents[i] with { Items = items };
        }

        return incidents;
    }

    /// <summary>
    /// Any verdict other than Malicious or Suspicious is stored as "clean".
    /// </summary>
    private static string V(Engine.Verdict v) => v switch
    {
        Engine.Verdict.Malicious => "malicious",
        Engine.Verdict.Suspicious => "suspicious",
        _ => "clean",
    };

    /// <summary>
    /// Stores the enum member name in lower case, so a Severity named High would become "high".
    /// </summary>
    private static string S(Engine.Severity s) => s.ToString().ToLowerInvariant();

    /// <summary>
    /// The round-trip "O" format keeps the offset and the sub-second ticks, and D parses it back
    /// with RoundtripKind.
    /// </summary>
    private static string T(DateTimeOffset t) => t.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset D(string s) =>
        DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
