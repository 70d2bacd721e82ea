using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace Fortress.Realtime;

/// <summary>
/// What is running right now — the thing behind the question every rule eventually asks, "what did this
/// program start, and who started it".
/// </summary>
/// <remarks>
/// ETW tells it process-by-process (a start and a stop). A rule or the dashboard needs the other shape —
/// given a pid, its image, the command line, and whether it is still alive. The tree is fed from that
/// feed, and seeded from the processes already running the moment we connect, since a collector that only
/// knows about processes started after it did would be blind to the one already doing something.
/// </remarks>
public sealed class ProcessTable
{
    private readonly ConcurrentDictionary<int, ProcessRecord> _byPid = new();
    private readonly TimeSpan _keepExited;

    /// <param name="keepExited">
    /// How long a process that has gone stays queryable. An exited process is exactly what a spawn rule
    /// wants to find — the spawn can finish well after the thing it spawned has.
    /// </param>
    public ProcessTable(TimeSpan? keepExited = null) => _keepExited = keepExited ?? TimeSpan.FromMinutes(5);

    /// <summary>How many processes are known, alive or not.</summary>
    public int Count => _byPid.Count;

    /// <summary>Folds one observation into the table. Anything that is not about a process is ignored.</summary>
    public void Apply(ActivityEvent e)
    {
        switch (e)
        {
            case ProcessStarted started:
                // A later start for the same pid replaces the old record outright, exited or not,
                // since pids are reused.
                _byPid[started.Pid] = new ProcessRecord(
                    started.Pid,
                    started.ParentPid,
                    started.ImagePath,
                    started.CommandLine,
                    started.Time);
                break;

            case ProcessExited exited:
                // Kept rather than removed: a rule reacting to an exit, or a report built afterwards, still
                // wants to know what the process was.
                if (_byPid.TryGetValue(exited.Pid, out var record))
                    record.Exited = exited.Time;

                break;
        }
    }

    /// <summary>The process with this pid, or null if it is unknown.</summary>
    public ProcessRecord? Get(int pid) => _byPid.GetValueOrDefault(pid);

    /// <summary>
    /// Seeds the table with what is already running, because ETW only reports from the moment it is
    /// switched on. Without this a process that was already there when the engine started would be unknown.
    /// </summary>
    /// <param name="imagePath">The image behind a pid, or null where the platform cannot say.</param>
    /// <param name="parentPid">The parent of a pid, or 0 where that too cannot be had.</param>
    /// <param name="commandLine">The command line behind a pid, or null where unavailable.</param>
    /// <returns>How many processes were added — pids we already knew are left as we knew them.</returns>
    public int SeedRunning(Func<int, string?> imagePath, Func<int, int> parentPid, Func<int, string?>? commandLine = null)
    {
        ArgumentNullException.ThrowIfNull(imagePath);
        ArgumentNullException.ThrowIfNull(parentPid);

        var added = 0;
        foreach (var process in Process.GetProcesses())
        {
            // Every Process object from GetProcesses holds a handle; disposing each one inside the
            // loop keeps a machine with hundreds of processes from holding them all until
            // collection.
            using (process)
            {
                // 0 and 4 are "System Idle" and "System" — no image, no parent, nobody spawned them.
                if (process.Id <= 4 || _byPid.ContainsKey(process.Id))
                    continue;

                DateTimeOffset started;
                try
                {
                    // Converted to UTC so comparisons with event times in Ancestors are not thrown
                    // off by the local offset.
                    started = process.StartTime.ToUniversalTime();
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    // Some system processes will not say what time they began. Now is wrong but harmless.
                    started = DateTimeOffset.UtcNow;
                }

                var record = new ProcessRecord(
                    process.Id,
                    parentPid(process.Id),
                    imagePath(process.Id),
                    commandLine?.Invoke(process.Id),
                    started);

                // TryAdd rather than an indexer write: a start event from ETW may have landed for
                // this pid between the check above and here, and that record is the better one.
                if (_byPid.TryAdd(process.Id, record))
                    added++;
            }
        }

        return added;
    }

    /// <summary>
    /// The chain of given pid's parents, nearest first, ending where a parent is unknown — the process
    /// that was never seen to start, the one that finished before anything looked, or a cycle, since pid
    /// numbers are reused.
    /// </summary>
    public IReadOnlyList<ProcessRecord> Ancestors(int pid)
    {
        const int maxDepth = 16;

        var chain = new List<ProcessRecord>();
        var seen = new HashSet<int> { pid };
        var current = Get(pid);
        // The pid itself is in the seen set from the start, so a record naming itself as parent
        // stops at once; a repeat anywhere stops the walk, and 16 bounds it regardless.
        while (current is not null && chain.Count < maxDepth && seen.Add(current.ParentPid))
        {
            var parent = Get(current.ParentPid);
            // A real parent always started before its child. A later start means this pid was reused by an
            // unrelated process, so anything found there belongs to a different tree.
            if (parent is null || parent.Started > current.Started)
                break;

            chain.Add(parent);
            current = parent;
        }
        return chain;
    }

    /// <summary>Every process running this image right now.</summary>
    public IReadOnlyList<ProcessRecord> RunningImage(string imagePath)
        => _byPid.Values
            .Where(r => r.Exited is null && string.Equals(r.ImagePath, imagePath, StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>Forgets processes that exited long enough ago that nothing wants to ask about them.</summary>
    public void Prune(DateTimeOffset now)
    {
        // Enumerating a ConcurrentDictionary while removing from it is permitted and does not
        // throw; entries added meanwhile may or may not be visited.
        foreach (var (pid, record) in _byPid)
            if (record.Exited is { } exited && now - exited > _keepExited)
                _byPid.TryRemove(pid, out _);
    }
}
