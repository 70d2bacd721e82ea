using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Parameters for setting USB storage mode.
/// </summary>
public sealed record UsbModeParams(
    [property: JsonPropertyName("mode")] string Mode);
