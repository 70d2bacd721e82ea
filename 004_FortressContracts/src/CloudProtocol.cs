using System.Text.Json.Serialization;

namespace Fortress.Contracts;

// ── Policy types ─────────────────────────────────────────────────────────────

/// <summary>Firewall policy section within a cloud policy item.</summary>
public sealed record CloudFirewallPolicy(
    [property: JsonPropertyName("defaultAction")] string? DefaultAction = null,
    [property: JsonPropertyName("applicationControl")] bool? ApplicationControl = null);

/// <summary>Application deny entry within the cloud policy.</summary>
public sealed record CloudAppDenyEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("duration_minutes")] int? DurationMinutes = null,
    [property: JsonPropertyName("class")] string? Class = null);

/// <summary>Application control section within a cloud policy item.</summary>
public sealed record CloudApplicationControl(
    [property: JsonPropertyName("deny")] IReadOnlyList<CloudAppDenyEntry>? Deny = null);

/// <summary>Reporting configuration within a cloud policy item.</summary>
public sealed record CloudReportingPolicy(
    [property: JsonPropertyName("endpoint")] string? Endpoint = null,
    [property: JsonPropertyName("interval_minutes")] int? IntervalMinutes = null,
    [property: JsonPropertyName("events")] IReadOnlyList<string>? Events = null);

/// <summary>Maintenance window within a cloud policy item.</summary>
public sealed record CloudMaintenanceWindow(
    [property: JsonPropertyName("enabled")] bool? Enabled = null,
    [property: JsonPropertyName("start")] string? Start = null,
    [property: JsonPropertyName("end")] string? End = null,
    [property: JsonPropertyName("timezone")] string? Timezone = null,
    [property: JsonPropertyName("days")] IReadOnlyList<int>? Days = null);

/// <summary>Deep scan configuration within a cloud policy item.</summary>
public sealed record CloudDeepScanConfig(
    [property: JsonPropertyName("enabled")] bool? Enabled = null,
    [property: JsonPropertyName("max_file_size_mb")] int? MaxFileSizeMb = null,
    [property: JsonPropertyName("excluded_extensions")] IReadOnlyList<string>? ExcludedExtensions = null,
    [property: JsonPropertyName("excluded_paths")] IReadOnlyList<string>? ExcludedPaths = null);

/// <summary>On-access scanning configuration within a cloud policy item.</summary>
public sealed record CloudOnAccessConfig(
    [property: JsonPropertyName("enabled")] bool? Enabled = null,
    [property: JsonPropertyName("amsi")] bool? Amsi = null,
    [property: JsonPropertyName("cloud_lookup")] bool? CloudLookup = null);

/// <summary>Individual policy item with its nested config.</summary>
public sealed record CloudPolicyItem(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status"), JsonConverter(typeof(CloudStatusConverter))] string? Status = null,
    [property: JsonPropertyName("can_disable")] bool? CanDisable = null,
    [property: JsonPropertyName("remediation_available")] bool? RemediationAvailable = null,
    [property: JsonPropertyName("firewall_policy")] CloudFirewallPolicy? FirewallPolicy = null,
    [property: JsonPropertyName("application_control")] CloudApplicationControl? ApplicationControl = null,
    [property: JsonPropertyName("reporting")] CloudReportingPolicy? Reporting = null,
    [property: JsonPropertyName("maintenance_window")] CloudMaintenanceWindow? MaintenanceWindow = null,
    [property: JsonPropertyName("deep_scan")] CloudDeepScanConfig? DeepScan = null,
    [property: JsonPropertyName("on_access")] CloudOnAccessConfig? OnAccess = null,
    [property: JsonPropertyName("firewall_rules")] IReadOnlyList<CloudFirewallRule>? FirewallRules = null,
    [property: JsonPropertyName("config")] System.Text.Json.JsonElement? Config = null,
    [property: JsonPropertyName("product_key")] string? ProductKey = null,
    [property: JsonPropertyName("product_name")] string? ProductName = null,
    [property: JsonPropertyName("action")] string? Action = null);

/// <summary>Summary counts for the cloud policy.</summary>
public sealed record CloudPolicySummary(
    [property: JsonPropertyName("total")] int? Total = null,
    [property: JsonPropertyName("categories")] IReadOnlyList<string>? Categories = null);

