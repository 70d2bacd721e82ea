namespace Fortress.Contracts;

/// <summary>
/// Password-protectable management domains (feature specs → Password-protected app
/// management). Distinct from the admin PIN itself: the PIN is the credential, locks are
/// the things it guards — e.g. locking the realtime domain makes policy.set refuse to turn
/// realtime off without the PIN in the request.
/// </summary>
public static class PolicyLocks
{
    /// <summary>Domain name accepted by policy.setLocks / policy.isLocked and returned in LockedError.</summary>
    public const string Realtime = "realtime";
    /// <summary>USB protection mode (policy.modes.usb): locking it makes usb.setMode require the admin PIN.</summary>
    public const string Usb = "usb";

    /// <summary>
    /// Stable error code when a gated action (e.g. turning real-time off) targets a
    /// PIN-locked settings domain without presenting the admin PIN to unlock it.
    /// </summary>
    public const string LockedError = "policy_locked";
}
