#nullable enable
#pragma warning disable CS0618 // Type or member is obsolete

namespace Fortress.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON serializer context for the scan, history, report and
/// quarantine messages exchanged over IPC. Null properties are omitted and the
/// output is not indented.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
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
[JsonSerializable(typeof(System.Collections.Generic.List<string>))]
public sealed partial class ScanJsonContext : JsonSerializerContext;
