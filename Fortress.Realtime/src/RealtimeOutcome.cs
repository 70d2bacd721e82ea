using Fortress.Engine.Scanning;

namespace Fortress.Realtime;

/// <summary>
/// A verdict the real-time monitor reached about a file.
/// </summary>
public sealed record RealtimeOutcome(
    FileScanResult Result,
    int? Pid,
    bool OnProcessStart,
    string Action,
    string ActionMessage,
    DateTimeOffset Time);
