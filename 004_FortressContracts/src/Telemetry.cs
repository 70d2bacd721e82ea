namespace Fortress.Contracts;

using System.Text.Json.Serialization;

public sealed record TelemetryDetection(
    [property: JsonPropertyName("threat")] string Threat,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("time")] DateTimeOffset Time);

/// <summary>
/// Counters map names to long totals; JSON object keys must be unique, so each counter appears
/// once.
/// </summary>
public sealed record TelemetryRequest(
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("counters")] IReadOnlyDictionary<string, long> Counters,
    [property: JsonPropertyName("detections")] IReadOnlyList<TelemetryDetection> Detections);

/// <summary>
/// Dropped is a string, not a count, so it must not be parsed as a number.
/// </summary>
public sealed record TelemetryResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("dropped")] string Dropped);
