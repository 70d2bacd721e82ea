namespace Fortress.Contracts;

/// <summary>Outcome recorded for each real-time scanner detection event.</summary>
public static class DetectionActions
{
    /// <summary>
    /// Recorded when a detection event led to no quarantine attempt.
    /// </summary>
    public const string None = "none";
    public const string Quarantined = "quarantined";
    public const string QuarantineFailed = "quarantine_failed";
    public const string Allowed = "allowed";
}
