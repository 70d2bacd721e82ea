namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for threat-intelligence / CVE mode. Additive to protocol v1: a client
/// built before this pairing simply never calls them.
/// </summary>
public static class IntelMethods
{
    /// <summary>
    /// Latest curated world threats — the same best-effort upstream data the app-facing
    /// ThreatFeed client downloads. Works without a license (local mode serves it too), so
    /// a free desktop can browse real-world CVEs; the cache is userdata-independent.
    /// </summary>
    public const string World = "threats.world";
    /// <summary>
    /// Store the CVE API key for subsequent World fetches. Licensed callers only; the key is
    /// protected with the same DPAPI LocalMachine protector threat intel uses and persists
    /// across launch modes and license changes.
    /// </summary>
    public const string WorldSet = "threats.world.set";
    /// <summary>
    /// Read the configured CVE API key (plaintext down the already permission-gated pipe).
    /// </summary>
    public const string WorldKey = "threats.world.key";
}
