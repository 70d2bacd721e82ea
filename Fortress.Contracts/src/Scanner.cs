namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the scanner module. Additive to protocol v1: a client built
/// before this pairing simply never calls them, and an older server answers an
/// unrecognized method with the standard protocol_mismatch stub.
/// </summary>
public static class ScanMethods
{
    /// <summary>Start a scan (elevated) over validated roots; returns a scan snapshot.</summary>
    public const string Start = "scan.start";
    /// <summary>
    /// Current state for a non-empty <c>scanId</c>; with no <c>scanId</c>, list active
    /// scans and finished unreported reports.
    /// </summary>
    public const string Get = "scan.get";
    /// <summary>Cooperatively stop a running scan (elevated).</summary>
    public const string Cancel = "scan.cancel";
    /// <summary>Persisted scan history rows with protections proven for a scan/report.</summary>
    public const string History = "scan.history";
    /// <summary>Full persisted report for one scan, including bounded items.</summary>
    public const string Report = "scan.report";
    /// <summary>Quarantine one detection from a persisted report (elevated).</summary>
    public const string QuarantineDetection = "detection.quarantine";
    /// <summary>List quarantined items, optionally with payload bytes.</summary>
    public const string QuarantineList = "quarantine.list";
    /// <summary>Restore a quarantined file to its recorded or supplied destination (elevated).</summary>
    public const string QuarantineRestore = "quarantine.restore";
    /// <summary>Delete a quarantined item's files and metadata row (elevated).</summary>
    public const string QuarantineDelete = "quarantine.delete";
}

/// <summary>
/// Stable error codes for the scanner responses. Like the license-comparison decision,
/// these are machine contract — the UI maps them to presentation; never parse the free
/// text beside them.
/// </summary>
public static class ScanErrorCodes
{
    /// <summary>A submitted root path does not exist as a directory.</summary>
    public const string NotFound = "not_found";
    /// <summary>A verb requiring elevation ran on the restricted development pipe.</summary>
    public const string Forbidden = "forbidden";
    /// <summary>A submitted root failed validation (empty, non-local, unrooted).</summary>
    public const string InvalidPath = "invalid_path";
    /// <summary>A scan for the requested roots is already queued or running.</summary>
    public const string Busy = "busy";
    /// <summary>Quarantine request could not remove the file from its original location.</summary>
    public const string QuarantineFailed = "quarantine_failed";
    /// <summary>Restore destination was unusable or outside Fortress-controlled roots.</summary>
    public const string RestoreFailed = "restore_failed";
}

/// <summary>Scanner job lifecycle states as reported in snapshots (lower-case strings).</summary>
public static class ScanStates
{
    /// <summary>Accepted and waiting for the worker.</summary>
    public const string Queued = "queued";
    /// <summary>Enumerating or scanning; the only state with live progress.</summary>
    public const string Running = "running";
    /// <summary>Reached the end of its inputs (detections or a failure may still have occurred).</summary>
    public const string Completed = "completed";
    /// <summary>Stopped on request; no detections were recorded for skipped objects.</summary>
    public const string Cancelled = "cancelled";
    /// <summary>Aborted by an unexpected error before completing.</summary>
    public const string Failed = "failed";
}
