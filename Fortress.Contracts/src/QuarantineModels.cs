using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>One quarantined file.</summary>
/// <param name="Id">Key of the quarantine entry.</param>
/// <param name="OriginalPath">Path the file was at before the move.</param>
/// <param name="Sha256">SHA-256 of the file content.</param>
/// <param name="Threat">Threat name from the scan (e.g.
/// <c>Win.Test.EICAR_HDB-1</c>).</param>
/// <param name="Size">Size of the file in bytes.</param>
/// <param name="QuarantinedAt">Timestamp the move completed.</param>
/// <param name="JobId">Scan job that triggered the quarantine.
/// Null for out-of-band additions.</param>
/// <param name="Source">Provenance of the entry; defaults to
/// <c>scan</c>.</param>
/// <param name="RescanVerdict">Most-recent rescan outcome. Null until
/// the item has been rescanned at least once.</param>
/// <param name="RescanAt">Timestamp the most-recent rescan
/// completed. Null until first rescan.</param>
public sealed record QuarantineItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("originalPath")] string OriginalPath,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("threat")] string Threat,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("quarantinedAt")] DateTimeOffset QuarantinedAt,
    [property: JsonPropertyName("jobId")] long? JobId,
    [property: JsonPropertyName("source")] string Source = "scan",
    [property: JsonPropertyName("rescanVerdict")] string? RescanVerdict = null,
    [property: JsonPropertyName("rescanAt")] DateTimeOffset? RescanAt = null);

/// <summary>Result of a quarantine list query.</summary>
/// <summary>Quarantined item projection.</summary>
public sealed record QuarantineListResult(
    [property: JsonPropertyName("items")] IReadOnlyList<QuarantineItem> Items);

/// <summary>Generic action result.</summary>
/// <summary>Result of a quarantine restore/delete. <c>Ok</c> false
/// carries a human-readable reason in <c>Message</c>.</summary>
public sealed record ActionResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string? Message);
