/*
 * An immutable, JSON-serialisable snapshot of world threat status: flags and a detail message,
 * update times and interval, counts, a timeline of integers anchored at TimelineStart, and lists
 * of types, countries, recent attacks and sources. Each property's JSON name is fixed by its
 * attribute, so renaming a parameter leaves the wire format unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// The six arc parameters have defaults, so a caller passing only the first sixteen gets false, an
/// empty detail, zero and null lists. Record equality compares the list members by reference, not
/// by their contents.
/// </summary>
public sealed record WorldThreatsResult(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("running")] bool Running,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt,
    [property: JsonPropertyName("nextUpdateAt")] DateTimeOffset? NextUpdateAt,
    [property: JsonPropertyName("intervalSeconds")] int IntervalSeconds,
    [property: JsonPropertyName("reports")] long Reports,
    [property: JsonPropertyName("uniqueIps")] int UniqueIps,
    [property: JsonPropertyName("countryCount")] int CountryCount,
    [property: JsonPropertyName("timelineStart")] DateTimeOffset TimelineStart,
    [property: JsonPropertyName("timeline")] IReadOnlyList<int> Timeline,
    [property: JsonPropertyName("types")] IReadOnlyList<WorldTypeInfo> Types,
    [property: JsonPropertyName("countries")] IReadOnlyList<WorldCountryInfo> Countries,
    [property: JsonPropertyName("recent")] IReadOnlyList<WorldAttackInfo> Recent,
    [property: JsonPropertyName("sources")] IReadOnlyList<WorldSourceInfo> Sources,
    [property: JsonPropertyName("geoEntries")] int GeoEntries,
    [property: JsonPropertyName("arcsConfigured")] bool ArcsConfigured = false,
    [property: JsonPropertyName("arcsDetail")] string ArcsDetail = "",
    [property: JsonPropertyName("arcsTotal")] int ArcsTotal = 0,
    [property: JsonPropertyName("arcs")] IReadOnlyList<WorldArcInfo>? Arcs = null,
    [property: JsonPropertyName("arcTypes")] IReadOnlyList<WorldTypeInfo>? ArcTypes = null,
    [property: JsonPropertyName("arcsSimulated")] bool ArcsSimulated = false);
