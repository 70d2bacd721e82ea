/*
 * Serializes log details as JSON under fixed camel-case keys: the directory, the current file and
 * a byte total.
 */
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed record LogStatus(
    [property: JsonPropertyName("directory")] string Directory,
    [property: JsonPropertyName("currentFile")] string CurrentFile,
    [property: JsonPropertyName("totalBytes")] long TotalBytes);
