using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Parameters for adding a firewall rule.
/// </summary>
public sealed record FirewallRuleParams(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("reason")] string? Reason = null);
