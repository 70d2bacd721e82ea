namespace Fortress.Core.Storage;

/// <summary>
/// Ajustes del servicio en la tabla <c>settings</c>: una fila por clave, que se sobrescribe.
/// </summary>
public sealed class SettingsStore
{
    private readonly FortressDatabase _database;

    public SettingsStore(FortressDatabase database)
    {
        _database = database;
    }

    /// <summary>El valor guardado, o null si la clave no existe.</summary>
    public string? Get(string key)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k;";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string key, string value)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
INSERT INTO settings (key, value, updated_at) VALUES ($k, $v, $t)
ON CONFLICT(key) DO UPDATE SET value = $v, updated_at = $t;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$t", FortressDatabase.Now());
        cmd.ExecuteNonQuery();
    }
}
