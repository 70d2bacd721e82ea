namespace Fortress.Realtime;

/// <summary>How the real-time loop goes about its work.</summary>
public sealed class RealtimeOptions
{
    /// <summary>
    /// How long a file has to go without being written to before it is scanned, so a file mid-download
    /// is not scanned while it is still arriving.
    /// </summary>
    public TimeSpan Quiet { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Folders no file is scanned from.</summary>
    public IReadOnlyList<string> ExcludedFolders { get; init; } = Array.Empty<string>();

    /// <summary>Files larger than this are not scanned.</summary>
    public long MaxFileBytes { get; init; } = 128L << 20;

    /// <summary>How many files are scanned at once.</summary>
    public int Workers { get; init; } = Math.Clamp(Environment.ProcessorCount / 4, 1, 2);

    /// <summary>How many files may wait to be scanned.</summary>
    public int QueueCapacity { get; init; } = 10000;

    /// <summary>Whether to respond automatically to what the scan finds.</summary>
    public bool AutoRespond { get; init; } = true;
}