/// <summary>The full cloud policy payload returned on heartbeat or enroll.</summary>
public sealed record CloudPolicy(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("enrolled_at")] string? EnrolledAt = null,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt = null,
    [property: JsonPropertyName("summary")] CloudPolicySummary? Summary = null,
    [property: JsonPropertyName("items")] IReadOnlyList<CloudPolicyItem>? Items = null);

// ── Enroll ────────────────────────────────────────────────────────────────────

/// <summary>Request to enroll an endpoint with the cloud management server.</summary>
public sealed record EnrollRequest(
    [property: JsonPropertyName("enrollment_key")] string EnrollmentKey,
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("agent_version")] string AgentVersion);

/// <summary>Successful enroll response from the server.</summary>
public sealed record EnrollResponse(
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("clientName")] string ClientName,
    [property: JsonPropertyName("policy")] CloudPolicy Policy);

// ── Heartbeat ─────────────────────────────────────────────────────────────────

/// <summary>Request sent by the agent on each heartbeat cycle.</summary>
public sealed record HeartbeatRequest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("policyVersion")] int PolicyVersion,
    [property: JsonPropertyName("modules")] IReadOnlyList<ModuleState> Modules,
    [property: JsonPropertyName("compliant")] bool? Compliant = null,
    [property: JsonPropertyName("drift")] IReadOnlyList<string>? Drift = null);

/// <summary>Successful heartbeat response from the server.</summary>
public sealed record HeartbeatResponse(
    [property: JsonPropertyName("policyVersion")] int PolicyVersion,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime);

// ── Telemetry ─────────────────────────────────────────────────────────────────

/// <summary>Batch of telemetry events sent by the agent.</summary>
public sealed record TelemetryRequest(
    [property: JsonPropertyName("events")] IReadOnlyList<TelemetryEvent> Events);

/// <summary>Acknowledgement of a telemetry batch.</summary>
public sealed record TelemetryResponse(
    [property: JsonPropertyName("accepted")] int Accepted);

// ── Policy-applied ────────────────────────────────────────────────────────────

/// <summary>Per-item result sent back after the agent applies a policy.</summary>
public sealed record PolicyItemResult(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error = null);

/// <summary>Request to report policy application results to the cloud.</summary>
public sealed record PolicyAppliedRequest(
    [property: JsonPropertyName("policyVersion")] int PolicyVersion,
    [property: JsonPropertyName("results")] IReadOnlyList<PolicyItemResult> Results,
    [property: JsonPropertyName("appliedAt")] DateTimeOffset AppliedAt);

// ── Error ─────────────────────────────────────────────────────────────────────

/// <summary>Error response from the cloud API.</summary>
public sealed record CloudError(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("detail")] string? Detail = null);

// ── Agent-side config and status ──────────────────────────────────────────────

/// <summary>Cloud enrollment parameters stored in HKLM registry.</summary>
public sealed record CloudEnrollParams(
    Guid DeviceId,
    string Token,
    string Endpoint,
    string? ClientName = null,
    string AgentCert = "",
    bool Enrolled = true);

/// <summary>Cloud enrollment and connectivity status, returned by cloud commands.</summary>
public sealed record CloudAgentStatus(
    bool Enrolled,
    Guid? DeviceId = null,
    string? ClientName = null,
    string? Endpoint = null,
    bool Connected = false,
    DateTimeOffset? LastConnect = null,
    DateTimeOffset? LastPolicySync = null,
    int? PolicyVersion = null,
    string? Error = null);

// ── Source-generated JSON context ─────────────────────────────────────────────

/// <summary>
/// Source-generated JSON serializer context for all cloud protocol types.
/// camelCase serialization; null properties omitted on write.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CloudPolicy))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(TelemetryRequest))]
[JsonSerializable(typeof(TelemetryResponse))]
[JsonSerializable(typeof(PolicyAppliedRequest))]
[JsonSerializable(typeof(CloudError))]
[JsonSerializable(typeof(CloudEnrollParams))]
[JsonSerializable(typeof(CloudAgentStatus))]
[JsonSerializable(typeof(List<PolicyItemResult>))]
[JsonSerializable(typeof(List<string>))]
public sealed partial class CloudJsonContext : JsonSerializerContext;
