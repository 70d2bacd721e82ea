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

/// <summary>Summary counts for the cloud policy.</summary>
public sealed record CloudPolicySummary(
    [property: JsonPropertyName("total")] int? Total = null,
    [property: JsonPropertyName("categories")] IReadOnlyList<string>? Categories = null);
