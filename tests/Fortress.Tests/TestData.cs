using Fortress.Contracts;
using Fortress.Core;
using Fortress.Core.Defense;
using Fortress.Core.Licensing;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Storage;
using Fortress.Engine.Scanning;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

/// <summary>A temp data folder with its database initialised, as Program.cs prepares it.</summary>
public sealed class TestData : IDisposable
{
    public TestData()
    {
        Paths = new FortressPaths(Directory.CreateTempSubdirectory("fortress-core-").FullName);
        Paths.EnsureCreated(false);
        Database = new FortressDatabase(Paths, NullLogger<FortressDatabase>.Instance);
        Database.Initialize();
        Events = new EventStore(Database);
        Settings = new SettingsStore(Database);
    }

    public FortressPaths Paths { get; }
    public FortressDatabase Database { get; }
    public EventStore Events { get; }
    public SettingsStore Settings { get; }

    /// <summary>A licence manager with no licence, and the defense host joined to it as Program.cs joins them.</summary>
    public (LicenseManager License, DefenseHost Defense) Unlicensed(IncidentStore incidents, QuarantineStore quarantine, FileScanner scanner, string root)
    {
        var license = new LicenseManager(Settings, Events, "1.0.0", NullLogger<LicenseManager>.Instance, null, null);
        return (license, new DefenseHost(new DefenseSettings { ProtectedFolders = () => [root] }, Paths, Database, Events, incidents, quarantine,
            scanner, Settings, NullLogger<DefenseHost>.Instance)
        {
            IsLicensed = () => license.Allows("firewall"),
            Allows = license.Allows,
            VaultQuota = () => Editions.VaultBytes(license.Edition),
        });
    }

    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>Polls until <paramref name="done"/> holds or a generous deadline passes; the caller asserts.</summary>
    public static async Task Until(Func<Task<bool>> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !await done() && DateTime.UtcNow < deadline;) await Task.Delay(50);
    }

    /// <summary>The same, doing <paramref name="each"/> before each look.</summary>
    public static Task Until(Func<bool> done, Action? each = null) => Until(() =>
    {
        each?.Invoke();
        return Task.FromResult(done());
    });

    /// <summary>A folder of its own under the data root's parent, so scans of it are not excluded.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Paths.Root + "-" + name)).FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var d in Directory.GetDirectories(Path.GetDirectoryName(Paths.Root)!, Path.GetFileName(Paths.Root) + "*"))
            Directory.Delete(d, true);
    }
}
