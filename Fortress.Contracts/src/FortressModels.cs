using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// JSON names are fixed by JsonPropertyName, so renaming a C# property leaves the wire format
/// unchanged; changing the attribute string breaks readers on the other side.
/// </summary>
public sealed record ProtectedSitesParams(
    [property: JsonPropertyName("sites")] IReadOnlyList<string> Sites);

// Ransomware shield snapshot.
/// <summary>Ransomware protection state and vault statistics.</summary>
/// <param name="Canaries">The number of canary files deployed.</param>
/// <param name="ProtectedFolders">The folders under protection.</param>
/// <param name="VaultFiles">The number of files held in the vault.</param>
/// <param name="VaultVersions">The number of file versions held in the vault.</param>
/// <param name="VaultBytes">The total size of the vault in bytes.</param>
/// <param name="VaultQuotaBytes">The vault size quota in bytes.</param>
/// <param name="Lockdown">Whether lockdown is in effect.</param>
/// <param name="Attacks">The number of attacks detected.</param>
/// <param name="Active">Whether ransomware protection is active.</param>
public sealed record RansomwareInfo(
    [property: JsonPropertyName("canaries")] int Canaries,
    [property: JsonPropertyName("protectedFolders")] IReadOnlyList<string> ProtectedFolders,
    [property: JsonPropertyName("vaultFiles")] long VaultFiles,
    [property: JsonPropertyName("vaultVersions")] long VaultVersions,
    [property: JsonPropertyName("vaultBytes")] long VaultBytes,
    [property: JsonPropertyName("vaultQuotaBytes")] long VaultQuotaBytes,
    [property: JsonPropertyName("lockdown")] bool Lockdown,
    [property: JsonPropertyName("attacks")] long Attacks,
    [property: JsonPropertyName("active")] bool Active);

// Network shield snapshot.
public sealed record FirewallRuleInfo(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("since")] DateTimeOffset Since,
    [property: JsonPropertyName("permanent")] bool Permanent);

/// <summary>
/// Rules lists individual entries while ListedDomains and ListedIps are plain counts, so a consumer
/// cannot rebuild the lists from this snapshot. The blocked totals are 64-bit to hold running
/// counts that can outgrow an int.
/// </summary>
public sealed record NetworkInfo(
    [property: JsonPropertyName("firewallAvailable")] bool FirewallAvailable,
    [property: JsonPropertyName("firewallDetail")] string FirewallDetail,
    [property: JsonPropertyName("rules")] IReadOnlyList<FirewallRuleInfo> Rules,
    [property: JsonPropertyName("listedDomains")] int ListedDomains,
    [property: JsonPropertyName("listedIps")] int ListedIps,
    [property: JsonPropertyName("listsFolder")] string ListsFolder,
    [property: JsonPropertyName("blockedConnections")] long BlockedConnections,
    [property: JsonPropertyName("blockedDomains")] long BlockedDomains);

// Result of scanning a removable drive (USB shield).
public sealed record UsbReportInfo(
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("files")] int Files,
    [property: JsonPropertyName("detections")] int Detections,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings,
    [property: JsonPropertyName("time")] DateTimeOffset Time);
