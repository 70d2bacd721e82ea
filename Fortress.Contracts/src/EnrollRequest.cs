/*
 * Immutable enrollment payload whose four strings serialize under the JSON keys code, name, os and
 * version.
 */
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed record EnrollRequest(
    [property: JsonPropertyName("code")]    string Code,
    [property: JsonPropertyName("name")]    string Name,
    [property: JsonPropertyName("os")]      string Os,
    [property: JsonPropertyName("version")] string Version
);
