namespace Fortress.Realtime;

/// <summary>One process as far as we know, optionally with the moment it went away.</summary>
public sealed record ProcessRecord(int Pid, int ParentPid, string? ImagePath, string? CommandLine, DateTimeOffset Started)
{
    /// <summary>When it exited, if we saw that happen.</summary>
    public DateTimeOffset? Exited { get; set; }

    /// <summary>
    /// The image file name, falling back to the pid — a rule or a report wants something to show even when
    /// the image slipped past us.
    /// </summary>
    public string Name => ImagePath is null ? $"pid {Pid}" : Path.GetFileName(ImagePath);
}
