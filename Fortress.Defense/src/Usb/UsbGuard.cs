/*
 * Watches removable drives, scans each one that appears with the file scanner, and reads or writes
 * the Windows removable-storage policy. RunAsync polls the volume list every two seconds and
 * compares roots with the previous tick. For each new root it builds a report, either an unscanned
 * one when the mode is Off or one from ScanVolume. ScanVolume walks the drive, scans files and
 * adds shortcut and autorun warnings from Tricks. Reports are kept newest first under a lock and
 * passed to Scanned, while ReadPolicy and WritePolicy map UsbMode to the Deny_Read, Deny_Write and
 * Deny_Execute registry values.
 */
using System.Runtime.Versioning;
using System.Text;
using Fortress.Engine;
using Fortress.Engine.Scanning;
using Microsoft.Win32;

namespace Fortress.Defense.Usb;

public sealed record UsbVolume(string Root, string Label, long Size);

public sealed record UsbScanReport(UsbVolume Volume, int Files, int Skipped,
    IReadOnlyList<FileScanResult> Detections, IReadOnlyList<string> Warnings, DateTimeOffset Time);

[SupportedOSPlatform("windows")]
public sealed class UsbGuard(FileScanner scanner, Func<IEnumerable<UsbVolume>>? volumes = null)
{
    private readonly FileScanner _scanner = scanner;
    public const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";

    /// <summary>
    /// The volume source can be injected; without one, RemovableVolumes lists the real drives.
    /// </summary>
    private readonly Func<IEnumerable<UsbVolume>> _volumes = volumes ?? RemovableVolumes;
    private readonly List<UsbScanReport> _reports = [];
    private readonly object _lock = new();

    public event Action<UsbScanReport>? Scanned;

    public IReadOnlyList<UsbScanReport> Reports
    {
        // Returns a copy taken under the lock, so callers can enumerate it while RunAsync inserts.
        get { lock (_lock) { return _reports.ToList(); } }
    }

