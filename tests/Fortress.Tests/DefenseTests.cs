/*
 * Tests the network guard, protected payment sites, the document version vault, document integrity
 * checks, the ransomware guard and the threat feeds, all inside a temporary folder deleted on
 * Dispose. Write creates a file under that folder and Docx builds a minimal ZIP with a
 * word/document.xml entry to act as a document. Guard() wires a vault, decoys in a Documents
 * folder and a ransomware guard whose alerts go to a list, and Drain runs that guard until a
 * condition holds.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Fortress.Defense.Firewall;
using Fortress.Defense.Intel;
using Fortress.Defense.Network;
using Fortress.Defense.Ransomware;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Fortress.Realtime;
using Fortress.Realtime.Behavior;

namespace Fortress.Tests;

public sealed class DefenseTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance its own uniquely named folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fortress-def-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    private static byte[] Docx(string text)
    {
        using var ms = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written into the
        // stream.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var s = zip.CreateEntry("word/document.xml").Open())
            s.Write(System.Text.Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    [Fact]
    public void NetworkGuardAlertsOnListedConnectionAndDomainButNotOnOthers()
    {
        // The comment line and the trailing comment in these lists are expected to be skipped.
        var domains = Write("dominios.txt", "# propios\nmalo.example\n"u8.ToArray());
        var ips = Write("ips.txt", "2001:db8::66\n203.0.113.9 # comentario\n"u8.ToArray());
        var intel = new ThreatIntel(domains, ips);
        // Matching ignores case and the trailing dot and finds the listed parent of a subdomain.
        Assert.Equal("malo.example", intel.MatchDomain("cdn.MALO.example."));
        // An IPv4-mapped IPv6 address matches the listed IPv4 address.
        Assert.True(intel.IsBlockedIp(IPAddress.Parse("::ffff:203.0.113.9")));

        // The firewall is expected not to open off Windows, so blocks can only be reported, not
        // enforced.
        var firewall = new WfpFirewall(Guid.NewGuid());
        Assert.False(firewall.Open());
        Assert.Contains("Windows", firewall.Detail);

        var raised = new List<(BehaviorAlert Alert, string Action)>();
        var browser = new ProcessRecord(10, 1, Path.Combine(_dir, "chrome.exe"), null, DateTimeOffset.UtcNow);
        // Alerts are collected with their action text; only pid 10 resolves to a process.
        var guard = new NetworkGuard(intel, firewall, (a, _, act) => raised.Add((a, act)), pid => pid == 10 ? browser : null);
        var t = DateTimeOffset.UtcNow;

        guard.OnActivity(new NetworkConnection(10, IPAddress.IPv6Loopback, 5000, IPAddress.Parse("2001:db8::66"), 443, "ESTABLISHED", t));
        guard.OnActivity(new DnsQuery(10, "www.malo.example", [IPAddress.Parse("198.51.100.1")], t));
        // The unlisted address here and the unlisted domain next must raise nothing.
        guard.OnActivity(new NetworkConnection(10, IPAddress.IPv6Loopback, 5001, IPAddress.Parse("2001:db8::1"), 443, "ESTABLISHED", t));
        guard.OnActivity(new DnsQuery(10, "bueno.example", [IPAddress.Parse("198.51.100.2")], t));

        // Exactly one alert for the listed IPv6 address and one for the listed domain, in that
        // order.
        Assert.Equal(["net-ip", "net-dns"], raised.Select(r => r.Alert.RuleId));
        Assert.StartsWith("blocked: Firewall no disponible", raised[0].Action);
        Assert.Equal("none: Firewall no disponible: solo se avisa.", raised[1].Action);
        // Both counters rise although the firewall could not block anything.
        Assert.Equal(1, guard.BlockedConnections);
        Assert.Equal(1, guard.BlockedDomains);
    }

    [Fact]
    public void ProtectedSitesNormaliseDomainsAndBrowsersGetTheSafePayNotice()
    {
        // Domain drops the scheme, www and path and lowers case; a single-label name gives null.
        Assert.Equal("steampowered.com", ProtectedSites.Domain("https://www.SteamPowered.com/tienda"));
        Assert.Null(ProtectedSites.Domain("localhost"));
        var sites = new ProtectedSites();
        // Only one domain is kept: the URL normalises to the same banco.example and no vale is
        // refused.
        Assert.Equal(1, sites.Set("S-1-5-21-1", ["banco.example", "https://www.banco.example", "no vale"]));

        var raised = new List<(BehaviorAlert Alert, string Action)>();
        var processes = new Dictionary<int, ProcessRecord>
        {
            [10] = new(10, 1, Path.Combine(_dir, "msedge.exe"), null, DateTimeOffset.UtcNow),
            [11] = new(11, 1, Path.Combine(_dir, "updater.exe"), null, DateTimeOffset.UtcNow),
        };
        var guard = new NetworkGuard(new ThreatIntel(Path.Combine(_dir, "x"), Path.Combine(_dir, "y")), new WfpFirewall(Guid.NewGuid()),
            (a, _, act) => raised.Add((a, act)), processes.GetValueOrDefault, sites);
        // updater.exe is not a browser, so its query raises nothing; of the two msedge.exe queries
        // only one notice is raised.
        guard.OnActivity(new DnsQuery(11, "login.banco.example", [], DateTimeOffset.UtcNow));
        guard.OnActivity(new DnsQuery(10, "login.banco.example", [], DateTimeOffset.UtcNow));
        guard.OnActivity(new DnsQuery(10, "banco.example", [], DateTimeOffset.UtcNow));

        var (alert, action) = Assert.Single(raised);
        Assert.Equal("net-pago", alert.RuleId);
        // The notice carries the Trusted verdict, names Edge and gives the site in its action.
        Assert.Equal(Verdict.Trusted, alert.Verdict);
        Assert.Contains("Edge", alert.Title);
        Assert.Equal("site: banco.example", action);
    }

    [Fact]
    public void VaultKeepsVersionsRestoresOneAndStopsStoringInLockdown()
    {
        using var vault = new VersionVault(Path.Combine(_dir, "respaldo"), 10 << 20);
        var doc = Path.Combine(_dir, "docs", "informe.docx");
        var t = DateTimeOffset.UtcNow;
        Assert.True(vault.Store(doc, Docx("uno"), t.AddMinutes(-2)));
        var two = Docx("dos");
        Assert.True(vault.Store(doc, two, t.AddMinutes(-1)));
        // Identical content, random bytes that are no document and anything under node_modules are
        // all refused, leaving two versions.
        Assert.False(vault.Store(doc, two, t));
        Assert.False(vault.Store(doc, RandomNumberGenerator.GetBytes(5000), t));
        Assert.False(vault.Store(Path.Combine(_dir, "node_modules", "a.docx"), Docx("x"), t));
        Assert.Equal(2, vault.Stats().Versions);

        // A lockdown that started 30 seconds ago stops new versions from being stored.
        vault.EnterLockdown(t.AddSeconds(-30));
        Assert.True(vault.Stats().Lockdown);
        Assert.False(vault.Store(doc, Docx("tres"), t));

        // The document is overwritten with random bytes; Latest before the lockdown start finds
        // version two.
        Write(Path.Combine("docs", "informe.docx"), RandomNumberGenerator.GetBytes(5000));
        var before = vault.Latest(doc, t.AddSeconds(-30))!;
        Assert.Contains(vault.RestoreCandidates(null, t.AddSeconds(-30)), v => v.Path == doc);
        // Restore puts version two back and keeps the damaged file beside it with the
        // .fortress-cifrado suffix.
        vault.Restore(before, DirectFileAccess.Instance);
        Assert.Equal(two, File.ReadAllBytes(doc));
        Assert.True(File.Exists(doc + ".fortress-cifrado"));
        vault.EndLockdown();
        Assert.False(vault.Stats().Lockdown);
        // A lockdown start 31 minutes old is expected not to take effect, while one starting now
        // does.
        vault.EnterLockdown(t.AddMinutes(-31));
        Assert.False(vault.Lockdown);
        vault.EnterLockdown(t);
        Assert.True(vault.Lockdown);
    }

    [Fact]
    public void DocumentIntegrityTellsIntactFromEncrypted()
    {
        // Files are judged by format: a valid ZIP or readable text is Intact, random bytes are
        // Broken and an unrecognised extension is Unknown.
        Assert.Equal(DocumentState.Intact, DocumentIntegrity.Check("a.docx", Docx("hola")));
        Assert.Equal(DocumentState.Broken, DocumentIntegrity.Check("a.docx", RandomNumberGenerator.GetBytes(4096)));
        Assert.Equal(DocumentState.Intact, DocumentIntegrity.Check("notas.txt", "lista de la compra\n"u8));
        Assert.Equal(DocumentState.Broken, DocumentIntegrity.Check("notas.txt", RandomNumberGenerator.GetBytes(2048)));
        Assert.Equal(DocumentState.Unknown, DocumentIntegrity.Check("datos.bin", RandomNumberGenerator.GetBytes(2048)));
    }

    private (RansomwareGuard Guard, VersionVault Vault, CanaryManager Canaries, List<BehaviorAlert> Alerts, string Docs) Guard()
    {
        // Paths are matched by ordinal prefix with a separator, so only files inside Documents are
        // watched and a sibling such as Documents2 is not.
        var docs = Directory.CreateDirectory(Path.Combine(_dir, "Documents")).FullName;
        var vault = new VersionVault(Path.Combine(_dir, "respaldo"), 10 << 20);
        var canaries = new CanaryManager();
        // Deploy is expected to place two decoys whose names contain fortress.
        canaries.Deploy([docs]);
        var alerts = new List<BehaviorAlert>();
        var guard = new RansomwareGuard(canaries, vault, p => p.StartsWith(docs + Path.DirectorySeparatorChar, StringComparison.Ordinal),
            (a, _) => alerts.Add(a), _ => null);
        return (guard, vault, canaries, alerts, docs);
    }

    /// <summary>
    /// Runs the guard's loop until done holds, then cancels and awaits it so each test ends with
    /// the loop stopped.
    /// </summary>
    private static async Task Drain(RansomwareGuard guard, Func<bool> done)
    {
        using var cts = new CancellationTokenSource();
        var run = guard.RunAsync(cts.Token);
        await TestData.Until(done);
        await cts.CancelAsync();
        await run;
    }

    [Fact]
    public async Task RansomwareGuardLocksTheVaultWhenADecoyIsTouched()
    {
        var (guard, vault, canaries, alerts, docs) = Guard();
        using var _ = vault;
        Assert.Equal(2, canaries.Count);
        var decoy = Directory.GetFiles(docs, "*fortress*").First();
        var t = DateTimeOffset.UtcNow;
        // Random bytes over a decoy look like encryption; the activity names pid 4321 as the
        // writer.
        await File.WriteAllBytesAsync(decoy, RandomNumberGenerator.GetBytes(3000));
        guard.OnActivity(new FileActivity(FileChange.Changed, decoy, null, 4321, t));
        await Drain(guard, () => alerts.Count > 0);

        var alert = Assert.Single(alerts);
        Assert.Equal(Verdict.Malicious, alert.Verdict);
        // Touching a decoy gives a malicious alert asking to kill that pid, and it locks the
        // vault.
        Assert.True(alert.Kill);
        Assert.Equal(4321, alert.Pid);
        Assert.True(vault.Lockdown);
        Assert.Equal(1, guard.Attacks);
    }

    [Fact]
    public async Task RansomwareGuardKeepsGoodVersionsAndCatchesABurstOfOpaqueDocuments()
    {
        var (guard, vault, _, alerts, docs) = Guard();
        using var __ = vault;
        var t = DateTimeOffset.UtcNow;
        // Exactly BurstCount documents, the number the guard treats as a burst.
        var paths = Enumerable.Range(0, RansomwareGuard.BurstCount).Select(i => Path.Combine(docs, $"f{i}.docx")).ToList();
        foreach (var p in paths) await File.WriteAllBytesAsync(p, Docx(p));
        // The baseline stores one good version of each document before the attack.
        await guard.BaselineAsync([docs], CancellationToken.None);
        Assert.Equal(paths.Count, vault.Stats().Versions);

        foreach (var p in paths)
        {
            // Each file is replaced by random bytes under a .locked name and reported as a rename
            // from the original path.
            await File.WriteAllBytesAsync(p + ".locked", RandomNumberGenerator.GetBytes(4096));
            File.Delete(p);
            guard.OnActivity(new FileActivity(FileChange.Renamed, p + ".locked", p, null, t));
        }
        await Drain(guard, () => alerts.Count > 0);

        Assert.Equal("ransomware", Assert.Single(alerts).RuleId);
        Assert.True(vault.Lockdown);
        // Every attacked document still has a good version to restore.
        Assert.Equal(paths.Count, vault.RestoreCandidates(null, null).Count);
    }

    [Fact]
    public async Task FeedsParseTheirAnswersAndFailOnlyWhenEverySourceFails()
    {
        var http = new TestHttp()
            .On(OpenWorldFeed.FeodoUrl, HttpStatusCode.OK, """[{"ip_address":"198.51.100.7"},{"ip_address":"127.0.0.1"},{"x":1}]""")
            .On(OpenWorldFeed.IpsumUrl, HttpStatusCode.OK, "# ipsum\n203.0.113.5\t5\n203.0.113.6\t1\n")
            .On("https://api.blocklist.de/getlast.php?time=3600&service=ssh", HttpStatusCode.OK, "192.0.2.1\nbasura\n192.0.2.2\n");
        var open = await new OpenWorldFeed(http.Client()).FetchAsync(TimeSpan.FromHours(1), CancellationToken.None);
        Assert.Equal([("198.51.100.7", "botnet"), ("203.0.113.5", "atacante")], open.Select(x => (x.Ip.ToString(), x.Type)));

        var blocklist = await new BlocklistDeFeed(http.Client()).FetchAsync(TimeSpan.FromHours(1), CancellationToken.None);
        // The line basura is not an address and is skipped.
        Assert.Equal(["192.0.2.1", "192.0.2.2"], blocklist.Select(x => x.Ip.ToString()));

        // No answers registered: every source fails, so both feeds throw.
        var down = new TestHttp();
        await Assert.ThrowsAsync<HttpRequestException>(() => new OpenWorldFeed(down.Client()).FetchAsync(TimeSpan.FromHours(1), CancellationToken.None));
        await Assert.ThrowsAsync<HttpRequestException>(() => new BlocklistDeFeed(down.Client()).FetchAsync(TimeSpan.FromHours(1), CancellationToken.None));
    }

    [Fact]
    public async Task WorldMonitorEndsQuietlyWhenADownloadFailsAfterTheStop()
    {
        using var stop = new CancellationTokenSource();
        // Cancels the stop token and then fails, so the download error arrives after the stop and
        // the monitor must return without throwing.
        Task<Stream> Offline(string url, CancellationToken ct)
        {
            stop.Cancel();
            throw new HttpRequestException("Name or service not known");
        }
        var monitor = new WorldThreatMonitor(Path.Combine(_dir, "mundo"), new OpenWorldFeed(new TestHttp().Client()), Offline);
        await monitor.RunAsync(stop.Token);
    }

    private const string CheckAnswer = """
        {"data":{"countryCode":"CN","totalReports":3,"reports":[
          {"reportedAt":"2026-12-13T10:00:00+00:00","reporterCountryCode":"us","categories":[14,4]},
          {"reportedAt":"2026-12-13T11:00:00+00:00","reporterCountryCode":"DE","categories":[22]},
          {"reportedAt":"2026-12-13T12:00:00+00:00","reporterCountryCode":"XYZ","categories":[22]}]}}
        """;

    [Fact]
    public async Task AbuseIpdbParsesReportsAndTypesItsRefusals()
    {
        var http = new TestHttp()
            .On("https://api.abuseipdb.com/api/v2/check?ipAddress=192.0.2.9", HttpStatusCode.OK, CheckAnswer)
            .On("https://api.abuseipdb.com/api/v2/check?ipAddress=192.0.2.10", HttpStatusCode.Unauthorized)
            .On("https://api.abuseipdb.com/api/v2/check?ipAddress=192.0.2.11", HttpStatusCode.TooManyRequests, "", ("X-RateLimit-Reset", "1800000000"));
        var client = new AbuseIpdbClient(http.Client());

        var arcs = await client.CheckAsync("llave", IPAddress.Parse("192.0.2.9"), CancellationToken.None);
        // The reporter code is upper-cased, and the report whose code is XYZ is dropped, leaving
        // two arcs.
        Assert.Equal([("CN", "US", "ddos"), ("CN", "DE", "ssh")], arcs.Select(a => (a.FromCountry, a.ToCountry, a.Type)));
        // The API key travels in the Key header.
        Assert.Equal("llave", http.Requests[0].Headers.GetValues("Key").Single());
        Assert.Contains("3 reportes", client.LastSummary);

        // 401 becomes a key exception and 429 a limit exception carrying X-RateLimit-Reset read as
        // Unix seconds.
        await Assert.ThrowsAsync<AbuseIpdbKeyException>(() => client.CheckAsync("llave", IPAddress.Parse("192.0.2.10"), CancellationToken.None));
        var limit = await Assert.ThrowsAsync<AbuseIpdbLimitException>(() => client.CheckAsync("llave", IPAddress.Parse("192.0.2.11"), CancellationToken.None));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1800000000), limit.Reset);
    }

    [Fact]
    public async Task ArcStepStopsOnABadKeyAndPausesOnTheDailyLimit()
    {
        var http = new TestHttp()
            .On("https://api.abuseipdb.com/api/v2/blacklist", HttpStatusCode.OK, """{"data":[{"ipAddress":"192.0.2.20"}]}""")
            .On("https://api.abuseipdb.com/api/v2/check", HttpStatusCode.Forbidden);
        var key = "mala";
        var arcs = new WorldArcMonitor(Path.Combine(_dir, "mundo"), new AbuseIpdbClient(http.Client()), () => key, () => []);
        // After Forbidden the monitor sends no further requests while the key stays the same.
        await arcs.StepAsync(CancellationToken.None);
        var asked = http.Requests.Count;
        await arcs.StepAsync(CancellationToken.None);
        Assert.Equal(asked, http.Requests.Count);
        Assert.Contains("rechazó la llave", arcs.Detail);

        http.On("https://api.abuseipdb.com/api/v2/check", HttpStatusCode.TooManyRequests, "", ("X-RateLimit-Reset", "4000000000"));
        // A new key resumes requests, and the 429 then pauses them until the reset time.
        key = "otra";
        await arcs.StepAsync(CancellationToken.None);
        asked = http.Requests.Count;
        await arcs.StepAsync(CancellationToken.None);
        Assert.Equal(asked, http.Requests.Count);
        Assert.Contains("consultas del día", arcs.Detail);
    }
}
