/*
 * Holds the three telemetry level strings and checks values against them.
 */
namespace Fortress.Contracts;

public static class TelemetryLevels
{
    public const string None = "none";
    public const string Basic = "basic";
    public const string Full = "full";

    /// <summary>
    /// The match is exact and case-sensitive, so null or "Full" returns false.
    /// </summary>
    public static bool IsValid(string v) =>
        v is None or Basic or Full;
}
