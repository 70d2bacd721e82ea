namespace Fortress.Contracts;

using System.Text.Json.Serialization;

public sealed record PolicyItemResult(
    [property: JsonPropertyName("item")] string Item,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("detail")] string Detail);

/// <summary>
/// Version is the policy version the agent applied; Results holds one entry per item, and Detail
/// accompanies both outcomes.
/// </summary>
public sealed record PolicyAppliedRequest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("results")] IReadOnlyList<PolicyItemResult> Results);