    /// <summary>
    /// Filtering on IsReady comes before Select because reading VolumeLabel or TotalSize on a drive
    /// that is not ready throws.
    /// </summary>
    public static IEnumerable<UsbVolume> RemovableVolumes()
        => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => new UsbVolume(d.RootDirectory.FullName, d.VolumeLabel, d.TotalSize));

    public async Task RunAsync(Func<UsbMode> mode, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // Drives already present at start are seeded as known, so only drives inserted later are
        // scanned.
        var known = _volumes().Select(v => v.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        // Cancelling ct makes the wait throw OperationCanceledException, which ends the loop.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            List<UsbVolume> volumes;
            // A drive pulled out while it is listed is left for the next tick, not the end of the loop.
            try { volumes = _volumes().ToList(); }
            catch (IOException) { continue; }
            foreach (var v in volumes.Where(v => !known.Contains(v.Root)))
            {
                // The mode is read for each new volume, so a change applies to the next drive; Off
                // yields a report with zero counts.
                var report = mode() == UsbMode.Off
                    ? new UsbScanReport(v, 0, 0, Array.Empty<FileScanResult>(),
                        new[] { "Modo «Permitir»: no se analizó." }, DateTimeOffset.UtcNow)
                    : ScanVolume(v, ct);
                lock (_lock)
                {
                    _reports.Insert(0, report);
                    // Keeps at most 50 reports; when a 51st is inserted at the front, the oldest
                    // one at the end is dropped.
                    if (_reports.Count > 50) _reports.RemoveAt(_reports.Count - 1);
                }
                // Raised outside the lock on the polling path, so a slow handler delays the next
                // poll.
                Scanned?.Invoke(report);
            }
            // Replacing the set each tick means a drive that is removed and reinserted is scanned
            // again.
            known = volumes.Select(v => v.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Analiza hasta 5.000 ficheros con profundidad limitada.</summary>
    public UsbScanReport ScanVolume(UsbVolume v, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(v);
        var walker = new FolderWalker(DirectFileAccess.Instance, new WalkOptions { MaxDepth = 4 });
        var detections = new List<FileScanResult>();
        var warnings = new List<string>();
        var files = 0;
        var skipped = 0;
        // Take(5000) counts every path the walker yields, skipped ones included, and stops the
        // walk there.
        foreach (var path in walker.Files([v.Root], ct).Take(5000))
        {
            var r = _scanner.Scan(path, DirectFileAccess.Instance, ct);
            // Skipped files count only in Skipped, never in Files or detections.
            if (r.Status == FileScanStatus.Skipped) { skipped++; continue; }
            files++;
            // Any verdict other than Clean is kept as a detection.
            if (r.Verdict != Verdict.Clean) detections.Add(r);
        }
        try
        {
            // Tricks is lazy, so its exceptions surface during AddRange, inside this try.
            warnings.AddRange(Tricks(v.Root));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A locked shortcut or a drive pulled out mid-check ends this check, not the USB loop.
            warnings.Add("No se pudo terminar la revisión de la memoria: " + e.Message);
        }
        return new UsbScanReport(v, files, skipped, detections, warnings, DateTimeOffset.UtcNow);
    }

    // Signos del «virus de accesos directos» y del autorun.
    internal static IEnumerable<string> Tricks(string root)
    {
        var autorun = Path.Combine(root, "autorun.inf");
        if (File.Exists(autorun))
        {
            // Latin1 maps every byte to one character, so any file content can be searched without
            // decoding errors.
            var t = File.ReadAllText(autorun, Encoding.Latin1);
            if (t.Contains("open=", StringComparison.OrdinalIgnoreCase)
                || t.Contains("shellexecute=", StringComparison.OrdinalIgnoreCase)
                || t.Contains(@"shell\", StringComparison.OrdinalIgnoreCase))
                yield return "autorun.inf intenta ejecutar un programa al conectar la memoria.";
        }
        string[] entries;
        // If listing fails, enumeration stops quietly; an autorun warning already yielded is kept.
        try { entries = Directory.GetFileSystemEntries(root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { yield break; }
        // Only hidden folders directly under the root are counted.
        var hiddenDirs = entries.Count(e => Directory.Exists(e)
            && File.GetAttributes(e).HasFlag(FileAttributes.Hidden));
        foreach (var e in entries.Where(e => e.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)))
        {
            // The bytes are decoded both as UTF-16 and as Latin1 so that both wide and single-byte
            // strings inside the shortcut can be matched.
            var raw = Encoding.Unicode.GetString(File.ReadAllBytes(e)) + Encoding.Latin1.GetString(File.ReadAllBytes(e));
            if (raw.Contains("cmd.exe", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("powershell", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("wscript", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("rundll32", StringComparison.OrdinalIgnoreCase))
                yield return $"«{Path.GetFileName(e)}» es un acceso directo que abre una consola" +
                    (hiddenDirs > 0 ? " y hay carpetas ocultas: es el «virus de accesos directos»." : ".");
        }
    }

    // ---------- política de dispositivos de almacenamiento extraíble ----------
    //   Deny_Read=1 + Deny_Write=1 + Deny_Execute=1  →  bloqueo total
    //   Deny_Write=1                                 →  solo lectura
    //   todos a 0                                    →  permitido

    public static UsbMode ReadPolicy(UsbMode fallback)
    {
        // Off Windows there is no policy key, which reads like a missing key: the fallback.
        if (!OperatingSystem.IsWindows()) return fallback;
        // A missing key leaves k null, so every check below fails and the fallback is returned.
        using var k = Registry.LocalMachine.OpenSubKey(PolicyKey);
        // Deny_Read=1 means Block whatever Deny_Write holds; only values stored as int match.
        if (k?.GetValue("Deny_Read") is int deny && deny == 1) return UsbMode.Block;
        if (k?.GetValue("Deny_Write") is int wr && wr == 1) return UsbMode.ReadOnly;
        // Values written as 0 allow the drives, so a stored ReadOnly or Block no longer holds.
        if (k?.GetValue("Deny_Write") is 0 && fallback is UsbMode.ReadOnly or UsbMode.Block) return UsbMode.Off;
        return fallback;
    }

    public static void WritePolicy(UsbMode mode)
    {
        // Off Windows there is no policy to write: refused like a write Windows does not allow.
        if (!OperatingSystem.IsWindows()) throw new UnauthorizedAccessException("La política de memorias USB solo existe en Windows.");
        // Writing under HKLM without the needed rights throws.
        using var k = Registry.LocalMachine.CreateSubKey(PolicyKey, writable: true)!;
        // Off writes all three values as 0 rather than deleting them.
        k.SetValue("Deny_Read", mode == UsbMode.Block ? 1 : 0, RegistryValueKind.DWord);
        // Block writes 1,1,1, ReadOnly writes 0,1,0 and Off writes 0,0,0 for read, write and
        // execute.
        k.SetValue("Deny_Write", mode is UsbMode.Block or UsbMode.ReadOnly ? 1 : 0, RegistryValueKind.DWord);
        // ReadPolicy never reads Deny_Execute.
        k.SetValue("Deny_Execute", mode == UsbMode.Block ? 1 : 0, RegistryValueKind.DWord);
    }
}
