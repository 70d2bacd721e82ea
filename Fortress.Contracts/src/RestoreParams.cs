using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Parameters for submitting a restore job.
/// </summary>
public sealed record RestoreParams(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("folder")] string? Folder = null);
