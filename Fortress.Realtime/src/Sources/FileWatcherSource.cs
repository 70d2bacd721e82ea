/*
 * Runs one FileSystemWatcher for each root that exists and turns every create, change, delete and
 * rename into a FileActivity with no pid, stamped with the callback's UTC time. It keeps running
 * until the first watcher error or a cancellation completes one shared TaskCompletionSource. The
 * finally block disposes every watcher, whether the method ends normally, faults or is cancelled.
 */
namespace Fortress.Realtime.Sources;

/// <summary>
/// Archivos creados, cambiados, renombrados o borrados bajo las carpetas vigiladas, con
/// <see cref="FileSystemWatcher"/>. No sabe qué programa los tocó.
/// </summary>
public sealed class FileWatcherSource(IReadOnlyList<string> roots) : IActivitySource
{
    public string Id => "watcher";
    public string Name => "Archivos de las carpetas vigiladas";
    public bool ProvidesProcessIds => false;

    public async Task RunAsync(Action<ActivityEvent> emit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(emit);
        // Missing roots are dropped silently; the source refuses to start only when none of them
        // exist.
        var existing = roots.Where(Directory.Exists).ToList();
        if (existing.Count == 0)
            throw new SourceUnavailableException("Ninguna de las carpetas a vigilar existe.");

        // Un búfer desbordado o una carpeta que desaparece paran la fuente; el supervisor la vuelve a arrancar.
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var watchers = new List<FileSystemWatcher>();
        try
        {
            foreach (var root in existing)
            {
                // Watching is recursive with a 64 KiB internal buffer, and only name, last-write
                // and size changes raise events.
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                w.Created += (_, e) => emit(new FileActivity(FileChange.Created, e.FullPath, null, null, DateTimeOffset.UtcNow));
                w.Changed += (_, e) => emit(new FileActivity(FileChange.Changed, e.FullPath, null, null, DateTimeOffset.UtcNow));
                w.Deleted += (_, e) => emit(new FileActivity(FileChange.Deleted, e.FullPath, null, null, DateTimeOffset.UtcNow));
                // A rename also carries the old full path.
                w.Renamed += (_, e) => emit(new FileActivity(FileChange.Renamed, e.FullPath, e.OldFullPath, null, DateTimeOffset.UtcNow));
                // The first error decides the outcome, and later errors find the task already
                // completed and are ignored.
                w.Error += (_, e) => failed.TrySetException(e.GetException());
                watchers.Add(w);
                // Raising events is turned on only after the handlers are attached and the watcher
                // is tracked for disposal.
                w.EnableRaisingEvents = true;
            }

            // Cancellation completes the same task as canceled, so the await throws and the
            // finally still runs.
            using var reg = ct.Register(() => failed.TrySetCanceled(ct));
            await failed.Task.ConfigureAwait(false);
        }
        finally
        {
            foreach (var w in watchers) w.Dispose();
        }
    }
}
