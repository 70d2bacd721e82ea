/*
 * Records service events in SQLite and reads back the newest ones. Add writes one row and trims
 * the oldest in a single transaction, so the table holds at most MaxStored rows, and Recent
 * returns up to MaxLimit rows, newest first.
 */
using System.Globalization;
using Fortress.Contracts;
using Microsoft.Data.Sqlite;

namespace Fortress.Core.Storage;

/// <summary>
/// Registro de eventos del servicio. Se conserva un máximo de
/// <see cref="MaxStored"/> eventos: los más antiguos se eliminan en cada escritura.
/// </summary>
public sealed class EventStore
{
    /// <summary>Límite máximo de eventos que puede pedir un cliente.</summary>
    public const int MaxLimit = 200;

    /// <summary>Eventos que se conservan antes de borrar los más antiguos.</summary>
    public const int MaxStored = 10_000;

    /// <summary>
    /// These are the same three values that the service_events CHECK constraint accepts. The
    /// comparison is case-sensitive, so "Info" is rejected here before it reaches the database.
    /// </summary>
    private static readonly string[] Levels = ["info", "warning", "error"];

    private readonly FortressDatabase _database;

    public EventStore(FortressDatabase database)
    {
        _database = database;
    }

    public void Add(string level, string category, string message)
    {
        if (!Levels.Contains(level))
        {
            throw new ArgumentOutOfRangeException(nameof(level), level, "Nivel no válido.");
        }

        using var connection = _database.OpenConnection();
        // The insert and the prune share this transaction; if either one throws, disposing it
        // without Commit rolls both back.
        using var tx = connection.BeginTransaction();

        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText =
                "INSERT INTO service_events (timestamp, level, category, message) VALUES ($t, $l, $c, $m);";
            command.Parameters.AddWithValue("$t", FortressDatabase.Now());
            command.Parameters.AddWithValue("$l", level);
            command.Parameters.AddWithValue("$c", Truncate(category, 64));
            command.Parameters.AddWithValue("$m", Truncate(message, 2000));
            command.ExecuteNonQuery();
        }

        using (var prune = connection.CreateCommand())
        {
            prune.Transaction = tx;
            // Keeps only ids above the newest id minus MaxStored: with MAX(id) at 10,500, ids up
            // to 500 are deleted, so at most 10,000 rows remain.
            prune.CommandText =
                "DELETE FROM service_events WHERE id <= (SELECT MAX(id) FROM service_events) - $max;";
            prune.Parameters.AddWithValue("$max", MaxStored);
            prune.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>Los eventos más recientes, del más nuevo al más antiguo.</summary>
    public IReadOnlyList<ServiceEvent> Recent(int limit)
    {
        // Out-of-range requests are clamped rather than rejected: 0 becomes 1 and 500 becomes 200.
        limit = Math.Clamp(limit, 1, MaxLimit);

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, timestamp, level, category, message FROM service_events ORDER BY id DESC LIMIT $n;";
        command.Parameters.AddWithValue("$n", limit);

        using var reader = command.ExecuteReader();
        var events = new List<ServiceEvent>();
        while (reader.Read())
        {
            // Timestamps were written by FortressDatabase.Now in round-trip "O" format, which
            // RoundtripKind parses back together with its offset.
            events.Add(new ServiceEvent(
                reader.GetInt64(0),
                DateTimeOffset.Parse(
                    reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4)));
        }

        return events;
    }

    /// <summary>
    /// Cuts by UTF-16 char count; a string already within max is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
