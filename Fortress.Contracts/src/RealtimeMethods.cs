namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the real-time protection module. Additive per the protocol policy:
/// a client built before this pairing simply never calls them, and an older server answers
/// an unrecognized method with the standard protocol_mismatch stub.
/// </summary>
public static class RealtimeMethods
{
    /// <summary>Settings plus incident statistics, usable without an elevated pipe.</summary>
    public const string Status = "realtime.status";
    /// <summary>Recent file-activity incidents (oldest first).</summary>
    public const string Incidents = "realtime.incidents";
    /// <summary>Drop all recorded incidents (elevated).</summary>
    public const string IncidentsClear = "realtime.incidents.clear";
    /// <summary>Update settings (elevated). Absent fields are left unchanged.</summary>
    public const string Set = "realtime.set";
}
