using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Parameters for polling new alerts.
/// </summary>
public sealed record AlertsSinceParams(
    [property: JsonPropertyName("afterId")] long AfterId);
