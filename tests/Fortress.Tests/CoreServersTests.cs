/*
 * Tests the signed-download clients and two hosts against fake HTTP answers from TestHttp. Signed
 * shapes any object like a server answer: its JSON bytes and a P-256 ECDSA signature over them,
 * both as unpadded base64url, and each updater gets the matching public key as PEM. The tests
 * cover the list updater, the program updater, cloud enrolment and policy, the world threat host
 * and the rotating JSON file logger.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fortress.Contracts;
using Fortress.Core.Cloud;
using Fortress.Core.Defense;
using Fortress.Core.Intel;
using Fortress.Core.Licensing;
using Fortress.Core.Logging;
using Fortress.Core.Quarantine;
using Fortress.Core.Realtime;
using Fortress.Core.Storage;
using Fortress.Core.Updates;
using Fortress.Defense.Intel;
using Fortress.Defense.Network;
using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

public sealed class CoreServersTests : IDisposable
{
    private readonly TestData _data = new();
    /// <summary>
    /// One P-256 key signs every fake answer; a second key created inside a test makes signatures
    /// that must be refused.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        _data.Dispose();
    }

    /// <summary>
    /// Base64url without padding: + and / become - and _ and trailing = are dropped, so 3 bytes
    /// give 4 characters and 1 byte gives 2.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A signed answer in the servers' style: the data and the signature over its bytes.</summary>
    private string Signed(object content, ECDsa? by = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(content);
        // Rfc3279DerSequence makes a DER-encoded signature rather than the fixed 64-byte r and s
        // concatenation.
        var sig = (by ?? _key).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new { datos = B64Url(bytes), firma = B64Url(sig) });
    }

    private static byte[] Gzip(string text)
    {
        using var ms = new MemoryStream();
        // The GZipStream is disposed inside the using so its footer is written before ToArray, and
        // leaveOpen keeps the MemoryStream usable.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true)) gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    [Fact]
    public async Task ListUpdaterInstallsASignedCatalogAndReloadsAndRefusesBadOnes()
    {
        var folder = Path.Combine(_data.Paths.Root, "listas");
        var signatures = new SignatureStore(_data.Database) { OwnListFile = Path.Combine(folder, "propias-huellas.txt") };
        var intel = new ThreatIntel(Path.Combine(_data.Paths.Root, "web", "dominios.txt"), Path.Combine(_data.Paths.Root, "web", "ips.txt"),
            Path.Combine(folder, "dominios.txt"), Path.Combine(folder, "ips.txt"));
        var yara = new YaraXEngine(Path.Combine(_data.Paths.Root, "rules"), 10, Path.Combine(folder, "reglas"));
        var reloads = 0;
        // The u8 literal makes the hash cover the four UTF-8 bytes of malo.
        var sha = Convert.ToHexStringLower(SHA256.HashData("malo"u8));
        var files = new Dictionary<string, byte[]>
        {
            ["dominios.txt.gz"] = Gzip("malo.example\n"),
            ["reglas.json.gz"] = Gzip("""[{"archivo":"prueba.yar","texto":"rule prueba { condition: false }"},{"archivo":"../fuera.yar","texto":"x"}]"""),
            ["propias.txt.gz"] = Gzip($"dominio propio.example\nip 192.0.2.50\nhuella {sha} Propia.Prueba\n"),
        };
        // The catalogue is built from files at call time, so later edits are picked up; badHashFor
        // puts 64 zeros in one entry's hash so that download fails its check.
        object Catalog(long version, string? badHashFor = null) => new
        {
            version,
            archivos = files.Select(f => new
            {
                nombre = f.Key, sha256 = f.Key == badHashFor ? new string('0', 64) : Convert.ToHexStringLower(SHA256.HashData(f.Value)),
                bytes = f.Value.LongLength, url = "/archivos/" + f.Key,
            }),
        };
        // Calling On again with this URL later changes the catalogue answer for the following
        // updates.
        var http = new TestHttp().On("https://listas.test/v1/fortress/listas", HttpStatusCode.OK, Signed(Catalog(3)));
        foreach (var name in files.Keys)
            http.On("https://listas.test/archivos/" + name, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(files[name]) });
        // The reload callback reloads YARA, intel and signatures together and counts calls, so the
        // asserts can tell that a refused update reloads nothing.
        var updater = new ListUpdater(folder, "https://listas.test", _key.ExportSubjectPublicKeyInfoPem(), () => true,
            () => { yara.Reload(); intel.Reload(); signatures.Load(); reloads++; },
            _data.Settings, _data.Events, NullLogger<ListUpdater>.Instance, () => http);

        // Version 3 installs with one reload, and the domain, IP, hash and rule files it brought
        // are all in effect.
        Assert.True(await updater.UpdateAsync());
        Assert.Equal(1, reloads);
        Assert.Equal(3, updater.Version);
        Assert.Null(updater.LastError);
        Assert.Equal("malo.example", intel.MatchDomain("www.malo.example"));
        Assert.Equal("propio.example", intel.MatchDomain("propio.example"));
        Assert.True(intel.IsBlockedIp(IPAddress.Parse("192.0.2.50")));
        Assert.Equal("Propia.Prueba", signatures.Find(sha));
        // Only prueba.yar is installed; the entry named ../fuera.yar, which points outside the
        // folder, is left out.
        Assert.Equal(["prueba.yar"], Directory.GetFiles(updater.RulesFolder).Select(Path.GetFileName));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        http.On("https://listas.test/v1/fortress/listas", HttpStatusCode.OK, Signed(Catalog(4), other));
        // A catalogue signed by the other key is refused with a signature error.
        Assert.False(await updater.UpdateAsync());
        Assert.Contains("firma", updater.LastError);

        files["dominios.txt.gz"] = Gzip("otro.example\n");
        http.On("https://listas.test/v1/fortress/listas", HttpStatusCode.OK, Signed(Catalog(5, badHashFor: "dominios.txt.gz")));
        // The new dominios file no longer matches its catalogue hash, so version 5 is refused and
        // the old file, version 3 and the reload count all stay.
        Assert.False(await updater.UpdateAsync());
        Assert.Contains("dañado", updater.LastError);
        Assert.Equal(3, updater.Version);
        Assert.Equal(1, reloads);
        Assert.Equal("malo.example\n", File.ReadAllText(Path.Combine(folder, "dominios.txt")));

        // A directory sitting at dominios.txt.nuevo is expected to make version 6 fail with an
        // error.
        Directory.CreateDirectory(Path.Combine(folder, "dominios.txt.nuevo"));
        http.On("https://listas.test/v1/fortress/listas", HttpStatusCode.OK, Signed(Catalog(6)));
        Assert.False(await updater.UpdateAsync());
        Assert.NotNull(updater.LastError);
    }

    [Fact]
    public async Task ProgramUpdaterRecordsASignedNewVersionAndRefusesAnUnsignedOne()
    {
        var manifest = new { version = "1.2.0", notas = "Mejoras", instaladores = new[] { new { version = "1.2.0", url = "/i/1.2.0.exe", sha256 = new string('a', 64), bytes = 10L } } };
        var http = new TestHttp().On("https://act.test/v1/fortress/actualizacion", HttpStatusCode.OK, Signed(manifest));
        var updater = new ProgramUpdater(_data.Settings, _data.Events, "1.0.0", "https://act.test", _key.ExportSubjectPublicKeyInfoPem(),
            Path.Combine(_data.Paths.Root, "actualizaciones"), null, () => true, NullLogger<ProgramUpdater>.Instance, () => http);

        // With install false the check is expected only to report the newer version and its notes.
        var status = await updater.CheckAsync(install: false);
        Assert.Equal("available", status.State);
        Assert.Equal("1.2.0", status.Available);
        Assert.Equal("Mejoras", status.Notes);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // with { } copies the anonymous manifest unchanged, so only the signing key differs from
        // the accepted answer.
        http.On("https://act.test/v1/fortress/actualizacion", HttpStatusCode.OK, Signed(manifest with { }, other));
        var refused = await updater.CheckAsync(install: false);
        Assert.Equal("error", refused.State);
        Assert.Contains("firma", refused.LastError);
    }

    [Fact]
    public async Task CloudAgentEnrolsAppliesThePolicyReportsLocksAndEndsOnA401()
    {
        var root = _data.Folder("rt");
        var signatures = new SignatureStore(_data.Database);
        signatures.Load();
        // Hash signatures and the script analyzer are the only engines this host needs here.
        var scanner = new FileScanner([new HashSignatureEngine(signatures), new ScriptAnalyzer()]);
        var quarantine = new QuarantineStore(_data.Paths, _data.Database, NullLogger<QuarantineStore>.Instance, false);
        var incidents = new IncidentStore(_data.Database, _data.Events);
        // As Program.cs joins them, with no licence.
        var (license, defense) = _data.Unlicensed(incidents, quarantine, scanner, root);
        using var _ = defense;
        using var realtime = new RealtimeHost(new RealtimeSettings { Roots = [root] }, scanner, quarantine,
            incidents, _data.Database, _data.Events, _data.Paths, NullLogger<RealtimeHost>.Instance, [defense])
        {
            IsLicensed = () => true,
            BehaviorAllowed = () => license.Allows("behavior"),
            EditionKey = () => license.Edition,
        };
        // The realtime host starts switched off so the test can see the policy turn it on.
        await realtime.SetAsync(false);

        // Enrolment answer carrying policy version 2, which requires real-time protection and USB
        // blocking.
        var enroll = new
        {
            deviceId = Guid.NewGuid(), token = "secreto", clientName = "Empresa S.A.",
            policy = new { version = 2, realtimeRequired = true, usbMode = "Block", telemetry = "full", heartbeatMinutes = 10 },
        };
        // The heartbeat answers 401, which the first StepAsync must treat as the end of enrolment.
        var http = new TestHttp()
            .On("https://consola.test/api/v1/devices/enroll", HttpStatusCode.OK, JsonSerializer.Serialize(enroll))
            .On("https://consola.test/api/v1/devices/policy/applied", HttpStatusCode.OK, "{}")
            .On("https://consola.test/api/v1/devices/heartbeat", HttpStatusCode.Unauthorized);
        // Off Windows the USB policy cannot be written: the USB item is reported as not applied, and why.
        using var agent = new CloudAgent(_data.Settings, new LocalCloudTarget(realtime, defense, quarantine), _data.Events, "1.0.0", false,
            NullLogger<CloudAgent>.Instance, () => http);

        // The first call, with an http address and no device name, is expected to fail; the second
        // uses https with a trailing slash.
        Assert.False((await agent.EnrollAsync("http://consola.test", "codigo", null, "ana")).Ok);
        var (ok, message) = await agent.EnrollAsync("https://consola.test/", "codigo", "PC-1", "ana");
        Assert.True(ok, message);
        Assert.True(agent.Enrolled);
        Assert.True(realtime.Enabled);
        var status = agent.Status();
        Assert.Equal(2, status.AppliedVersion);
        Assert.Equal("PC-1", status.DeviceName);
        Assert.Contains(status.Results!, r => r.Item == "realtime" && r.Ok);
        // Because the USB item failed the device is not compliant, yet both items are locked with
        // the client's name in the lock message.
        Assert.Contains(status.Results!, r => r.Item == "usb" && !r.Ok && r.Detail!.StartsWith("Windows no dejó", StringComparison.Ordinal));
        Assert.False(status.Compliant);
        Assert.Equal(["realtime", "usb"], agent.Locks());
        Assert.Contains("Empresa S.A.", agent.LockMessage("realtime"));
        // The applied report sent to the console names policy version 2.
        var applied = http.Requests.Single(r => r.RequestUri!.AbsolutePath.EndsWith("/applied", StringComparison.Ordinal));
        Assert.Equal(2, JsonSerializer.Deserialize(await applied.Content!.ReadAsStringAsync(), CloudJsonContext.Default.PolicyAppliedRequest)!.Version);

        // After the 401 the agent is revoked and every lock is released.
        await agent.StepAsync(CancellationToken.None);
        Assert.False(agent.Enrolled);
        Assert.True(agent.Status().Revoked);
        Assert.Empty(agent.Locks());
        Assert.Null(agent.LockMessage("realtime"));
        await realtime.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task WorldIntelHostShowsAttacksCountriesAndSourcesOfItsMonitor()
    {
        // Two Feodo addresses and one IPsum address make three reports.
        var http = new TestHttp()
            .On(OpenWorldFeed.FeodoUrl, HttpStatusCode.OK, """[{"ip_address":"198.51.100.7"},{"ip_address":"198.51.100.8"}]""")
            .On(OpenWorldFeed.IpsumUrl, HttpStatusCode.OK, "203.0.113.5\t4\n");
        // A gzip CSV of IP range and country: 198.51.100.x maps to CN and 203.0.113.x to RU,
        // giving CN 2 and RU 1; MinGeoEntries is lowered to 1 for this two-line table.
        static Task<Stream> Geo(string url, CancellationToken ct)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                gz.Write("198.51.100.0,198.51.100.255,CN\n203.0.113.0,203.0.113.255,RU\n"u8);
            ms.Position = 0;
            return Task.FromResult<Stream>(ms);
        }
        var folder = Path.Combine(_data.Paths.Root, "mundo");
        var monitor = new WorldThreatMonitor(folder, new OpenWorldFeed(http.Client()), Geo, new WorldMonitorOptions { MinGeoEntries = 1 });
        // The arc monitor gets the host's key and the monitor's recent IPs; with no key set, arcs
        // are expected to be simulated from the three reports.
        var host = new WorldIntelHost(monitor, _data.Settings, _data.Events,
            h => new WorldArcMonitor(folder, new AbuseIpdbClient(http.Client()), h.Key, () => h.Monitor.RecentIps(500)))
        { IsLicensed = () => true };
        await monitor.UpdateOnceAsync(CancellationToken.None);

        var s = host.Status();
        Assert.True(s.Enabled);
        Assert.Equal(3, s.Reports);
        Assert.Equal(3, s.Recent.Count);
        Assert.Equal([("CN", 2), ("RU", 1)], s.Countries.Select(c => (c.Country, c.Count)));
        Assert.Contains(s.Recent, a => a.Country == "CN" && a.CountryName == Countries.All["CN"].Name);
        Assert.Contains(s.Types, t => t.Id == "botnet" && t.Count == 2);
        Assert.False(s.ArcsConfigured);
        Assert.True(s.ArcsSimulated);
        Assert.Equal(3, s.ArcsTotal);
        Assert.Equal([monitor.Feed.Name, "DB-IP", "Natural Earth", "FORTRESS 360"], s.Sources.Select(x => x.Name));

        // Turning the host off also ends the simulated arcs.
        await host.SetAsync(false, "ana");
        Assert.False(host.Enabled);
        Assert.False(host.Status().ArcsSimulated);
    }

    [Fact]
    public void FileLoggerWritesJsonLinesAndRotates()
    {
        var dir = Path.Combine(_data.Paths.Root, "logs-prueba");
        // 1024 bytes per file and at most three files force several rotations over forty warnings.
        using (var provider = new JsonFileLoggerProvider(dir, maxBytes: 1024, maxFiles: 3))
        {
            var log = provider.CreateLogger("Prueba");
            // Debug is expected to be filtered out, so this text must appear in no file.
            log.LogDebug("no se escribe");
            for (var i = 0; i < 40; i++) log.LogWarning("Mensaje número {N}", i);
            Assert.True(provider.TotalBytes() > 1024);
        }

        // fortress.log stays the current file beside two numbered older ones, three files in all.
        Assert.Equal(["fortress.1.log", "fortress.2.log", "fortress.log"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        var lines = File.ReadAllLines(Path.Combine(dir, "fortress.log"));
        var last = JsonDocument.Parse(lines[^1]).RootElement;
        Assert.Equal("Mensaje número 39", last.GetProperty("message").GetString());
        Assert.Equal("Warning", last.GetProperty("level").GetString());
        // No file may exceed the 1024-byte limit after rotation.
        Assert.All(Directory.GetFiles(dir), f => Assert.True(new FileInfo(f).Length <= 1024));
        Assert.DoesNotContain(Directory.GetFiles(dir).SelectMany(File.ReadAllLines), l => l.Contains("no se escribe"));
    }
}
