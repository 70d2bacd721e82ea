namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the elevated update lifecycle. Additive to protocol v1: a client
/// built before this pairing simply never calls them, and an older server answers an unknown
/// method with <see cref="IpcErrorCodes.UnknownMethod"/>.
/// </summary>
public static class UpdateMethods
{
    /// <summary>
    /// Non-blocking snapshot: installed version, last checked/installed time, the last available
    /// or at-hand update, and transient downloading/installing state. Usable without an elevated
    /// pipe so the UI can render update status on the standard channel.
    /// </summary>
    public const string Status = "update.status";
    /// <summary>
    /// Refresh the signed catalog and select a manifest matching the current installation
    /// (elevated). Records availability but never downloads. A failed check still returns a state,
    /// carrying the failure text, so the UI renders exactly what was asked.
    /// </summary>
    public const string Check = "update.check";
    /// <summary>
    /// Download, verify (payload hash + Authenticode), stage, and hand off installation
    /// (elevated). Returns before the installer runs — failures after hand-off are visible in
    /// the returned state and, for a completed-but-unstarted install, in the next Status read.
    /// </summary>
    public const string Install = "update.install";
}
