using System.Collections.Frozen;
using Fortress.Engine;

namespace Fortress.Core.Storage;

/// <summary>
/// Las huellas SHA-256 conocidas: las de la tabla <c>signatures</c> y las de la lista propia que
/// escribe el actualizador de listas (una por línea: la huella y, si quiere, el nombre de la amenaza).
/// <see cref="Load"/> cambia el conjunto entero de una vez: los análisis en curso ven el viejo o el nuevo.
/// </summary>
public sealed class SignatureStore : ISignatureLookup
{
    private readonly FortressDatabase _database;
    private FrozenDictionary<string, string> _byHash = FrozenDictionary<string, string>.Empty;

    public SignatureStore(FortressDatabase database)
    {
        _database = database;
    }

    /// <summary>La lista propia descargada (<c>propias-huellas.txt</c>); null si no hay.</summary>
    public string? OwnListFile { get; init; }

    /// <summary>Cuántas huellas hay cargadas.</summary>
    public int Count => _byHash.Count;

    public string? Find(string sha256) => _byHash.GetValueOrDefault(sha256);

    public void Load()
    {
        var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var connection = _database.OpenConnection())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT sha256, threat FROM signatures;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                all[r.GetString(0)] = r.GetString(1);
        }

        if (OwnListFile is { } file && File.Exists(file))
        {
            foreach (var line in File.ReadLines(file))
            {
                var p = line.Split('#')[0].Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
                // Solo huellas de verdad: 64 cifras hexadecimales.
                if (p[0].Length != 64 || !p[0].All(char.IsAsciiHexDigit)) continue;
                all[p[0]] = p.Length > 1 && p[1].Length > 0 ? p[1] : "Amenaza de la lista propia";
            }
        }

        _byHash = all.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }
}
