using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Fortress.Core.Storage;

namespace Fortress.Core.Security;

/// <summary>
/// La contraseña de protección (PIN) que guarda los ajustes en el propio servicio: PBKDF2-SHA256 de
/// 600 000 vueltas con una sal por instalación, guardada en <c>settings</c> envuelta con DPAPI de la
/// máquina. Tras <see cref="MaxAttempts"/> intentos fallidos se bloquea un rato y queda anotado
/// (<c>admin_lockout</c>). El desinstalador, en otro proceso, lee el mismo estado.
/// </summary>
public sealed class PinGuard(SettingsStore store, EventStore events)
{
    public enum Check { Ok, Wrong, LockedOut }

    public const int MaxAttempts = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
    public const int MinLength = 4, MaxLength = 32;
    private const int Rounds = 600_000;
    private static readonly byte[] Entropy = "Fortress360.Pin"u8.ToArray();
    private readonly object _lock = new();

    /// <summary>Si hay un PIN puesto.</summary>
    public bool Configured => Get("pin.hash") is not null;

    /// <summary>Hasta cuándo dura el bloqueo, o null si no lo hay.</summary>
    public DateTimeOffset? LockedUntil =>
        Get("pin.lockedUntil") is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
        && d > DateTimeOffset.UtcNow ? d : null;

    public int AttemptsLeft => LockedUntil is not null ? 0 : Math.Max(0, MaxAttempts - Failures);

    private int Failures => int.TryParse(Get("pin.failures"), CultureInfo.InvariantCulture, out var f) ? f : 0;

    /// <summary>Si el PIN tiene una forma válida (entre 4 y 32 caracteres).</summary>
    public static bool Valid(string? pin) => pin is { Length: >= MinLength and <= MaxLength } && !string.IsNullOrWhiteSpace(pin);

    /// <summary>Comprueba el PIN. Sin PIN puesto no hay nada que proteger y vale.</summary>
    public Check Verify(string pin, string who)
    {
        lock (_lock)
        {
            if (!Configured) return Check.Ok;
            if (LockedUntil is not null) return Check.LockedOut;
            if (pin is not null && Matches(pin))
            {
                Set("pin.failures", null);
                return Check.Ok;
            }
            var failures = Failures + 1;
            Set("pin.failures", failures.ToString(CultureInfo.InvariantCulture));
            if (failures < MaxAttempts) return Check.Wrong;
            var until = DateTimeOffset.UtcNow + Lockout;
            Set("pin.lockedUntil", until.ToString("O", CultureInfo.InvariantCulture));
            Set("pin.failures", null);
            events.Add("warning", "admin_lockout",
                $"{who}: {MaxAttempts} intentos de PIN equivocados; se bloquea hasta las {until.ToLocalTime():HH:mm}.");
            return Check.LockedOut;
        }
    }

    /// <summary>Pone el primer PIN; false si ya hay uno o no tiene una forma válida.</summary>
    public bool SetFirst(string pin, string who)
    {
        lock (_lock)
        {
            if (Configured || !Valid(pin)) return false;
            Store(pin);
            events.Add("info", "pin", $"{who} puso la contraseña de protección.");
            return true;
        }
    }

    /// <summary>
    /// Cambia el PIN (o lo quita, con <paramref name="newPin"/> vacío) con el actual como prueba.
    /// Un PIN nuevo sin forma válida se rechaza como equivocado, sin contar como intento.
    /// </summary>
    public Check Reset(string current, string? newPin, string who)
    {
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(newPin) && !Valid(newPin)) return Check.Wrong;
            var check = Verify(current, who);
            if (check != Check.Ok) return check;
            if (string.IsNullOrEmpty(newPin))
            {
                Set("pin.hash", null);
                events.Add("warning", "pin", $"{who} quitó la contraseña de protección.");
            }
            else
            {
                Store(newPin);
                events.Add("info", "pin", $"{who} cambió la contraseña de protección.");
            }
            return Check.Ok;
        }
    }

    /// <summary>Un administrador levanta el bloqueo (rompe el cristal).</summary>
    public void ClearLockout(string who)
    {
        lock (_lock)
        {
            if (LockedUntil is null && Failures == 0) return;
            Set("pin.lockedUntil", null);
            Set("pin.failures", null);
            events.Add("warning", "pin", $"{who} levantó el bloqueo de la contraseña de protección.");
        }
    }

    private void Store(string pin)
    {
        Set("pin.hash", Convert.ToBase64String(ProtectedData.Protect(Hash(pin), Entropy, DataProtectionScope.LocalMachine)));
        Set("pin.failures", null);
        Set("pin.lockedUntil", null);
    }

    private bool Matches(string pin)
    {
        try
        {
            var stored = ProtectedData.Unprotect(Convert.FromBase64String(Get("pin.hash")!), Entropy, DataProtectionScope.LocalMachine);
            return CryptographicOperations.FixedTimeEquals(stored, Hash(pin));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return false; }
    }

    private byte[] Hash(string pin) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Salt(), Rounds, HashAlgorithmName.SHA256, 32);

    /// <summary>La sal de esta instalación: se crea una vez y se queda aunque se quite el PIN.</summary>
    private byte[] Salt()
    {
        if (Get("pin.salt") is { } s) return Convert.FromBase64String(s);
        var salt = RandomNumberGenerator.GetBytes(16);
        Set("pin.salt", Convert.ToBase64String(salt));
        return salt;
    }

    private string? Get(string key) => store.Get(key) is { Length: > 0 } v ? v : null;
    private void Set(string key, string? value) => store.Set(key, value ?? "");
}
