using System;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Wire shape for one map arc; the JsonPropertyName values are the JSON contract, so renaming a C#
/// property is safe but changing a name string breaks readers expecting these fields.
/// </summary>
public sealed record WorldArcInfo(
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("typeName")] string TypeName,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("fromName")] string FromName,
    [property: JsonPropertyName("fromLat")] double FromLat,
    [property: JsonPropertyName("fromLon")] double FromLon,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("toName")] string ToName,
    [property: JsonPropertyName("toLat")] double ToLat,
    [property: JsonPropertyName("toLon")] double ToLon,
    [property: JsonPropertyName("time")] DateTimeOffset Time
);

/// <summary>
/// Both request records serialize as single-field JSON objects, e.g. {"key":...} and
/// {"enabled":true}.
/// </summary>
public sealed record WorldKeyParams([property: JsonPropertyName("key")] string Key);
public sealed record WorldSetParams([property: JsonPropertyName("enabled")] bool Enabled);
