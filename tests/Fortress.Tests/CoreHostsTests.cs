/*
 * Tests the real-time host, the USB scan and the resource monitor against a temporary data folder
 * from TestData. The constructor builds one scanner from four engines, a quarantine store and an
 * incident store, then gets a licence and defense host from TestData.Unlicensed over the watched
 * folder. Host() wraps all of these in a RealtimeHost, and Dispose releases the defense host
 * before the data it was built on.
 */
using Fortress.Contracts;
using Fortress.Core.Defense;
using Fortress.Core.Licensing;
using Fortress.Core.Monitor;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Storage;
using Fortress.Defense.Usb;
using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Fortress.Realtime.Monitor;
using Fortress.Realtime.Response;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

public sealed class CoreHostsTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly string _root;
    private readonly FileScanner _scanner;
    private readonly QuarantineStore _quarantine;
    private readonly IncidentStore _incidents;
    private readonly DefenseHost _defense;
    private readonly LicenseManager _license;

    public CoreHostsTests()
    {
        _root = _data.Folder("vigilada");
        var signatures = new SignatureStore(_data.Database);
        signatures.Load();
        _scanner = new FileScanner(new IScanEngine[] { new HashSignatureEngine(signatures), new AmsiEngine(), new PeAnalyzer(), new ScriptAnalyzer() });
        _quarantine = new QuarantineStore(_data.Paths, _data.Database, NullLogger<QuarantineStore>.Instance, false);
        _incidents = new IncidentStore(_data.Database, _data.Events);
        (_license, _defense) = _data.Unlicensed(_incidents, _quarantine, _scanner, _root);
    }

    public void Dispose()
    {
        _defense.Dispose();
        _data.Dispose();
    }

    private RealtimeHost Host() => new(new RealtimeSettings { Roots = [_root], AsService = false }, _scanner, _quarantine, _incidents,
        _data.Database, _data.Events, _data.Paths, NullLogger<RealtimeHost>.Instance, [_defense])
    {
        // IsLicensed is forced true so the host runs, while behavior and edition still come from
        // the licence object.
        IsLicensed = () => true,
        BehaviorAllowed = () => _license.Allows("behavior"),
        EditionKey = () => _license.Edition,
    };

    [Fact]
    public async Task RealtimeHostRecordsAnIncidentForAFlaggedFileAndRemembersBeingTurnedOff()
    {
        var host = Host();
        await host.StartAsync(CancellationToken.None);
        Assert.True(host.Status().Running);
        // A source counts as running a moment before its watchers are in place: a harmless file is
        // written until the watcher has seen one.
        await TestData.Until(() => host.Status().Sources.Any(s => s.Id == "watcher" && s.Events > 0),
            () => File.WriteAllText(Path.Combine(_root, "sonda.txt"), "hola"));

        // Alerts are read relative to the last id before the write, so only the alert raised for
        // this file is counted.
        var start = _incidents.LastAlertId();
        var path = Path.Combine(_root, "instalar.ps1");
        // A PowerShell line that downloads and runs a script; the test expects it to be rated
        // suspicious, not malicious.
        await File.WriteAllTextAsync(path, "IEX (New-Object Net.WebClient).DownloadString('http://malo.example/x')");
        IReadOnlyList<IncidentInfo> recent = [];
        // Polls until an incident appears, keeping the last list read in recent for the asserts
        // below.
        await TestData.Until(() => (recent = _incidents.Recent(10)).Count > 0);

        var item = Assert.Single(Assert.Single(recent).Items);
        Assert.Equal(path, item.Path);
        Assert.Equal("suspicious", item.Verdict);
        var alert = Assert.Single(_incidents.AlertsSince(start));
        Assert.Equal("file", alert.Kind);
        // The event is written just after the incident.
        await TestData.Until(() => _data.Events.Recent(50).Any(e => e.Category == "realtime" && e.Message.Contains("instalar.ps1")));
        Assert.Contains(_data.Events.Recent(50), e => e.Category == "realtime" && e.Message.Contains("instalar.ps1"));
        // Clear with an empty list is expected to remove every incident and return how many it
        // removed.
        Assert.True(_incidents.Clear([]) > 0);
        Assert.Empty(_incidents.Recent(10));

        // Turning the host off is expected to persist: a second host built from the same data
        // starts disabled.
        await host.SetAsync(false);
        Assert.False(host.Status().Running);
        Assert.False(host.Enabled);
        await host.StopAsync(CancellationToken.None);
        host.Dispose();
        using var again = Host();
        Assert.False(again.Enabled);
    }

    [Fact]
    public void UsbScanOfADriveFolderReportsItsDetection()
    {
        var drive = _data.Folder("usb");
        File.WriteAllText(Path.Combine(drive, "eicar.com"), TestData.Eicar);
        File.WriteAllText(Path.Combine(drive, "fotos.txt"), "vacaciones");
        // A folder named like a shortcut cannot be read as a file; it is expected to give the one
        // warning and not count among the two scanned files.
        Directory.CreateDirectory(Path.Combine(drive, "ilegible.lnk"));
        var report = _defense.Usb.ScanVolume(new UsbVolume(drive, "PRUEBA", 0), CancellationToken.None);
        Assert.Equal(2, report.Files);
        var detection = Assert.Single(report.Detections);
        Assert.Equal(Verdict.Malicious, detection.Verdict);
        Assert.EndsWith("eicar.com", detection.Path);
        Assert.Single(report.Warnings);
    }

    [Fact]
    public void ResourceMonitorListsDetailsAndRefusesToCloseProtectedProcesses()
    {
        // Start times are FILETIME ticks in UTC, so subtracting TicksPerDay makes System one day
        // old and the editor one minute old.
        var now = DateTime.UtcNow.ToFileTimeUtc();
        var processes = new List<RawProcess>
        {
            new(4, 0, "System", now - TimeSpan.TicksPerDay, 10_000_000, 0, 0),
            new(Environment.ProcessId, 1, "fortress.service.exe", now - TimeSpan.TicksPerHour, 5_000_000, 100, 50 << 20),
            new(Environment.ProcessId + 100000, 1, "editor.exe", now - TimeSpan.TicksPerMinute, 1_000_000, 0, 10 << 20),
        };
        // The supplier lambda replaces live process enumeration, so every call sees exactly these
        // three records.
        var monitor = new ResourceMonitor(new ProcessTerminator(), null, () => processes);
        var who = new MonitorRequester("S-1-5-21-7", IsAdministrator: false);

        var list = monitor.List("memory", 10, who);
        Assert.Equal(3, list.Totals.Processes);
        // Listed by memory, the service comes first; its 50 << 20, that is 52,428,800, is the
        // largest of the three last values.
        Assert.Equal("fortress.service.exe", list.Programs[0].Exe);
        Assert.True(list.Programs[0].Known);

        // KeyOf with no path and the name System gives the key under which Details finds pid 4.
        var system = ResourceMonitor.KeyOf(null, "System");
        Assert.Equal(4, Assert.Single(monitor.Details(system, who).Instances).Pid);
        // This very process is refused before any owner check, even to an administrator.
        var self = monitor.Close(list.Programs[0].Key, 0, new MonitorRequester("S-1-5-18", IsAdministrator: true));
        // Closed 0 and skipped 1: the single instance is skipped and the message is the
        // catalogue's IfClosed text for that program.
        Assert.Equal((0, 1), (self.Closed, self.Skipped));
        Assert.Equal(ProgramCatalog.Lookup("fortress.service.exe")!.IfClosed, self.Message);
        // An unknown key yields the not-running message rather than an exception.
        Assert.Equal("Ese programa ya no está abierto.", monitor.Close("NAME:NADA.EXE", 0, who).Message);
    }
}
