/*
 * Declares the JSON shape of a cloud enrollment request: server, code and optional name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Each property maps to a fixed lowercase JSON key, and Name defaults to null.
/// </summary>
public sealed record CloudEnrollParams (
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string? Name = null);
