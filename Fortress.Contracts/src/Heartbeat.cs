/*
 * Defines the JSON shapes of a heartbeat exchange, each property mapped to an explicit camel-case
 * key.
 */
namespace Fortress.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Compliant and Drift default to null, so callers may construct a request without compliance
/// details.
/// </summary>
public sealed record HeartbeatRequest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("policyVersion")] int PolicyVersion,
    [property: JsonPropertyName("modules")] IReadOnlyList<ModuleState> Modules,
    [property: JsonPropertyName("compliant")] bool? Compliant = null,
    [property: JsonPropertyName("drift")] IReadOnlyList<string>? Drift = null);

/// <summary>
/// Returns the policy version alongside the server's clock.
/// </summary>
public sealed record HeartbeatResponse(
    [property: JsonPropertyName("policyVersion")] int PolicyVersion,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime);
