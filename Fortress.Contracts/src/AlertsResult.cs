using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Result of polling alerts (new alerts since given ID).
/// </summary>
public sealed record AlertsResult(
    [property: JsonPropertyName("lastId")] long LastId,
    [property: JsonPropertyName("alerts")] IReadOnlyList<IncidentItemInfo> Alerts);
