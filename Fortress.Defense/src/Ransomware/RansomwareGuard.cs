using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Fortress.Engine;
using Fortress.Realtime;
using Fortress.Realtime.Behavior;

namespace Fortress.Defense.Ransomware;

/// <summary>
/// Documentos señuelo en las carpetas protegidas. Nadie los abre a propósito: si uno cambia o
/// desaparece, lo está recorriendo un programa que cifra todo lo que encuentra.
/// </summary>
public sealed class CanaryManager
{
    /// <summary>Uno se ordena antes que todo y otro después, para que un cifrado los toque pronto.</summary>
    private static readonly string[] Names = ["!fortress-no-borrar.docx", "~fortress-no-borrar.xlsx"];

    private readonly ConcurrentDictionary<string, string> _deployed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cuántos señuelos hay puestos y siguen en su sitio.</summary>
    public int Count => _deployed.Keys.Count(File.Exists);

    /// <summary>Si el nombre es el de un señuelo.</summary>
    public static bool IsCanary(string path) => Names.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Pone (o repone) los señuelos en cada carpeta que exista; los que ya están se dejan.</summary>
    public void Deploy(IEnumerable<string> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        foreach (var folder in folders.Where(Directory.Exists))
            foreach (var name in Names)
            {
                var path = Path.Combine(folder, name);
                try
                {
                    if (File.Exists(path))
                    {
                        _deployed.TryAdd(path, Hash(File.ReadAllBytes(path)));
                        continue;
                    }
                    var content = Decoy(name);
                    // Se anota antes de que exista y aparece entero de una vez: así nunca se lee a medias.
                    _deployed[path] = Hash(content);
                    var tmp = path + ".tmp";
                    File.WriteAllBytes(tmp, content);
                    File.Move(tmp, path);
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _deployed.TryRemove(path, out _);
                }
            }
    }

    /// <summary>Si la ruta es un señuelo puesto y ya no está o su contenido cambió.</summary>
    public bool Touched(string path)
    {
        if (!_deployed.TryGetValue(path, out var sha)) return false;
        try { return !File.Exists(path) || Hash(File.ReadAllBytes(path)) != sha; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return true; }
    }

    private static string Hash(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));

    /// <summary>Un documento de Office de verdad (un zip), para que parezca un archivo más.</summary>
    private static byte[] Decoy(string name)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var s = zip.CreateEntry("docProps/app.xml").Open())
            s.Write(Encoding.UTF8.GetBytes($"<Properties><Company>FORTRESS 360</Company><Title>{name}</Title></Properties>"));
        return ms.ToArray();
    }
}

/// <summary>
/// La defensa contra el ransomware: guarda en la bóveda cada versión sana de los documentos
/// protegidos (la que había antes del próximo cambio) y, si se toca un señuelo o se rompen varios
/// documentos en poco tiempo, cierra la bóveda (para que lo cifrado no pise las copias) y da la alerta.
/// </summary>
public sealed class RansomwareGuard(CanaryManager canaries, VersionVault vault, Func<string, bool> isProtected,
    Action<BehaviorAlert, string?> raise, Func<int, ProcessRecord?> process)
{
    /// <summary>Cuántos documentos rotos en <see cref="BurstWindow"/> cuentan como ataque.</summary>
    public const int BurstCount = 5;
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(1);

    /// <summary>Durante un ataque llegan cientos de señales: una alerta por minuto basta.</summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMinutes(1);

    private readonly Channel<FileActivity> _queue = Channel.CreateBounded<FileActivity>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly Queue<DateTimeOffset> _broken = new();
    private DateTimeOffset _lastAlert = DateTimeOffset.MinValue;
    private long _attacks;

    /// <summary>Ataques detectados desde que arrancó.</summary>
    public long Attacks => Interlocked.Read(ref _attacks);

    /// <summary>Recibe la actividad del tiempo real; solo encola lo de las carpetas protegidas.</summary>
    public void OnActivity(ActivityEvent e)
    {
        if (e is FileActivity f && (isProtected(f.Path) || (f.OldPath is { } old && isProtected(old))))
            _queue.Writer.TryWrite(f);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var f in _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                Handle(f);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>La copia de partida: cada documento que vale la pena de las carpetas protegidas.</summary>
    public async Task BaselineAsync(IEnumerable<string> folders, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folders);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var n = 0;
        foreach (var folder in folders.Where(Directory.Exists))
            foreach (var path in Directory.EnumerateFiles(folder, "*", options))
            {
                ct.ThrowIfCancellationRequested();
                if (CanaryManager.IsCanary(path) || !VersionVault.Worth(path)) continue;
                if (Read(path) is { } content)
                    vault.Store(path, content, File.GetLastWriteTimeUtc(path));
                // Sin acaparar el hilo: la copia de partida puede recorrer miles de documentos.
                if (++n % 100 == 0) await Task.Yield();
            }
    }

    private void Handle(FileActivity f)
    {
        if (canaries.Touched(f.Path) || (f.OldPath is { } old && canaries.Touched(old)))
        {
            Attack(f, $"Un programa cambió o borró el documento señuelo «{Path.GetFileName(f.OldPath ?? f.Path)}» que nadie abre a propósito.");
            return;
        }
        if (CanaryManager.IsCanary(f.Path) || f.Change == FileChange.Deleted || !VersionVault.Worth(f.Path))
            return;
        if (Read(f.Path) is not { } content)
            return;

        // Un renombrado se juzga por el formato que tenía: «informe.docx» que pasa a «informe.docx.locked».
        var judged = f.Change == FileChange.Renamed && f.OldPath is { } before ? before : f.Path;
        if (DocumentIntegrity.Check(judged, content) != DocumentState.Broken)
        {
            vault.Store(f.Path, content, f.Time);
            return;
        }

        _broken.Enqueue(f.Time);
        while (_broken.Count > 0 && f.Time - _broken.Peek() > BurstWindow) _broken.Dequeue();
        if (_broken.Count >= BurstCount)
            Attack(f, $"{_broken.Count} documentos protegidos quedaron ilegibles (cifrados) en menos de {(int)BurstWindow.TotalSeconds} s.");
    }

    private void Attack(FileActivity f, string why)
    {
        // Lo primero: que lo que se cifre de aquí en más no reemplace las copias buenas.
        vault.EnterLockdown(f.Time);
        if (f.Time - _lastAlert < Quiet) return;
        _lastAlert = f.Time;
        Interlocked.Increment(ref _attacks);
        var pid = f.Pid ?? 0;
        var p = pid > 0 ? process(pid) : null;
        raise(new BehaviorAlert("ransomware", "Ataque de ransomware", Verdict.Malicious, Severity.Certain, pid, p?.ImagePath,
            why + " El respaldo quedó cerrado: tus copias están a salvo y se pueden restaurar.", Kill: true, f.Time), f.OldPath ?? f.Path);
    }

    private byte[]? Read(string path)
    {
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (s.Length == 0 || s.Length > vault.MaxFileBytes) return null;
            var content = new byte[s.Length];
            s.ReadExactly(content);
            return content;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
