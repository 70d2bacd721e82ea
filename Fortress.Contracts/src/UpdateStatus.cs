using System;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Service -> UI packet: the state of the definition-update checker
/// ("svc.update.status"). The service is the single writer of this state;
/// the console's check/install requests are IPC calls answered with the
/// same shape — no UI process ever touches the network or signature keys.
/// </summary>
/// <param name="State">"idle" | "checking" | "available" | "downloading" |
/// "up-to-date" | "failed" | "install-failed".</param>
/// <param name="Current">Installed definition-pack version label.</param>
/// <param name="Available">Offered version label, when one is offered.</param>
/// <param name="Notes">The update manifest's release notes, if any.</param>
/// <param name="LastCheck">When the last check finished, if ever.</param>
/// <param name="LastError">Why the last check/install failed, if it did.</param>
/// <param name="LastResult">What the last install changed ("new seed …",
/// "appended N pack entries (…)"), if an install has ever succeeded.</param>
/// <param name="FoundAt">When the offered update was found, if one is offered.</param>
/// <param name="AutoInstallAt">When the offered update is due to be installed automatically, if scheduled.</param>
/// <param name="CanInstall">Whether an install may be requested now.</param>
public sealed record UpdateStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("current")] string Current,
    [property: JsonPropertyName("available")] string? Available,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("lastCheck")] DateTimeOffset? LastCheck,
    [property: JsonPropertyName("lastError")] string? LastError,
    [property: JsonPropertyName("lastResult")] string? LastResult,
    [property: JsonPropertyName("foundAt")] DateTimeOffset? FoundAt = null,
    [property: JsonPropertyName("autoInstallAt")] DateTimeOffset? AutoInstallAt = null,
    [property: JsonPropertyName("canInstall")] bool CanInstall = false);
