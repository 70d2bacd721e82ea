namespace Fortress.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Error and Message are both non-nullable strings, expected present in every error reply.
/// </summary>
public sealed record CloudError(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("message")] string Message);
