// Shared request/response models returned by the elevated host (GetStatus,
// RestoreFromQuarantine) and consumed by the UI. Depends on FortressModels.cs for
// RansomwareInfo / NetworkInfo.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>The removable-drive shield's mode together with the reported volumes.</summary>
public sealed record UsbInfo(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("reports")] IReadOnlyList<UsbReportInfo> Reports);

/// <summary>A rolled-up snapshot of every shield, returned by GetStatus.</summary>
public sealed record DefenseStatus(
    [property: JsonPropertyName("ransomware")] RansomwareInfo Ransomware,
    [property: JsonPropertyName("network")] NetworkInfo Network,
    [property: JsonPropertyName("usb")] UsbInfo Usb,
    [property: JsonPropertyName("quarantineRetentionDays")] int QuarantineRetentionDays);

/// <summary>A quarantined file that can be restored, as listed by
/// `ListRestoreCandidates`.</summary>
/// <param name="Path">The path of the candidate file.</param>
/// <param name="Size">The size of the file snapshot in bytes.</param>
/// <param name="VersionTime">The timestamp when this version snapshot was created.</param>
public sealed record RestoreCandidate(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("versionTime")] System.DateTimeOffset VersionTime);

/// <summary>Result of `ListRestoreCandidates`.</summary>
public sealed record RestoreCandidatesResult(
    [property: JsonPropertyName("files")] IReadOnlyList<RestoreCandidate> Files);

/// <summary>Params for `RestoreFromQuarantine`: the paths of the quarantined
/// files to restore.</summary>
public sealed record PathsParams(
    [property: JsonPropertyName("paths")] IReadOnlyList<string> Paths);

/// <summary>Result of `RestoreFromQuarantine`. <see cref="Restored"/> is the
/// number restored; <see cref="Failed"/> are the ones that could not be.</summary>
public sealed record RestoreResult(
    [property: JsonPropertyName("restored")] int Restored,
    [property: JsonPropertyName("failed")] IReadOnlyList<string> Failed);

/// <summary>One connection from `ListConnections`. <see cref="Listed"/> is
/// whether the connection's remote endpoint is in the blocklist.</summary>
public sealed record ConnectionInfo(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("process")] string Process,
    [property: JsonPropertyName("remote")] string Remote,
    [property: JsonPropertyName("remotePort")] int RemotePort,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("listed")] bool Listed);

/// <summary>Result of `ListConnections`.</summary>
public sealed record ConnectionsResult(
    [property: JsonPropertyName("connections")] IReadOnlyList<ConnectionInfo> Connections);
