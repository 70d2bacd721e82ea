/*
 * Module id and state string, serialized under JSON keys id and state.
 */
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed record ModuleState(
    [property: JsonPropertyName("id")]    string Id,
    [property: JsonPropertyName("state")] string State
);
