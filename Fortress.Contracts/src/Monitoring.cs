using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// One programs-view row: a set of OS processes sharing an exe-path
/// identity, shown and closed as one program.
/// </summary>
public sealed record MonitorProgram(
    string Key,
    string Exe,
    string Name,
    string What,
    string IfClosed,
    string Category,
    string Advice,
    bool Known,
    int Count,
    double CpuPercent,
    long MemoryBytes,
    long IoBytesPerSecond,
    string Owner,
    bool Mine,
    bool CanClose,
    string? CloseBlocked,
    string? Flag,
    string? FlagText,
    string? Path,
    string? Company,
    string? Description,
    [property: JsonPropertyName("signed")] bool? HasSignature);

public sealed record MonitorTotals(
    double CpuPercent,
    long MemoryUsed,
    long MemoryTotal,
    long IoBytesPerSecond,
    int Processes,
    // Logical processors.
    int Cores,
    double SampleSeconds);

/// <summary>
/// An absent sort or limit takes these defaults when deserialized, but an explicit null sort stays
/// null. The null-omitting option in MonitorJsonContext applies only when writing.
/// </summary>
public sealed record MonitorListParams(string? Sort = "cpu", int Limit = 40);

public sealed record MonitorListResult(
    MonitorTotals Totals,
    IReadOnlyList<MonitorProgram> Programs,
    bool IsAdministrator);

/// <summary>
/// One running copy as sent over JSON.
/// Null ParentName and CommandLine are left out of the JSON. Zero pids and false flags are still
/// written, because only nulls are omitted.
/// </summary>
public sealed record MonitorInstance(
    int Pid,
    int ParentPid,
    string? ParentName,
    double CpuPercent,
    double AverageCpuPercent,
    long MemoryBytes,
    DateTimeOffset Started,
    string Owner,
    bool CanClose,
    bool Stuck,
    string? CommandLine);

/// <summary>
/// All copies found under one key.
/// Asks for every process of the program row with <see cref="Key"/>.
/// The result carries no aggregates; sum the instances yourself if you
/// want totals.
/// </summary>
public sealed record MonitorDetailsParams(string Key);

/// <summary>
/// The result carries only Key and the instance list, so clients must sum CPU or memory across
/// instances themselves.
/// </summary>
public sealed record MonitorDetailsResult(
    string Key,
    IReadOnlyList<MonitorInstance> Instances);

/// <summary>
/// Close a program: one instance by pid, or every instance sharing a row
/// key.
/// </summary>
public sealed record MonitorCloseParams(string Key, int Pid = 0);

/// <summary>
/// Outcome of a close request, reported as counts with a message.
/// Closed and Skipped are always written, even when zero, because the context omits only null
/// values.
/// </summary>
public sealed record MonitorCloseResult(
    int Closed,
    int Skipped,
    string Message);

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(MonitorListParams))]
[JsonSerializable(typeof(MonitorDetailsParams))]
[JsonSerializable(typeof(MonitorCloseParams))]
[JsonSerializable(typeof(MonitorListResult))]
[JsonSerializable(typeof(MonitorDetailsResult))]
[JsonSerializable(typeof(MonitorCloseResult))]
public sealed partial class MonitorJsonContext : JsonSerializerContext;
