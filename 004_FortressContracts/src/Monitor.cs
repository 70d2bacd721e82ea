using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// One running copy as sent over JSON; each property's wire name is fixed by its JsonPropertyName,
/// so renaming a C# member leaves the JSON unchanged, while changing an attribute string breaks
/// existing readers.
/// </summary>
public sealed record MonitorInstance(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("parentPid")] int ParentPid,
    [property: JsonPropertyName("parentName")] string ParentName,
    [property: JsonPropertyName("cpuPercent")] double CpuPercent,
    [property: JsonPropertyName("averageCpuPercent")] double AverageCpuPercent,
    [property: JsonPropertyName("memoryBytes")] long MemoryBytes,
    [property: JsonPropertyName("started")] DateTimeOffset Started,
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("canClose")] bool CanClose,
    [property: JsonPropertyName("stuck")] bool Stuck,
    [property: JsonPropertyName("commandLine")] string CommandLine);

/// <summary>
/// All copies found under one key.
/// </summary>
public sealed record MonitorDetailsResult(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("instances")] IReadOnlyList<MonitorInstance> Instances);

/// <summary>
/// Outcome of a close request, reported as counts with a message.
/// </summary>
public sealed record MonitorCloseResult(
    [property: JsonPropertyName("closed")] int Closed,
    [property: JsonPropertyName("skipped")] int Skipped,
    [property: JsonPropertyName("message")] string Message);
