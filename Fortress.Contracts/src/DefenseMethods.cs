namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the real-time defense, ransomware, network, firewall, and
/// USB monitoring modules. All are additive to protocol v1.
/// </summary>
public static class DefenseMethods
{
    /// <summary>Snapshot of ransomware, network, firewall, and USB monitor states.</summary>
    public const string Status = "defense.status";
    /// <summary>List content-classified document candidates touched in a directory.</summary>
    public const string RansomwareCandidates = "ransomware.candidates";
    /// <summary>Restore one quarantined file-system change from Fortress backup storage.</summary>
    public const string RansomwareRestore = "ransomware.restore";
    /// <summary>End the current process/network lockdown window.</summary>
    public const string RansomwareEndLockdown = "ransomware.endLockdown";
    /// <summary>Refresh and return bounded TCP/UDP connection telemetry.</summary>
    public const string Connections = "network.connections";
    /// <summary>Create or update a device firewall block for an IPv4 address.</summary>
    public const string FirewallBlock = "firewall.block";
    /// <summary>Remove a Fortress-managed device firewall block.</summary>
    public const string FirewallUnblock = "firewall.unblock";
    /// <summary>Change removable-storage policy to blocked, read-only, or watched.</summary>
    public const string UsbSetMode = "usb.setMode";
    /// <summary>Return alert events added after a supplied ISO-8601 timestamp.</summary>
    public const string AlertsSince = "alerts.since";
    /// <summary>Rescan clean quarantined files and remove any that are still infected.</summary>
    public const string QuarantineRescan = "quarantine.rescan";
    /// <summary>List websites protected by media-extension filtering.</summary>
    public const string ProtectedSites = "web.protectedSites";
    /// <summary>Check a URL host against Fortress protected-site policy.</summary>
    public const string WebCheck = "web.check";
}
