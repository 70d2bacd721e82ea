namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the license and admin-PIN module. Additive to protocol v1.
/// </summary>
public static class LicenseMethods
{
    /// <summary>
    /// Current license state (unlicensed / active / grace / expired) and the machine
    /// fingerprint the key service binds to.
    /// </summary>
    public const string Status = "license.status";
    /// <summary>
    /// Verify a license key against the key service and store it if genuine. A key that
    /// fails revalidation is reported back and NOT stored ("Invalid license key").
    /// </summary>
    public const string Activate = "license.activate";
    /// <summary>
    /// Re-verify the stored license with the key service (heartbeat), bypassing the
    /// check cache. For "check now" / periodic refresh.
    /// </summary>
    public const string Refresh = "license.refresh";
    /// <summary>
    /// Stable error code returned when an unlicensed caller attempts a licensed action.
    /// </summary>
    public const string RequiredError = "license_required";
}

/// <summary>
/// Named-pipe methods for the admin PIN gate. The PIN (PBKDF2-SHA256 600k + per-install
/// salt, machine-DPAPI wrapped like <see cref="LicenseMethods"/>' license file) guards the
/// desktop note ("Protected with Fortress 360 Antivirus" in Task Manager/Details): while a
/// PIN is set, the privileged v2/v3 verbs require a session unlocked through <see cref="Unlock"/>.
/// Additive to protocol v1.
/// </summary>
public static class PinMethods
{
    /// <summary>
    /// Whether an admin PIN is configured, and the lockout state. Always callable; the gate
    /// itself only applies when a PIN is set and the presented password is not admin.
    /// </summary>
    public const string Status = "pin.status";
    /// <summary>Set the first PIN — only legal while no PIN is set.</summary>
    public const string Set = "pin.set";
    /// <summary>
    /// Verify a PIN. Success is idempotent (and resets the failure counter); a wrong PIN over
    /// the service's retry window engages the lockout and audits <c>admin_lockout</c>.
    /// </summary>
    public const string Unlock = "pin.unlock";
    /// <summary>
    /// Change or remove the PIN. Requires the current PIN as proof (the verb itself skips the
    /// session gate). An Admin+ session additionally clears a lockout as a break-glass.
    /// </summary>
    public const string Reset = "pin.reset";
    /// <summary>Machine-readable code a gated response carries so the UI can open its dialog and retry.</summary>
    public const string RequiredError = "pin_required";
    /// <summary>Machine-readable code returned when a presented PIN does not verify.</summary>
    public const string WrongError = "pin_wrong";
    /// <summary>Machine-readable code returned while the PIN lockout is engaged.</summary>
    public const string LockedError = "pin_locked";
}
