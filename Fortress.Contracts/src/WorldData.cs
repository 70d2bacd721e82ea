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

/// <summary>One attack type and how many reports it has.</summary>
public sealed record WorldTypeInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("count")] int Count);

/// <summary>One country on the map, placed at its point, with its report count.</summary>
public sealed record WorldCountryInfo(
    [property: JsonPropertyName("country")] string Country,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("count")] int Count);

/// <summary>One recent attack; the place is null when its country is not on the map.</summary>
public sealed record WorldAttackInfo(
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("typeName")] string TypeName,
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("countryName")] string? CountryName,
    [property: JsonPropertyName("lat")] double? Lat,
    [property: JsonPropertyName("lon")] double? Lon,
    [property: JsonPropertyName("time")] DateTimeOffset Time);

/// <summary>Where the map's data comes from, what it gives and under which terms.</summary>
public sealed record WorldSourceInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("provides")] string Provides,
    [property: JsonPropertyName("terms")] string Terms);
