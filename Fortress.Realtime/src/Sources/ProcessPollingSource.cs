using System.ComponentModel;
using System.Diagnostics;
using Fortress.Realtime.Native;

namespace Fortress.Realtime.Sources;

/// <summary>
/// Programas que arrancan y terminan, vistos comparando la lista de procesos cada segundo. Es lo
/// que queda sin permisos para ETW; un programa que dura menos de un segundo puede pasar sin verse.
/// </summary>
public sealed class ProcessPollingSource : IActivitySource
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(1);

    public string Id => "polling";
    public string Name => "Programas que se abren (sondeo)";
    public bool ProvidesProcessIds => true;

    public async Task RunAsync(Action<ActivityEvent> emit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(emit);
        // Los que ya corrían al empezar no son arranques: solo sirven de base.
        var known = Snapshot();
        using var timer = new PeriodicTimer(Every);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            var now = Snapshot();
            var at = DateTimeOffset.UtcNow;
            foreach (var (key, pid) in now)
                if (!known.ContainsKey(key))
                    emit(new ProcessStarted(pid, ParentOf(pid), ProcessNative.ImagePath(pid), null, at));
            foreach (var (key, pid) in known)
                if (!now.ContainsKey(key))
                    emit(new ProcessExited(pid, at));
            known = now;
        }
    }

    /// <summary>Pid y hora de arranque: el pid solo se recicla, la pareja no.</summary>
    private static Dictionary<(int, long), int> Snapshot()
    {
        var result = new Dictionary<(int, long), int>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                if (p.Id <= 4) continue;
                long started;
                try { started = p.StartTime.ToFileTimeUtc(); }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { started = 0; }
                result[(p.Id, started)] = p.Id;
            }
        }
        return result;
    }

    private static int ParentOf(int pid)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            using var p = Process.GetProcessById(pid);
            return ProcessTree.ParentPid(p.Handle);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return 0;
        }
    }
}
