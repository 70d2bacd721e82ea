using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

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
[JsonSerializable(typeof(List<string>))]
public sealed partial class ScanJsonContext : JsonSerializerContext
{
}
