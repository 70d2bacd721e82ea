namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the live monitor inventory module. Scan/defense methods and
/// license/pin methods are separate additive groups so older clients remain compatible.
/// </summary>
public static class MonitorMethods
{
    /// <summary>List active, recently completed, and resumable monitors.</summary>
    public const string List = "monitor.list";
    /// <summary>Return one monitor, including progress, incidents, and pause/cancel state.</summary>
    public const string Details = "monitor.details";
    /// <summary>Pause or cancel a monitor when the operation is supported.</summary>
    public const string Close = "monitor.close";
}
