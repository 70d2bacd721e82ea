using System.IO.Compression;
using Fortress.Core.Storage;
using Fortress.Engine;
using Fortress.Engine.Engines;
using Fortress.Engine.Scanning;

namespace Fortress.Tests;

public sealed class EngineTests : IDisposable
{
    private const string Dropper = "$u='http://malo.example/a.ps1'\r\nIEX (New-Object Net.WebClient).DownloadString($u)\r\n";
    private readonly TestData _data = new();
    private readonly string _dir;
    private readonly SignatureStore _signatures;

    public EngineTests()
    {
        _dir = _data.Folder("motor");
        _signatures = new SignatureStore(_data.Database);
        _signatures.Load();
    }

    public void Dispose() => _data.Dispose();

    /// <summary>The engines in the order Program.cs registers them.</summary>
    private FileScanner Scanner(FileScannerOptions? options = null) => new(new IScanEngine[]
    {
        new HashSignatureEngine(_signatures),
        new YaraXEngine(Path.Combine(_dir, "rules"), timeoutSeconds: 10, Path.Combine(_dir, "reglas")),
        new AmsiEngine(), new PeAnalyzer(), new ScriptAnalyzer(),
    }, options);

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    private static byte[] Zip(params (string Name, byte[] Content)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, content) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(content);
        return ms.ToArray();
    }

    [Fact]
    public void ProgramRenamedToDocumentIsFlaggedByThePeAnalyzer()
    {
        var path = Write("factura.pdf", File.ReadAllBytes(typeof(EngineTests).Assembly.Location));
        var r = Scanner().Scan(path, DirectFileAccess.Instance, CancellationToken.None);
        Assert.Equal(FileScanStatus.Scanned, r.Status);
        Assert.Equal(FileKind.PortableExecutable, r.Kind);
        Assert.Equal(Verdict.Suspicious, r.Verdict);
        Assert.Contains(r.Findings, f => f.EngineId == "pe" && f.Detail.Contains("ejecutable disfrazado"));
    }

    [Fact]
    public void DropperScriptIsFlaggedAndOrdinaryScriptIsNot()
    {
        var scanner = Scanner();
        var bad = scanner.Scan(Write("actualizar.ps1", System.Text.Encoding.UTF8.GetBytes(Dropper)), DirectFileAccess.Instance, CancellationToken.None);
        Assert.Equal(Verdict.Suspicious, bad.Verdict);
        Assert.Contains(bad.Findings, f => f.EngineId == "script" && f.Detail.Contains("Descarga"));

        var ok = scanner.Scan(Write("copia.bat", "@echo off\r\nxcopy C:\\datos D:\\copia /s\r\n"u8.ToArray()), DirectFileAccess.Instance, CancellationToken.None);
        Assert.Equal(Verdict.Clean, ok.Verdict);
    }

    [Fact]
    public void ScriptInsideZipAndZipInZipIsFoundWithItsInnerPath()
    {
        var script = System.Text.Encoding.UTF8.GetBytes(Dropper);
        var scanner = Scanner();
        var two = scanner.Scan(Write("envio.zip", Zip(("leeme.txt", "hola"u8.ToArray()), ("fotos.zip", Zip(("payload.ps1", script))))),
            DirectFileAccess.Instance, CancellationToken.None);
        Assert.Equal(Verdict.Suspicious, two.Verdict);
        Assert.Contains(two.Findings, f => f.Detail.StartsWith("Dentro del comprimido: envio.zip → fotos.zip → payload.ps1."));
    }

    [Fact]
    public void ArchivePastTheLimitsIsReportedIncomplete()
    {
        var entries = Enumerable.Range(0, 5).Select(i => ($"n{i}.txt", "nada"u8.ToArray())).ToArray();
        var r = Scanner(new FileScannerOptions { Archives = new ArchiveLimits { MaxEntries = 2 } })
            .Scan(Write("muchos.zip", Zip(entries)), DirectFileAccess.Instance, CancellationToken.None);
        Assert.Equal(FileScanStatus.Scanned, r.Status);
        Assert.Contains("se revisó solo una parte", r.Message);

        var broken = Scanner().Scan(Write("roto.zip", [.. "PK\x03\x04"u8, .. new byte[200]]), DirectFileAccess.Instance, CancellationToken.None);
        Assert.Contains("se revisó solo una parte", broken.Message);
    }

    [Fact]
    public void YaraWithoutItsNativeLibraryIsUnavailableAndNeverThrows()
    {
        Write(Path.Combine("rules", "a.yar"), "rule a { condition: true }"u8.ToArray());
        var yara = new YaraXEngine(Path.Combine(_dir, "rules"), 10, Path.Combine(_dir, "no-existe"));
        yara.Reload();
        var r = Scanner().Scan(Write("x.txt", "hola"u8.ToArray()), DirectFileAccess.Instance, CancellationToken.None);
        Assert.Equal(Verdict.Clean, r.Verdict);
        Assert.Null(r.Message);
    }

    [Fact]
    public void FolderWalkerSkipsExcludedDeepLinkedAndUnreadable()
    {
        Write(Path.Combine("raiz", "a.txt"), [1]);
        Write(Path.Combine("raiz", "sub", "b.txt"), [1]);
        Write(Path.Combine("raiz", "sub", "hondo", "c.txt"), [1]);
        Write(Path.Combine("raiz", "fuera", "d.txt"), [1]);
        Write(Path.Combine("otro", "e.txt"), [1]);
        Directory.CreateSymbolicLink(Path.Combine(_dir, "raiz", "enlace"), Path.Combine(_dir, "otro"));
        var walker = new FolderWalker(DirectFileAccess.Instance,
            new WalkOptions { MaxDepth = 1, Exclusions = [Path.Combine(_dir, "raiz", "fuera")] });

        var files = walker.Files([Path.Combine(_dir, "raiz"), Path.Combine(_dir, "no-existe"), Path.Combine(_dir, "otro", "e.txt")], CancellationToken.None)
            .Select(f => Path.GetRelativePath(_dir, f)).Order().ToList();

        Assert.Equal([Path.Combine("otro", "e.txt"), Path.Combine("raiz", "a.txt"), Path.Combine("raiz", "sub", "b.txt")], files);
        Assert.Equal(1, walker.SkippedDirectories);
    }
}
