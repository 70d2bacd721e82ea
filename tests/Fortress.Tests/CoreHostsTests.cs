using Fortress.Contracts;
using Fortress.Core.Defense;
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

    public CoreHostsTests()
    {
        _root = _data.Folder("vigilada");
        var signatures = new SignatureStore(_data.Database);
        signatures.Load();
        _scanner = new FileScanner(new IScanEngine[] { new HashSignatureEngine(signatures), new AmsiEngine(), new PeAnalyzer(), new ScriptAnalyzer() });
        _quarantine = new QuarantineStore(_data.Paths, _data.Database, NullLogger<QuarantineStore>.Instance, false);
        _incidents = new IncidentStore(_data.Database, _data.Events);
        // As Program.cs builds it on a machine with no licence.
        _defense = new DefenseHost(new DefenseSettings { ProtectedFolders = () => [_root] }, _data.Paths, _data.Database, _data.Events,
            _incidents, _quarantine, _scanner, _data.Settings, NullLogger<DefenseHost>.Instance)
        {
            IsLicensed = () => false,
            Allows = f => Editions.Allows(Editions.Gratis, f),
            VaultQuota = () => Editions.VaultBytes(Editions.Gratis),
        };
    }

    public void Dispose()
    {
        _defense.Dispose();
        _data.Dispose();
    }

    private RealtimeHost Host() => new(new RealtimeSettings { Roots = [_root], AsService = false }, _scanner, _quarantine, _incidents,
        _data.Database, _data.Events, _data.Paths, NullLogger<RealtimeHost>.Instance, [_defense])
    {
        IsLicensed = () => true,
        BehaviorAllowed = () => Editions.Allows(Editions.Gratis, Editions.Behavior),
        EditionKey = () => Editions.Gratis,
    };

    [Fact]
    public async Task RealtimeHostRecordsAnIncidentForAFlaggedFileAndRemembersBeingTurnedOff()
    {
        var host = Host();
        await host.StartAsync(CancellationToken.None);
        for (var i = 0; i < 50 && !host.WatchingFiles; i++) await Task.Delay(100);
        Assert.True(host.Status().Running);
        Assert.Contains(host.Status().Sources, s => s.Id == "watcher" && s.Running);
        await Task.Delay(500);
        // Without a licence the defense extension attaches neither the web nor the ransomware guard.
        Assert.Null(_defense.Network);
        Assert.Null(_defense.Guard);
        Assert.Equal(0, host.Rules);

        var start = _incidents.LastAlertId();
        var path = Path.Combine(_root, "instalar.ps1");
        await File.WriteAllTextAsync(path, "IEX (New-Object Net.WebClient).DownloadString('http://malo.example/x')");
        IReadOnlyList<IncidentInfo> recent = [];
        for (var i = 0; i < 100 && recent.Count == 0; i++) { await Task.Delay(100); recent = _incidents.Recent(10); }

        var item = Assert.Single(Assert.Single(recent).Items);
        Assert.Equal(path, item.Path);
        Assert.Equal("suspicious", item.Verdict);
        var alert = Assert.Single(_incidents.AlertsSince(start));
        Assert.Equal("file", alert.Kind);
        // The event is written just after the incident.
        for (var i = 0; i < 20 && !_data.Events.Recent(50).Any(e => e.Category == "realtime" && e.Message.Contains("instalar.ps1")); i++) await Task.Delay(50);
        Assert.Contains(_data.Events.Recent(50), e => e.Category == "realtime" && e.Message.Contains("instalar.ps1"));
        Assert.True(_incidents.Clear([]) > 0);
        Assert.Empty(_incidents.Recent(10));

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
        var report = _defense.Usb.ScanVolume(new UsbVolume(drive, "PRUEBA", 0), CancellationToken.None);
        Assert.Equal(2, report.Files);
        var detection = Assert.Single(report.Detections);
        Assert.Equal(Verdict.Malicious, detection.Verdict);
        Assert.EndsWith("eicar.com", detection.Path);
    }

    [Fact]
    public void ResourceMonitorListsDetailsAndRefusesToCloseProtectedProcesses()
    {
        var now = DateTime.UtcNow.ToFileTimeUtc();
        var processes = new List<RawProcess>
        {
            new(4, 0, "System", now - TimeSpan.TicksPerDay, 10_000_000, 0, 0),
            new(Environment.ProcessId, 1, "fortress.service.exe", now - TimeSpan.TicksPerHour, 5_000_000, 100, 50 << 20),
            new(Environment.ProcessId + 100000, 1, "editor.exe", now - TimeSpan.TicksPerMinute, 1_000_000, 0, 10 << 20),
        };
        var monitor = new ResourceMonitor(new ProcessTerminator(), null, () => processes);
        var who = new MonitorRequester("S-1-5-21-7", IsAdministrator: false);

        var list = monitor.List("memory", 10, who);
        Assert.Equal(3, list.Totals.Processes);
        Assert.False(list.IsAdministrator);
        Assert.Equal("fortress.service.exe", list.Programs[0].Exe);
        Assert.True(list.Programs[0].Known);
        Assert.All(list.Programs, p => Assert.False(p.CanClose));

        var system = ResourceMonitor.KeyOf(null, "System");
        Assert.Equal(4, Assert.Single(monitor.Details(system, who).Instances).Pid);
        var close = monitor.Close(system, 0, new MonitorRequester("S-1-5-18", IsAdministrator: true));
        Assert.Equal(0, close.Closed);
        Assert.Equal(1, close.Skipped);
        Assert.Equal("Ese programa ya no está abierto.", monitor.Close("NAME:NADA.EXE", 0, who).Message);
    }
}
