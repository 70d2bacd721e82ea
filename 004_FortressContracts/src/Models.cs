namespace Fortress.Contracts;

/// <summary>Request parameters for the `defense.restore_candidates` RPC method.</summary>
/// <param name="Path">The file path to check for versions.</param>
public sealed record PathsParams(string Path);

/// <summary>A candidate version snapshot of a file available for restoration.</summary>
/// <param name="Path">The path of the candidate file.</param>
/// <param name="Size">The size of the file snapshot in bytes.</param>
/// <param name="VersionTime">The timestamp when this version snapshot was created.</param>
public sealed record RestoreCandidate(string Path, long Size, DateTimeOffset VersionTime);

/// <summary>Response payload for the `defense.restore_candidates` RPC method.</summary>
/// <param name="Candidates">The list of restorable candidates found for the path.</param>
public sealed record RestoreCandidatesResult(IReadOnlyList<RestoreCandidate> Candidates);

/// <summary>Request parameters for the `defense.restore` RPC method.</summary>
/// <param name="CandidatePath">The relative path of the snapshot inside the vault.</param>
/// <param name="DestinationPath">The absolute destination directory or file path for restoration.</param>
/// <param name="Overwrite">Whether to allow overwriting an existing file at the target location.</param>
public sealed record RestoreParams(string CandidatePath, string DestinationPath, bool Overwrite);

/// <summary>Response payload for the `defense.restore` RPC method.</summary>
/// <param name="Restored">Whether the file was successfully restored.</param>
/// <param name="DestinationPath">The absolute path where the file was written.</param>
public sealed record RestoreResult(bool Restored, string DestinationPath);

/// <summary>Request parameters for the `defense.usb_mode` RPC method.</summary>
/// <param name="Enabled">Whether to enable or disable restrictive USB mode.</param>
public sealed record UsbModeParams(bool Enabled);

/// <summary>Request parameters for the `defense.firewall_rule` RPC method.</summary>
/// <param name="RemoteAddress">Remote address or CIDR to block.</param>
/// <param name="Remove">Whether to remove the block rule instead of adding it.</param>
public sealed record FirewallRuleParams(string RemoteAddress, bool Remove = false);

/// <summary>Request parameters for the `defense.alerts_since` RPC method.</summary>
/// <param name="Marker">The UTC timestamp marker; alerts older than this time are excluded.</param>
public sealed record AlertsSinceParams(DateTimeOffset Marker);

/// <summary>Request parameters for scanning files for malicious Web Shells.</summary>
/// <param name="Mode">The check level: Fast, Standard, or Deep.</param>
/// <param name="Path">The directory to scan.</param>
public sealed record WebCheckParams(string Mode, string Path);

/// <summary>Result of scanning a single file for Web Shell signatures.</summary>
/// <param name="Path">The absolute path of the scanned file.</param>
/// <param name="Malicious">Whether the file is classified as malicious.</param>
/// <param name="Hex4Byte">The first 4 bytes of the file in hexadecimal format.</param>
/// <param name="Signatures">The detected Web Shell signature tags (e.g., EXEC, EVAL).</param>
/// <param name="EntropyScore">The calculated entropy score of the file.</param>
/// <param name="Recommendations">The recommended remediation actions (e.g., QUARANTINE).</param>
/// <param name="Remediated">Whether remediation (e.g. quarantine) was triggered or executed automatically.</param>
public sealed record WebCheckResult(
    string Path,
    bool Malicious,
    string Hex4Byte,
    IReadOnlyList<string> Signatures,
    double EntropyScore,
    IReadOnlyList<string> Recommendations,
    bool Remediated);

/// <summary>Request parameters for protecting website directories in real-time.</summary>
/// <param name="WebRoot">The web root directory of the website (e.g., wwwroot).</param>
/// <param name="Enabled">Whether to enable or disable real-time protection.</param>
public sealed record ProtectedSitesParams(string WebRoot, bool Enabled);

/// <summary>Response payload: list of currently active network connections.</summary>
/// <param name="Connections">Active connections.</param>
public sealed record ConnectionsResult(IReadOnlyList<Connection> Connections);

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
    int Canaries,
    IReadOnlyList<string> ProtectedFolders,
    long VaultFiles,
    long VaultVersions,
    long VaultBytes,
    long VaultQuotaBytes,
    bool Lockdown,
    long Attacks,
    bool Active);
