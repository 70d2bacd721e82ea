using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Behavior;
using Fortress.Realtime.Correlation;
using Fortress.Realtime.Response;

namespace Fortress.Tests;

public sealed class RealtimeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fortress-rt-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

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

    [Fact]
    public async Task ScannerWorksAgainAfterARestartSurvivesAThrowingHandlerAndCatchesAFlaggedFileAtLaunch()
    {
        var scanner = new RealtimeScanner(new FileScanner([new ScriptAnalyzer()]), new RealtimeOptions(), (_, _, _) => (false, "no"),
            new ProcessTable(), new ProcessTerminator());
        var outcomes = new System.Collections.Concurrent.ConcurrentQueue<RealtimeOutcome>();
        scanner.Detected += o =>
        {
            outcomes.Enqueue(o);
            throw new InvalidOperationException("el registro de incidentes falló");
        };
        using (var first = new CancellationTokenSource())
        {
            var run = scanner.RunAsync(first.Token);
            await first.CancelAsync();
            await run;
        }

        using var second = new CancellationTokenSource();
        var again = scanner.RunAsync(second.Token);
        var path = Path.Combine(_dir, "instalar.ps1");
        File.WriteAllText(path, "IEX (New-Object Net.WebClient).DownloadString('http://malo.example/x')");
        scanner.OnFileActivity(new FileActivity(FileChange.Created, path, null, 42, DateTimeOffset.UtcNow));
        await TestData.Until(() => !outcomes.IsEmpty);
        scanner.OnProcessStarted(new ProcessStarted(43, 1, path, null, DateTimeOffset.UtcNow));
        await TestData.Until(() => outcomes.Count > 1);
        await second.CancelAsync();
        await again;

        Assert.Equal([false, true], outcomes.Select(o => o.OnProcessStart));
        Assert.Equal(Verdict.Suspicious, outcomes.First().Result.Verdict);
    }
}
