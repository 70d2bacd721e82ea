namespace Fortress.Engine.Scanning;

/// <summary>
/// Enumerates the files under a folder. Never follows reparse points other than cloud
/// placeholders — following junctions and symlinks means scanning files the user never
/// considered, or looping forever. The walker owns its recursion so that it can bound the
/// depth and apply exclusions. All filesystem access goes through <see cref="IFileAccess"/>.
/// </summary>
public sealed class FolderWalker(IFileAccess access, WalkOptions? options = null)
{
    /// <summary>
    /// Windows attribute bits that FileAttributes does not name.
    /// </summary>
    private const System.IO.FileAttributes RecallOnDataAccess = (System.IO.FileAttributes)0x00400000;
    private const System.IO.FileAttributes RecallOnOpen = (System.IO.FileAttributes)0x00040000;
    private readonly WalkOptions _options = options ?? new WalkOptions();

    /// <summary>Directories that were skipped because they could not be read. The walk continues past them.</summary>
    public int SkippedDirectories { get; private set; }

    public IEnumerable<string> Files(IEnumerable<string> roots, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // Normalized once, with a trailing separator, so excluding C:\foo does not also exclude
        // C:\foobar.
        var exclusions = _options.Exclusions.Select(Normalize).ToList();

        foreach (var root in roots)
        {
            var full = Path.GetFullPath(root);
            System.IO.FileAttributes rootAttributes;
            try { rootAttributes = access.GetAttributes(full); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SkippedDirectories++; continue; }

            // A selected file is enumerated directly; only directories are walked.
            if (!rootAttributes.HasFlag(System.IO.FileAttributes.Directory))
            {
                // A selected cloud-only file is dropped without being counted in
                // SkippedCloudFiles.
                if (!IsCloudOnly(rootAttributes)) yield return full;
                continue;
            }

            // An explicit stack bounds memory by tree width instead of call depth. Directories
            // come out in last-pushed-first order.
            var stack = new Stack<(string Path, int Depth)>();
            stack.Push((full, 0));

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var (dir, depth) = stack.Pop();

                // Checked when a directory is popped, so an excluded root is skipped as well.
                if (IsExcluded(dir, exclusions)) continue;

                List<System.IO.FileSystemInfo> entries;
                // ToList forces the listing inside the try. A lazy listing could throw later,
                // outside the catch.
                try { entries = access.List(dir).ToList(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SkippedDirectories++; continue; }

                foreach (var entry in entries)
                {
                    var attr = entry.Attributes;

                    // Symlinks and junctions are dropped whether they point to files or folders.
                    if (attr.HasFlag(System.IO.FileAttributes.ReparsePoint) && !IsCloudOnly(attr))
                        continue;

                    if (attr.HasFlag(System.IO.FileAttributes.Directory))
                    {
                        // The root is depth 0. With MaxDepth 64, folders at depth 64 are listed,
                        // and their subfolders are dropped without being counted.
                        if (depth + 1 <= _options.MaxDepth) stack.Push((entry.FullName, depth + 1));
                        continue;
                    }
                    if (IsCloudOnly(attr)) { SkippedCloudFiles++; continue; }

                    yield return entry.FullName;
                }
            }
        }
    }

    /// <summary>Files that exist but whose bytes live in cloud storage, not on disk. Reading one would download it.</summary>
    public int SkippedCloudFiles { get; private set; }

    // RECALL_ON_DATA_ACCESS: opening the file body downloads it.
    // RECALL_ON_OPEN and Offline are treated the same way.
    private static bool IsCloudOnly(System.IO.FileAttributes a) =>
        a.HasFlag(RecallOnDataAccess) ||
        a.HasFlag(RecallOnOpen) ||
        a.HasFlag(System.IO.FileAttributes.Offline);

    private static string Normalize(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    private static bool IsExcluded(string dir, List<string> exclusions)
    {
        var d = Normalize(dir);
        // Case-insensitive, matching the default on Windows file systems.
        return exclusions.Any(x => d.StartsWith(x, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Tuning for <see cref="FolderWalker"/>.</summary>
public sealed class WalkOptions
{
    /// <summary>Absolute directories to skip entirely (build output, vendored caches).</summary>
    public IReadOnlyList<string> Exclusions { get; init; } = [];

    /// <summary>Bounds recursion so a pathological tree cannot exhaust the stack or run forever.</summary>
    public int MaxDepth { get; init; } = 64;
}
