using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Source-generated JSON context for the Fortress Cloud wire types. NativeAOT
/// build flow relies on this — reflection-based serialization is not supported
/// in NativeAOT mode and would fail at runtime in trimmed/AOT-published
/// artifacts.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CloudPolicy))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(PolicyAppliedRequest))]
[JsonSerializable(typeof(TelemetryRequest))]
[JsonSerializable(typeof(TelemetryResponse))]
[JsonSerializable(typeof(CloudError))]
[JsonSerializable(typeof(CloudEnrollParams))]
[JsonSerializable(typeof(CloudAgentStatus))]
[JsonSerializable(typeof(List<PolicyItemResult>))]
[JsonSerializable(typeof(List<string>))]
public sealed partial class CloudJsonContext : JsonSerializerContext;
