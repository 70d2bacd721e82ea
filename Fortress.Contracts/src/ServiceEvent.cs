/*
 * One service event as JSON; the timestamp keeps its offset, and level and category are
 * unconstrained strings.
 */
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed record ServiceEvent(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("timestamp")] DateTimeOffset Timestamp,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("message")] string Message);
