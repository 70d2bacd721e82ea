using System.Collections.Concurrent;
using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Behavior;
using Fortress.Realtime.Correlation;
using Fortress.Realtime.Response;
using Fortress.Realtime.Sources;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

public sealed class RealtimeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fortress-rt-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class Sink : IRealtimeSink
    {
        public ConcurrentQueue<(Incident Incident, IncidentItem Item)> Items { get; } = new();
        public void Record(Incident incident, IncidentItem item) => Items.Enqueue((incident, item));
    }

    [Fact]
    public async Task FileWrittenUnderWatchedFolderBecomesAnIncident()
    {
        var processes = new ProcessTable();
        var terminator = new ProcessTerminator();
        var scanner = new RealtimeScanner(new FileScanner([new PeAnalyzer(), new ScriptAnalyzer()]),
            new RealtimeOptions { Quiet = TimeSpan.FromMilliseconds(100) }, (_, _, _) => (false, "no"), processes, terminator);
        var sink = new Sink();
        using var supervisor = new RealtimeSupervisor([new FileWatcherSource([_dir])], processes,
            new BehaviorEngine(BehaviorEngine.DefaultRules(), processes), new CorrelationEngine(processes),
            scanner, terminator, sink, NullLogger.Instance);
        supervisor.Start();
        for (var i = 0; i < 50 && !supervisor.WatchingFiles; i++) await Task.Delay(100);
        Assert.True(supervisor.WatchingFiles);
        // A source counts as running a moment before its watchers are in place.
        await Task.Delay(500);

        var path = Path.Combine(_dir, "actualizar.ps1");
        await File.WriteAllTextAsync(path, "IEX (New-Object Net.WebClient).DownloadString('http://malo.example/a')");
        for (var i = 0; i < 100 && sink.Items.IsEmpty; i++) await Task.Delay(100);
        var diag = $"received {supervisor.EventsReceived} scanned {scanner.Scanned} pending {scanner.Pending} skipped {scanner.Skipped} " + string.Join("; ", supervisor.Health.Select(h => $"{h.Id}:{h.Running}:{h.Detail}:{h.Events}"));
        await supervisor.StopAsync();
        Assert.False(sink.Items.IsEmpty, diag);

        var (incident, item) = Assert.Single(sink.Items);
        Assert.Equal("file", item.Kind);
        Assert.Equal(path, item.Path);
        Assert.Equal(Verdict.Suspicious, incident.Verdict);
        Assert.Equal(1, scanner.Detections);
    }

    [Fact]
    public void DefaultRulesFireOnDisguisesStartupAndMassChangesButNotOnOrdinaryActivity()
    {
        var processes = new ProcessTable();
        var engine = new BehaviorEngine(BehaviorEngine.DefaultRules(), processes);
        var t = DateTimeOffset.UtcNow;

        Assert.Equal("disguised", Assert.Single(engine.Evaluate(
            new ProcessStarted(500, 1, @"C:\Users\ana\Downloads\factura.pdf.exe", null, t))).RuleId);
        Assert.Equal("startup", Assert.Single(engine.Evaluate(new FileActivity(FileChange.Created,
            @"C:\Users\ana\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup\x.exe", null, 500, t))).RuleId);

        Assert.Empty(engine.Evaluate(new ProcessStarted(501, 1, @"C:\Windows\notepad.exe", null, t)));
        Assert.Empty(engine.Evaluate(new FileActivity(FileChange.Changed, @"C:\Users\ana\Documents\carta.docx", null, 501, t)));
        Assert.Empty(engine.Evaluate(new FileActivity(FileChange.Created, @"C:\Users\ana\Documents\fotos.zip", null, 501, t)));

        var alerts = Enumerable.Range(0, 40).SelectMany(i => engine.Evaluate(new FileActivity(FileChange.Renamed,
            $@"C:\Users\ana\Documents\doc{i}.docx.locked", $@"C:\Users\ana\Documents\doc{i}.docx", 777, t.AddMilliseconds(i)))).ToList();
        var mass = Assert.Single(alerts);
        Assert.Equal("mass-change", mass.RuleId);
        Assert.Equal(777, mass.Pid);
    }

    [Fact]
    public void ItemsOfOneProcessTreeShareOneIncident()
    {
        var processes = new ProcessTable();
        var t = DateTimeOffset.UtcNow;
        processes.Apply(new ProcessStarted(100, 1, Path.Combine(_dir, "padre.exe"), null, t));
        processes.Apply(new ProcessStarted(200, 100, Path.Combine(_dir, "hijo.exe"), null, t.AddSeconds(1)));
        processes.Apply(new ProcessStarted(300, 1, Path.Combine(_dir, "otro.exe"), null, t.AddSeconds(1)));
        var correlation = new CorrelationEngine(processes);
        IncidentItem Item(int pid, Verdict v) => new("behavior", "x", v, Severity.High, pid, null, "d", "none", t.AddSeconds(2));

        var first = correlation.Add(Item(200, Verdict.Suspicious));
        var second = correlation.Add(Item(100, Verdict.Malicious));
        var other = correlation.Add(Item(300, Verdict.Suspicious));

        Assert.Same(first, second);
        Assert.NotSame(first, other);
        Assert.Equal(100, first.RootPid);
        Assert.Equal("padre.exe", first.RootName);
        Assert.Equal(Verdict.Malicious, first.Verdict);
        Assert.Equal(2, first.Items.Count);
    }

    [Fact]
    public void TerminatorRefusesSystemAndItself()
    {
        var terminator = new ProcessTerminator();
        Assert.False(terminator.Terminate(4, null).Terminated);
        Assert.False(terminator.Terminate(Environment.ProcessId, null).Terminated);
        Assert.Equal(0, terminator.TerminatedCount);
    }
}
