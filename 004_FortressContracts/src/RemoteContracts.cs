using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Wire shape for an enrollment request; JsonPropertyName fixes the camelCase keys, so renaming a
/// C# property does not change the JSON. Name may be omitted and defaults to null.
/// </summary>
public sealed record CloudEnrollParams (
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string? Name = null);

/// <summary>
/// Status snapshot; Compliant, Drift, CheckedAt and Locks default to null so payloads without those
/// keys still deserialize, and null there means not reported rather than empty.
/// </summary>
public sealed record CloudAgentStatus (
    [property: JsonPropertyName("enrolled")] bool Enrolled,
    [property: JsonPropertyName("server")] string? Server,
    [property: JsonPropertyName("clientName")] string? ClientName,
    [property: JsonPropertyName("deviceId")] Guid? DeviceId,
    [property: JsonPropertyName("deviceName")] string? DeviceName,
    [property: JsonPropertyName("lastContact")] DateTimeOffset? LastContact,
    [property: JsonPropertyName("lastError")] string? LastError,
    [property: JsonPropertyName("policy")] CloudPolicy? Policy,
    [property: JsonPropertyName("appliedVersion")] int AppliedVersion,
    [property: JsonPropertyName("results")] IReadOnlyList<PolicyItemResult> Results,
    [property: JsonPropertyName("revoked")] bool Revoked,
    [property: JsonPropertyName("compliant")] bool? Compliant = null,
    [property: JsonPropertyName("drift")] IReadOnlyList<string>? Drift = null,
    [property: JsonPropertyName("checkedAt")] DateTimeOffset? CheckedAt = null,
    [property: JsonPropertyName("locks")] IReadOnlyList<string>? Locks = null);
