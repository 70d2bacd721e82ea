using System.Text.Json.Serialization;

namespace Fortress.Contracts;

// Source-generated serializer context.
[JsonSerializable(typeof(DefenseStatus))]
[JsonSerializable(typeof(ProtectedSitesParams))]
[JsonSerializable(typeof(WebCheckParams))]
[JsonSerializable(typeof(WebCheckResult))]
[JsonSerializable(typeof(RestoreCandidatesResult))]
[JsonSerializable(typeof(PathsParams))]
[JsonSerializable(typeof(RestoreParams))]
[JsonSerializable(typeof(RestoreResult))]
[JsonSerializable(typeof(ConnectionsResult))]
[JsonSerializable(typeof(FirewallRuleParams))]
[JsonSerializable(typeof(UsbModeParams))]
[JsonSerializable(typeof(AlertsSinceParams))]
[JsonSerializable(typeof(AlertsResult))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class DefenseJsonContext : JsonSerializerContext;
