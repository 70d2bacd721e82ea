using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// JSON names are pinned by attribute, so renaming a property keeps the wire format.
/// Parameters for scan.start.
/// </summary>
public sealed record ScanStartParams(
    [property: JsonPropertyName("paths")] IReadOnlyList<string> Paths,
    [property: JsonPropertyName("label")] string? Label = null);

/// <summary>Result of scan.start — the new job ID.</summary>
public sealed record ScanStartResult(
    [property: JsonPropertyName("jobId")] long JobId);

/// <summary>Parameters for job-scoped methods (status, cancel).</summary>
public sealed record JobIdParams([property: JsonPropertyName("jobId")] long JobId);

/// <summary>Parameters for a numeric ID (quarantine restore/delete).</summary>
public sealed record IdParams([property: JsonPropertyName("id")] long Id);

/// <summary>Parameters for scan.history.</summary>
/// <summary>
/// When the "limit" property is absent, System.Text.Json uses the constructor default of 30; an
/// explicit JSON null or 0 is passed through unchanged.
/// </summary>
public sealed record LimitParams([property: JsonPropertyName("limit")] int Limit = 30);

/// <summary>
/// Verdict and Severity are non-nullable, while path, hash, threat, engines, detail and action may
/// be null.
/// </summary>
public sealed record DetectionInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("verdict")] string Verdict,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("threat")] string? Threat,
    [property: JsonPropertyName("engines")] string? Engines,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("action")] string? Action,
    [property: JsonPropertyName("actionMessage")] string? ActionMessage);
