namespace Fortress.Contracts
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON context for the defense contracts. Properties whose
    /// value is null are omitted when writing.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(DefenseStatus))]
    [JsonSerializable(typeof(ProtectedSitesParams))]
    [JsonSerializable(typeof(WebCheckParams))]
    [JsonSerializable(typeof(WebCheckResult))]
    [JsonSerializable(typeof(RestoreCandidatesResult))]
    [JsonSerializable(typeof(PathsParams))]
    [JsonSerializable(typeof(RestoreResult))]
    [JsonSerializable(typeof(ConnectionsResult))]
    [JsonSerializable(typeof(FirewallRuleParams))]
    [JsonSerializable(typeof(UsbModeParams))]
    [JsonSerializable(typeof(AlertsSinceParams))]
    [JsonSerializable(typeof(AlertsResult))]
    [JsonSerializable(typeof(RestoreParams))]
    public sealed partial class DefenseJsonContext : JsonSerializerContext
    {
    }
}
