using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// JSON property names are pinned by attributes, so renaming a parameter keeps the wire format.
/// Telemetry is a plain string and is not checked here; pass it through TelemetryLevels.IsValid.
/// </summary>
public sealed record CloudPolicy(
    [property: JsonPropertyName("version")]          int    Version,
    [property: JsonPropertyName("realtimeRequired")] bool   RealtimeRequired,
    [property: JsonPropertyName("usbMode")]          string UsbMode,
    [property: JsonPropertyName("telemetry")]        string Telemetry,
    [property: JsonPropertyName("heartbeatMinutes")] int    HeartbeatMinutes
);
