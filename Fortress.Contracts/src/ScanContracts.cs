using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>Queued or running scan job projection.</summary>
public sealed record ScanJobInfo(
    long Id,
    string Label,
    string State,
    IReadOnlyList<string> Paths,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    long FilesScanned,
    long BytesScanned,
    long FilesSkipped,
    int Suspicious,
    int Malicious,
    string? CurrentPath,
    string? Message,
    IReadOnlyList<DetectionInfo> Detections);

/// <summary>Scan history.</summary>
public sealed record ScanHistoryResult(IReadOnlyList<ScanJobInfo> Jobs);

/// <summary>Full detail for one scan job.</summary>
public sealed record ScanReport(
    long Id,
    string Label,
    string State,
    IReadOnlyList<string> Paths,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    long FilesScanned,
    long BytesScanned,
    long FilesSkipped,
    int Suspicious,
    int Malicious,
    string? CurrentPath,
    string? Message,
    IReadOnlyList<DetectionInfo> Detections);

// ── Source Generation ─────────────────────────────────────────────

/// <summary>
/// Source-generated JSON serializer context for scan contracts.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
[JsonSerializable(typeof(ScanStartParams))]
[JsonSerializable(typeof(ScanStartResult))]
[JsonSerializable(typeof(JobIdParams))]
[JsonSerializable(typeof(IdParams))]
[JsonSerializable(typeof(LimitParams))]
[JsonSerializable(typeof(ScanJobInfo))]
[JsonSerializable(typeof(ScanHistoryResult))]
[JsonSerializable(typeof(ScanReport))]
[JsonSerializable(typeof(QuarantineListResult))]
[JsonSerializable(typeof(ActionResult))]
[JsonSerializable(typeof(List<string>))]
public sealed partial class ScanJsonContext : JsonSerializerContext;
