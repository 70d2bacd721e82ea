using System.Text.Json.Serialization;

namespace Fortress.Contracts;

// === Cloud management contracts — one enrolled endpoint ==============
// The agent's local mirror of fortress-cloud's /api/agent protocol. Fleet
// managed via the control plane; ONE endpoint (unlike DNS-face Branches).
// Property names MUST match the wire protocol in
// modules/services/src/Cloud/Client.zig and the server Zod schemas; DTOs
// round-trip via CloudJsonContext.

/// <summary>The merged per-device policy delivered by the cloud (Zod: policySchema).
/// Heartbeat/usb are enforcement intent.
/// JSON property names are pinned by attributes, so renaming a parameter keeps the wire format.
/// Telemetry is a plain string and is not checked here; pass it through TelemetryLevels.IsValid.
/// </summary>
public sealed record CloudPolicy(
    [property: JsonPropertyName("version")] int Version = 0,
    [property: JsonPropertyName("realtimeRequired")] bool RealtimeRequired = false,
    [property: JsonPropertyName("usbMode")] string? UsbMode = null,
    [property: JsonPropertyName("telemetry")] string? Telemetry = null,
    [property: JsonPropertyName("heartbeatMinutes")] int HeartbeatMinutes = 10);

/// <summary>
/// DeviceId and Token are what later calls identify the device by; ClientName may be null and is
/// then omitted from output.
/// The reply carries the device's policy inline, so enrolment yields the initial settings without a
/// separate fetch.
/// </summary>
public sealed record EnrollResponse(
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("clientName")] string? ClientName,
    [property: JsonPropertyName("policy")] CloudPolicy Policy);

/// <summary>
/// Version names the policy the results apply to, so the server can match them to what it delivered
/// rather than to whatever is current.
/// Version is the policy version the agent applied; Results holds one entry per item, and Detail
/// accompanies both outcomes.
/// </summary>
public sealed record PolicyAppliedRequest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("results")] IReadOnlyList<PolicyItemResult> Results);

/// <summary>
/// Detail is omitted when null, so a successful item can be sent as just item and ok.
/// </summary>
public sealed record PolicyItemResult(
    [property: JsonPropertyName("item")] string Item,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("detail")] string? Detail = null);

/// <summary>
/// Detections defaults to null and is then omitted on the wire, so a report with only Counters
/// stays as small as before detections were added.
/// Counters map names to long totals; JSON object keys must be unique, so each counter appears
/// once.
/// </summary>
public sealed record TelemetryRequest(
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("counters")] IReadOnlyDictionary<string, long> Counters,
    // Recent detections, grouped+capped agent-side: the headline threat events
    // the aggregates hide.
    [property: JsonPropertyName("detections")] IReadOnlyList<TelemetryDetection>? Detections = null);

/// <summary>
/// All four fields are required and non-null, so every detection sent carries threat, hash, path
/// and time.
/// </summary>
public sealed record TelemetryDetection(
    [property: JsonPropertyName("threat")] string Threat,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("time")] DateTimeOffset Time);

/// <summary>
/// Dropped is optional and omitted when null, so its absence is not an error; Accepted alone
/// reports the outcome.
/// Dropped is a string, not a count, so it must not be parsed as a number.
/// </summary>
public sealed record TelemetryResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("dropped")] string? Dropped = null);

/// <summary>Standard error envelope — RFC 7807-lite, matches the existing
/// enrollment `errors` pattern. 401 invalid/revoked, 403 over device limit.</summary>
public sealed record CloudError(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("message")] string? Message = null);

// === Web checking (website safety in the browser) ===========================

/// <summary>Ask whether a URL's host is blocked (from the merged URL blocklist).</summary>
public sealed record WebCheckParams(
    [property: JsonPropertyName("url")] string Url);

/// <summary>The checking outcome. `Blocked` → the browser should interrupt/redirect.
/// `Pro` reflects whether Pro features are active so the UI can show the offer.</summary>
public sealed record WebCheckResult(
    [property: JsonPropertyName("blocked")] bool Blocked,
    [property: JsonPropertyName("host")] string? Host = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("pro")] bool Pro = false);

/// <summary>Cloud enrollment/sync state — status.get `cloud`.
/// Status snapshot; Compliant, Drift, CheckedAt and Locks default to null so payloads without those
/// keys still deserialize, and null there means not reported rather than empty.
/// </summary>
public sealed record CloudAgentStatus(
    [property: JsonPropertyName("enrolled")] bool Enrolled,
    [property: JsonPropertyName("server")] string? Server = null,
    [property: JsonPropertyName("clientName")] string? ClientName = null,
    [property: JsonPropertyName("deviceId")] Guid? DeviceId = null,
    [property: JsonPropertyName("deviceName")] string? DeviceName = null,
    [property: JsonPropertyName("lastContact")] DateTimeOffset? LastContact = null,
    [property: JsonPropertyName("lastError")] string? LastError = null,
    [property: JsonPropertyName("policy")] CloudPolicy? Policy = null,
    [property: JsonPropertyName("appliedVersion")] int AppliedVersion = 0,
    [property: JsonPropertyName("results")] IReadOnlyList<PolicyItemResult>? Results = null,
    [property: JsonPropertyName("revoked")] bool Revoked = false,
    [property: JsonPropertyName("compliant")] bool? Compliant = null,
    [property: JsonPropertyName("drift")] IReadOnlyList<string>? Drift = null,
    [property: JsonPropertyName("checkedAt")] DateTimeOffset? CheckedAt = null,
    [property: JsonPropertyName("locks")] IReadOnlyList<string>? Locks = null);
