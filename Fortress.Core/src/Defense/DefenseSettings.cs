using Fortress.Defense.Usb;

namespace Fortress.Core.Defense;

/// <summary>
/// What the host gives the settings-driven defenses.
/// </summary>
public sealed class DefenseSettings
{
    /// <summary>The folders the operator currently protects.</summary>
    public required Func<IReadOnlyList<string>> ProtectedFolders { get; init; }

    /// <summary>
    /// Defaults are 30 days and 2 GiB (2,147,483,648 bytes).
    /// </summary>
    public int QuarantineRetentionDays { get; init; } = 30;
    public long QuarantineMaxBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// A two-second polling period.
    /// </summary>
    public TimeSpan ConnectionsInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>The vault's size cap in bytes.</summary>
    public long? VaultQuotaBytes { get; init; }

    public bool IncludeLoopback { get; init; }

    /// <summary>The removable volumes the disk shield protects, queried live.</summary>
    public Func<IEnumerable<UsbVolume>>? UsbVolumes { get; init; }
}
