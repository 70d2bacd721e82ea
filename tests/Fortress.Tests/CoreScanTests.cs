/*
 * Tests the scan job manager, the signature store's own list and quarantine rollback against a
 * temporary database. The constructor loads signatures, builds a scanner from five engines,
 * including YARA rules from the build output folder, and hands scanner, repository, signatures and
 * quarantine to one ScanJobManager that the tests drive.
 */
using System.Security.Cryptography;
using System.Text;
using Fortress.Contracts;
using Fortress.Core.Quarantine;
using Fortress.Core.Scanning;
using Fortress.Core.Storage;
using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

public sealed class CoreScanTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly SignatureStore _signatures;
    private readonly QuarantineStore _quarantine;
    private readonly FileScanner _scanner;
    private readonly ScanJobManager _jobs;

    public CoreScanTests()
    {
        // Joined as Program.cs joins them.
        _signatures = new SignatureStore(_data.Database) { OwnListFile = Path.Combine(_data.Paths.Root, "listas", "propias-huellas.txt") };
        _signatures.Load();
        _quarantine = new QuarantineStore(_data.Paths, _data.Database, NullLogger<QuarantineStore>.Instance, false);
        _scanner = new FileScanner(new IScanEngine[]
        {
            new HashSignatureEngine(_signatures),
            new YaraXEngine(Path.Combine(AppContext.BaseDirectory, "rules"), timeoutSeconds: 10, Path.Combine(_data.Paths.Root, "listas", "reglas")),
            new AmsiEngine(), new PeAnalyzer(), new ScriptAnalyzer(),
        });
        _jobs = new ScanJobManager(_scanner, new ScanRepository(_data.Database), _signatures, _quarantine, _data.Events, _data.Paths,
            new ScanPolicy(), () => new ScanReportHeader("9.9.9"), NullLogger<ScanJobManager>.Instance);
    }

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task StartRefusesBadRootsAndARunningDuplicateAndCancelStopsTheJob()
    {
        var folder = _data.Folder("b");
        // 1500 small files give the job enough work for the cancel to arrive first, which the
        // FilesScanned < 1500 assert relies on.
        for (var i = 0; i < 1500; i++) File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), "x");

        // A relative root and a missing folder are each refused with their own error code before
        // any job starts.
        Assert.Equal(ScanErrorCodes.InvalidPath, Assert.Throws<ScanException>(() => _jobs.Start(["relativa"], null, "S-1")).Code);
        Assert.Equal(ScanErrorCodes.NotFound, Assert.Throws<ScanException>(() => _jobs.Start([folder + "-no"], null, "S-1")).Code);

        var id = _jobs.Start([folder], null, "S-1");
        // The same folder with a trailing separator counts as the running job, even when another
        // user asks.
        Assert.Equal(ScanErrorCodes.Busy, Assert.Throws<ScanException>(() => _jobs.Start([folder + Path.DirectorySeparatorChar], null, "S-2")).Code);
        // Only the user who started the job, S-1, is expected to be able to cancel it.
        Assert.False(_jobs.Cancel(id, "S-2"));
        Assert.True(_jobs.Cancel(id, "S-1"));
        // Waits for the job to leave Queued and Running, since cancellation completes
        // asynchronously.
        await TestData.Until(() => _jobs.Get(id, null)!.State is not (ScanStates.Queued or ScanStates.Running));
        var job = _jobs.Get(id, null)!;
        Assert.Equal(ScanStates.Cancelled, job.State);
        Assert.True(job.FilesScanned < 1500);
        Assert.Empty(_jobs.Active(null));
    }

    [Fact]
    public void SignaturesFromTheOwnListAreFoundAfterLoad()
    {
        var content = Encoding.UTF8.GetBytes("contenido conocido como malo");
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        Directory.CreateDirectory(Path.GetDirectoryName(_signatures.OwnListFile!)!);
        // One valid hash line and one malformed line; the file is read only on Load, hence the
        // Null before it.
        File.WriteAllText(_signatures.OwnListFile!, $"{sha} Troyano.Propio\nno-es-una-huella\n");
        Assert.Null(_signatures.Find(sha));

        _signatures.Load();
        // The upper-case hash still matches, so lookup is expected to ignore case.
        Assert.Equal("Troyano.Propio", _signatures.Find(sha.ToUpperInvariant()));
        Assert.Equal(2, _signatures.Count);
        var r = _scanner.ScanContent("x.bin", content, CancellationToken.None);
        Assert.Equal(Verdict.Malicious, r.Verdict);
    }

    [Fact]
    public void QuarantineThatCannotBeRecordedPutsTheFileBack()
    {
        var path = Path.Combine(_data.Folder("q"), "eicar.com");
        File.WriteAllText(path, TestData.Eicar);
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        // An open transaction on another connection keeps the quarantine record from being
        // written, so Quarantine must throw and undo the move.
        using (var holder = _data.Database.OpenConnection())
        using (holder.BeginTransaction())
            Assert.Throws<QuarantineException>(() => _quarantine.Quarantine(path, sha, "EICAR", DirectFileAccess.Instance, "S-1"));

        // The file is back with its content and no .fq file remains in the quarantine folder.
        Assert.Equal(TestData.Eicar, File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(_quarantine.Directory, "*.fq"));
    }
}
