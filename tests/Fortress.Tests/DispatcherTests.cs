/*
 * Tests the request dispatcher end to end. TestService wires the service's real scanner,
 * quarantine, realtime, defense, licence, world intel, cloud, updater and PIN parts onto a
 * temporary data folder, then offers helpers that serialize a request frame, dispatch it as a
 * chosen client and parse the JSON reply. DispatcherTests builds a fresh TestService for every
 * test, because xUnit makes a new class instance per fact, and disposes it afterwards, so no
 * database, event or file state carries between tests. The tests cover status, event order,
 * per-user scan and quarantine ownership, free-edition locks, alert marks, PIN sessions and
 * protocol refusals.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Fortress.Contracts;
using Fortress.Core.Cloud;
using Fortress.Core.Defense;
using Fortress.Core.Hosting;
using Fortress.Core.Intel;
using Fortress.Core.Ipc;
using Fortress.Core.Licensing;
using Fortress.Core.Logging;
using Fortress.Core.Monitor;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Scanning;
using Fortress.Core.Security;
using Fortress.Core.Storage;
using Fortress.Core.Updates;
using Fortress.Defense.Intel;
using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Correlation;
using Fortress.Realtime.Response;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

/// <summary>The service's parts joined as Program.cs joins them (service mode unless told, no licence), on a temp data folder.</summary>
public sealed class TestService : IDisposable
{
    /// <summary>
    /// Owns the temporary folder, database, event log, settings and paths that every other part is
    /// built on; Dispose releases it last because the other parts write into it.
    /// </summary>
    public TestData Data { get; } = new();
    /// <summary>
    /// Folder created through Data.Folder; it is the only realtime root and the folder the scan
    /// tests write into and scan.
    /// </summary>
    public string Root { get; }
    /// <summary>
    /// Exposed so tests can read Enabled directly and start or stop it as a hosted service,
    /// bypassing the pipe.
    /// </summary>
    public RealtimeHost Realtime { get; }
    public DefenseHost Defense { get; }
    public IncidentStore Incidents { get; }
    /// <summary>
    /// Comes from Data.Unlicensed, so any call the dispatcher gates on a licence is refused in
    /// these tests.
    /// </summary>
    public LicenseManager License { get; }
    public LicenseEnforcer Enforcer { get; }
    public JsonFileLoggerProvider Logs { get; }
    public RequestDispatcher Dispatcher { get; }
    public ServiceRuntime Runtime { get; }

    /// <summary>
    /// Fixed client identities: only Admin carries true as its second argument, and User and
    /// OtherUser differ only in SID and account name, which lets tests check that one user's jobs
    /// and quarantine items are hidden from the other.
    /// </summary>
    public static readonly ClientContext Admin = new("S-1-5-21-1-500", true, @"PC\admin");
    public static readonly ClientContext User = new("S-1-5-21-1-1001", false, @"PC\ana");
    public static readonly ClientContext OtherUser = new("S-1-5-21-1-1002", false, @"PC\luis");

    /// <summary>
    /// runMode defaults to "service"; the refusal test builds a second instance with "console" to
    /// show that starting a scan is then forbidden.
    /// </summary>
    public TestService(string runMode = "service")
    {
        Runtime = new("1.0.0", runMode);
        var paths = Data.Paths;
        var (db, events, settings) = (Data.Database, Data.Events, Data.Settings);
        Root = Data.Folder("usuario");
        Logs = new JsonFileLoggerProvider(paths.LogDirectory);
        // The store reads from the database plus its own list file under the data root; Load must
        // run before the hash engine below uses it.
        var signatures = new SignatureStore(db) { OwnListFile = Path.Combine(paths.Root, "listas", "propias-huellas.txt") };
        signatures.Load();
        var repository = new ScanRepository(db);
        var quarantine = new QuarantineStore(paths, db, NullLogger<QuarantineStore>.Instance, false);
        // The same engine list goes to FileScanner and to ScanServices, so the dispatcher reports
        // on exactly the engines that scan; the YARA engine reads rules from the build output's
        // rules folder and a user rules folder, with a 10 second timeout.
        IReadOnlyList<IScanEngine> engines =
        [
            new HashSignatureEngine(signatures),
            new YaraXEngine(Path.Combine(AppContext.BaseDirectory, "rules"), timeoutSeconds: 10, Path.Combine(paths.Root, "listas", "reglas")),
            new AmsiEngine(), new PeAnalyzer(), new ScriptAnalyzer(),
        ];
        var scanner = new FileScanner(engines);
        var jobs = new ScanJobManager(scanner, repository, signatures, quarantine, events, paths, new ScanPolicy(),
            () => new ScanReportHeader("1.0.0"), NullLogger<ScanJobManager>.Instance);
        // Assigns the property and a local in one step; the local is what Unlicensed and
        // RealtimeHost receive.
        var incidents = Incidents = new IncidentStore(db, events);
        (License, Defense) = Data.Unlicensed(incidents, quarantine, scanner, Root);
        // Copied into a local so the lambdas below capture the manager itself: realtime is never
        // gated as a whole (IsLicensed returns true), while behaviour rules depend on
        // license.Allows("behavior") and the edition key on license.Edition.
        var license = License;
        Realtime = new RealtimeHost(new RealtimeSettings { Roots = [Root] }, scanner, quarantine, incidents, db, events, paths,
            NullLogger<RealtimeHost>.Instance, [Defense])
        {
            IsLicensed = () => true,
            BehaviorAllowed = () => license.Allows("behavior"),
            EditionKey = () => license.Edition,
        };
        // Every HTTP call the world-intel parts make goes through this test client rather than the
        // network.
        var http = new TestHttp().Client();
        // The threat monitor keeps its data under the data root and fetches through the test
        // client; the arc monitor is built per stored key from the host's most recent 500 IPs.
        // IsLicensed returns true so the world map answers without a licence.
        var world = new WorldIntelHost(new WorldThreatMonitor(Path.Combine(paths.Root, "mundo"), new OpenWorldFeed(http),
                (url, ct) => http.GetStreamAsync(new Uri(url), ct)),
            settings, events, host => new WorldArcMonitor(Path.Combine(paths.Root, "mundo"), new AbuseIpdbClient(http), host.Key,
                () => host.Monitor.RecentIps(500), null, null))
        { IsLicensed = () => true };
        // Ties the licence to realtime, defense and world intel; it only acts once started, which
        // just the free-edition test does.
        Enforcer = new LicenseEnforcer(license, Realtime, Defense, world, events, NullLogger<LicenseEnforcer>.Instance);
        var cloud = new CloudAgent(settings, new LocalCloudTarget(Realtime, Defense, quarantine), events, "1.0.0", false,
            NullLogger<CloudAgent>.Instance);
        // Gets the same version string as Runtime, which is why the update test expects that
        // version reported as current.
        var updater = new ProgramUpdater(settings, events, "1.0.0", null!, null!, Path.Combine(paths.Root, "actualizaciones"), null,
            () => true, NullLogger<ProgramUpdater>.Instance);
        // Every service the tests reach is handed to this one dispatcher; PinGuard shares the
        // settings and event log with the rest.
        Dispatcher = new RequestDispatcher(Runtime, db, events, Logs, NullLogger<RequestDispatcher>.Instance,
            new ScanServices(jobs, quarantine, signatures, engines), new RealtimeServices(Realtime, incidents), Defense, world, cloud,
            new ResourceMonitor(new ProcessTerminator(), null), license, updater, new PinGuard(settings, events));
    }

    /// <summary>
    /// Sends raw bytes so tests can submit malformed or oversized frames; Clone is needed because
    /// the parsed document is disposed when the method returns and its RootElement would otherwise
    /// be unusable.
    /// </summary>
    public async Task<JsonElement> Raw(byte[] frame, ClientContext client)
    {
        using var doc = JsonDocument.Parse(await Dispatcher.DispatchAsync(frame, client));
        return doc.RootElement.Clone();
    }

    public Task<JsonElement> Call(string method, object? parameters = null, ClientContext? client = null, int version = ProtocolInfo.Version) =>
        Raw(JsonSerializer.SerializeToUtf8Bytes(new { v = version, id = "7", method, @params = parameters }), client ?? Admin);

    /// <summary>The result of a call that has to succeed.</summary>
    public async Task<JsonElement> Ok(string method, object? parameters = null, ClientContext? client = null)
    {
        var r = await Call(method, parameters, client);
        // The whole reply is the assertion message, so a failure shows the error the dispatcher
        // returned.
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("result");
    }

    /// <summary>The error code of a call that has to be refused.</summary>
    public async Task<string> Refused(string method, object? parameters = null, ClientContext? client = null)
    {
        var r = await Call(method, parameters, client);
        Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("error").GetProperty("code").GetString()!;
    }

    /// <summary>
    /// Hosts and the log provider stop before Data deletes the folder they write to.
    /// </summary>
    public void Dispose()
    {
        Realtime.Dispose();
        Defense.Dispose();
        Logs.Dispose();
        Data.Dispose();
    }
}

public sealed class DispatcherTests : IDisposable
{
    private readonly TestService _s = new();

    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task PingAndStatusGatherRuntimeDatabaseLogsAndModules()
    {
        // Ping needs no parameters; status draws on runtime, database health, the log provider and
        // module states at once.
        Assert.Equal("pong", (await _s.Ok(IpcMethods.Ping)).GetProperty("message").GetString());
        var s = await _s.Ok(IpcMethods.GetStatus);
        Assert.Equal("1.0.0", s.GetProperty("serviceVersion").GetString());
        Assert.Equal("service", s.GetProperty("runMode").GetString());
        Assert.True(s.GetProperty("database").GetProperty("healthy").GetBoolean());
        // The status must name the same log file the provider is writing now.
        Assert.Equal(_s.Logs.CurrentFile, s.GetProperty("logs").GetProperty("currentFile").GetString());
        Assert.Contains(s.GetProperty("modules").EnumerateArray(), m => m.GetProperty("id").GetString() == "quarantine"
            && m.GetProperty("state").GetString() == ModuleStates.Active);
        Assert.Empty(s.GetProperty("policyLocks").EnumerateArray());
    }

    [Fact]
    public async Task RecentEventsComeNewestFirst()
    {
        // Added oldest first; with limit 2 the reply must list the second message before the
        // first.
        _s.Data.Events.Add("info", "prueba", "primero");
        _s.Data.Events.Add("warning", "prueba", "segundo");
        var events = (await _s.Ok(IpcMethods.GetRecentEvents, new { limit = 2 })).GetProperty("events");
        Assert.Equal(["segundo", "primero"], events.EnumerateArray().Select(e => e.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task AUsersScanIsFollowedToItsReportAndTheirDetectionGoesToQuarantineAndBack()
    {
        var (ana, luis) = (TestService.User, TestService.OtherUser);
        var eicar = Path.Combine(_s.Root, "eicar.com");
        File.WriteAllText(eicar, TestData.Eicar);
        var id = (await _s.Ok(ScanMethods.Start, new { paths = new[] { _s.Root }, label = "Carpeta" }, ana)).GetProperty("jobId").GetInt64();
        var job = default(JsonElement);
        // Polls until the job reports Completed, assigning job inside the lambda so the last reply
        // is kept for the checks below.
        await TestData.Until(async () => (job = await _s.Ok(ScanMethods.Get, new { jobId = id }, ana)).GetProperty("State").GetString() == ScanStates.Completed);
        // Completed only once saved and reported.
        Assert.Equal(ScanStates.Completed, job.GetProperty("State").GetString());
        Assert.True(job.TryGetProperty("FinishedAt", out _));
        // The text report is written to informes/analisis-{id}.txt under the data root and must
        // name the detected file.
        Assert.Contains(eicar, File.ReadAllText(Path.Combine(_s.Data.Paths.Root, "informes", $"analisis-{id}.txt")));
        // Another user asking for the job gets NotFound rather than Forbidden, so the job's
        // existence is not revealed, and their history is empty.
        Assert.Equal(ScanErrorCodes.NotFound, await _s.Refused(ScanMethods.Get, new { jobId = id }, luis));
        Assert.Empty((await _s.Ok(ScanMethods.History, client: luis)).GetProperty("Jobs").EnumerateArray());
        var report = await _s.Ok(ScanMethods.Report, new { jobId = id }, ana);
        var detection = Assert.Single(report.GetProperty("Detections").EnumerateArray());
        Assert.Equal("malicious", detection.GetProperty("verdict").GetString());
        var detectionId = new { id = detection.GetProperty("id").GetInt64() };
        // Quarantining someone else's detection is refused the same way.
        Assert.Equal(ScanErrorCodes.NotFound, await _s.Refused(ScanMethods.QuarantineDetection, detectionId, luis));

        Assert.True((await _s.Ok(ScanMethods.QuarantineDetection, detectionId, ana)).GetProperty("ok").GetBoolean());
        // Quarantine moves the file out of place, so the original path no longer exists.
        Assert.False(File.Exists(eicar));
        var item = new { id = Assert.Single((await _s.Ok(ScanMethods.QuarantineList, client: ana)).GetProperty("items").EnumerateArray()).GetProperty("id").GetInt64() };
        Assert.Empty((await _s.Ok(ScanMethods.QuarantineList, client: luis)).GetProperty("items").EnumerateArray());
        // The other user can neither list, restore nor delete the owner's item; each attempt
        // answers NotFound.
        Assert.Equal(ScanErrorCodes.NotFound, await _s.Refused(ScanMethods.QuarantineRestore, item, luis));
        Assert.Equal(ScanErrorCodes.NotFound, await _s.Refused(ScanMethods.QuarantineDelete, item, luis));
        await _s.Ok(ScanMethods.QuarantineRestore, item, ana);
        // Restore puts the exact original content back at the original path.
        Assert.Equal(TestData.Eicar, File.ReadAllText(eicar));
    }

    [Fact]
    public async Task RealtimeStatusAndSet()
    {
        // Realtime starts enabled; the Set reply and the host's own flag must both show it off
        // afterwards.
        Assert.True((await _s.Ok(RealtimeMethods.Status)).GetProperty("enabled").GetBoolean());
        var off = await _s.Ok(RealtimeMethods.Set, new { enabled = false });
        Assert.False(off.GetProperty("enabled").GetBoolean());
        Assert.False(_s.Realtime.Enabled);
    }

    [Fact]
    public async Task DefenseStatusAndProFeaturesOnTheFreeEdition()
    {
        var d = await _s.Ok(DefenseMethods.Status);
        // No firewall is reported here and no rules exist; blocking an address is locked on the
        // free edition.
        Assert.False(d.GetProperty("network").GetProperty("firewallAvailable").GetBoolean());
        Assert.Empty(d.GetProperty("network").GetProperty("rules").EnumerateArray());
        Assert.Equal("detect", d.GetProperty("usb").GetProperty("mode").GetString());
        Assert.Equal(Editions.LockedError, await _s.Refused(DefenseMethods.FirewallBlock, new { kind = "ip", value = "203.0.113.9" }));
        var web = await _s.Ok(DefenseMethods.WebCheck, new { url = "https://www.banco.example/entrar" });
        Assert.False(web.GetProperty("pro").GetBoolean());
        Assert.Equal("banco.example", web.GetProperty("host").GetString());
    }

    [Fact]
    public async Task InTheFreeEditionWhatTheEnforcerGovernsIsOffOrLocked()
    {
        // Started in Program.cs's order; the world map's feed loop stays off (it would go to the network).
        IHostedService[] hosts = [_s.Defense, _s.Realtime, _s.License, _s.Enforcer];
        // Each host is started in turn and later stopped in reverse order so the enforcer stops
        // before what it governs.
        foreach (var h in hosts) await h.StartAsync(CancellationToken.None);
        // With the enforcer running unlicensed, ransomware protection is inactive, its candidate
        // list is locked, realtime carries no rules and world arcs are not configured.
        Assert.False((await _s.Ok(DefenseMethods.Status)).GetProperty("ransomware").GetProperty("active").GetBoolean());
        Assert.Equal(Editions.LockedError, await _s.Refused(DefenseMethods.RansomwareCandidates));
        Assert.Equal(0, (await _s.Ok(RealtimeMethods.Status)).GetProperty("rules").GetInt32());
        Assert.False((await _s.Ok(IntelMethods.World)).GetProperty("arcsConfigured").GetBoolean());
        // The enforcer logs the edition it applied under the "license" category.
        Assert.Contains(_s.Data.Events.Recent(50), e => e.Category == "license" && e.Message.StartsWith("FORTRESS 360 Gratis"));
        foreach (var h in hosts.Reverse()) await h.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task IncidentsAndAlertsComeOverThePipeAndANegativeMarkStartsAfterTheLast()
    {
        // No alerts exist before an incident is recorded.
        Assert.Empty((await _s.Ok(DefenseMethods.AlertsSince, new { afterId = 0 })).GetProperty("alerts").EnumerateArray());
        var item = new IncidentItem("file", "Script sospechoso", Verdict.Suspicious, Severity.High, 0, Path.Combine(_s.Root, "x.ps1"), "d", "none", DateTimeOffset.UtcNow);
        // The incident is built through a correlation engine over an empty process table, then
        // stored with its source item.
        _s.Incidents.Record(new CorrelationEngine(new ProcessTable()).Add(item), item);

        var alerts = await _s.Ok(DefenseMethods.AlertsSince, new { afterId = 0 });
        var alert = Assert.Single(alerts.GetProperty("alerts").EnumerateArray());
        Assert.Equal(item.Path, alert.GetProperty("path").GetString());
        // A negative mark means "start after the newest": it returns no alerts but the same lastId
        // as a full read, so a client can begin following without replaying history.
        var fresh = await _s.Ok(DefenseMethods.AlertsSince, new { afterId = -1 });
        Assert.Empty(fresh.GetProperty("alerts").EnumerateArray());
        Assert.Equal(alerts.GetProperty("lastId").GetInt64(), fresh.GetProperty("lastId").GetInt64());

        var incident = Assert.Single((await _s.Ok(RealtimeMethods.Incidents)).GetProperty("incidents").EnumerateArray());
        Assert.Equal("suspicious", incident.GetProperty("verdict").GetString());
        // Clearing incidents empties the list returned afterwards.
        await _s.Ok(RealtimeMethods.IncidentsClear);
        Assert.Empty((await _s.Ok(RealtimeMethods.Incidents)).GetProperty("incidents").EnumerateArray());
    }

    [Fact]
    public async Task MonitorListsThisMachinesPrograms()
    {
        // A plain user may list programs; sorted by memory and capped at 10, the list on a live
        // machine is never empty.
        var list = await _s.Ok(MonitorMethods.List, new { sort = "memory", limit = 10 }, TestService.User);
        Assert.NotEmpty(list.GetProperty("programs").EnumerateArray());
    }

    [Fact]
    public async Task WorldThreatsAnswerWithoutLicenceAndStoringAKeyNeedsOne()
    {
        var w = await _s.Ok(IntelMethods.World);
        Assert.True(w.GetProperty("enabled").GetBoolean());
        Assert.Equal(0, w.GetProperty("reports").GetInt64());
        // Storing a key needs a licence, while reading it with no parameters works and returns an
        // empty string.
        Assert.Equal(LicenseMethods.RequiredError, await _s.Refused(IntelMethods.WorldKey, new { key = "llave" }));
        Assert.Equal("", (await _s.Ok(IntelMethods.WorldKey)).GetProperty("key").GetString());
    }

    [Fact]
    public async Task PinGuardsTurningRealtimeOffUntilTheSessionIsUnlocked()
    {
        // Setting the first PIN from an empty old PIN unlocks only the context that set it.
        var admin = new ClientContext("S-1-5-21-1-500", true, @"PC\admin");
        var set = await _s.Ok(PinMethods.Set, new { pin = "", newPin = "4321" }, admin);
        Assert.True(set.GetProperty("unlocked").GetBoolean());

        // Built from the same values, yet still locked after the PIN is set, so the unlock does
        // not follow from matching SID or account name.
        var other = new ClientContext("S-1-5-21-1-500", true, @"PC\admin");
        // Turning realtime off needs the PIN and leaves it enabled; turning it on is allowed while
        // locked.
        Assert.Equal(PinMethods.RequiredError, await _s.Refused(RealtimeMethods.Set, new { enabled = false }, other));
        Assert.True(_s.Realtime.Enabled);
        await _s.Ok(RealtimeMethods.Set, new { enabled = true }, other);
        // A wrong PIN costs one attempt, so the status shows MaxAttempts minus one left.
        Assert.Equal(PinMethods.WrongError, await _s.Refused(PinMethods.Unlock, new { pin = "0000" }, other));
        Assert.Equal(PinGuard.MaxAttempts - 1, (await _s.Ok(PinMethods.Status, client: other)).GetProperty("attemptsLeft").GetInt32());
        await _s.Ok(PinMethods.Unlock, new { pin = "4321" }, other);
        // After unlocking with the right PIN, the same context can turn realtime off.
        Assert.False((await _s.Ok(RealtimeMethods.Set, new { enabled = false }, other)).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task UpdateAndCloudStatus()
    {
        var u = await _s.Ok(UpdateMethods.Status);
        Assert.Equal("uptodate", u.GetProperty("state").GetString());
        Assert.Equal("1.0.0", u.GetProperty("current").GetString());
        var c = await _s.Ok(CloudAgentMethods.Status);
        Assert.False(c.GetProperty("enrolled").GetBoolean());
    }

    [Fact]
    public async Task RefusesWhatTheProtocolDoesNotAllow()
    {
        // Unknown methods, unparseable JSON and an older protocol version each get their own error
        // code.
        Assert.Equal(IpcErrorCodes.UnknownMethod, await _s.Refused("nada.de.nada"));
        Assert.Equal(IpcErrorCodes.BadRequest, (await _s.Raw("{no es json"u8.ToArray(), TestService.Admin)).GetProperty("error").GetProperty("code").GetString());
        var old = await _s.Call(IpcMethods.Ping, version: 2);
        Assert.Equal(IpcErrorCodes.ProtocolMismatch, old.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("7", old.GetProperty("id").GetString());
        // A console-mode service refuses to start a scan even for Admin.
        using var console = new TestService("console");
        Assert.Equal(ScanErrorCodes.Forbidden, await console.Refused(ScanMethods.Start, new { paths = new[] { console.Root } }, TestService.Admin));
        // The padding string alone is MaxMessageBytes long, so the whole frame exceeds the limit
        // and is refused as a bad request.
        var big = Encoding.UTF8.GetBytes("{\"v\":1,\"id\":\"1\",\"method\":\"ping\",\"params\":{\"x\":\"" + new string('a', ProtocolInfo.MaxMessageBytes) + "\"}}");
        Assert.Equal(IpcErrorCodes.BadRequest, (await _s.Raw(big, TestService.Admin)).GetProperty("error").GetProperty("code").GetString());
        // Report called without a jobId is a bad request, not an unknown job.
        Assert.Equal(IpcErrorCodes.BadRequest, await _s.Refused(ScanMethods.Report));
    }
}
