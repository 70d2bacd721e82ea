using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>Activa la licencia de este dispositivo con una clave.</summary>
public sealed record LicenseActivateParams(
    [property: JsonPropertyName("key")] string Key);

/// <summary>
/// Estado de la licencia al momento de consultar.
/// </summary>
public sealed record LicenseStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("holder")] string? Holder,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("company")] string? Company,
    [property: JsonPropertyName("issued")] DateTimeOffset? Issued,
    [property: JsonPropertyName("expires")] DateTimeOffset? Expires,
    [property: JsonPropertyName("daysLeft")] int? DaysLeft,
    [property: JsonPropertyName("lastCheck")] DateTimeOffset? LastCheck,
    [property: JsonPropertyName("lastError")] string? LastError,
    [property: JsonPropertyName("server")] string? Server,
    [property: JsonPropertyName("edition")] string Edition = Editions.Gratis,
    [property: JsonPropertyName("locked")] IReadOnlyList<string>? Locked = null);

/// <summary>
/// Las ediciones de Fortress y qué feature alcanza cada una.
/// </summary>
public static class Editions
{
    /// <summary>
    /// These strings go over the wire in the edition field, so changing one breaks saved or remote
    /// values.
    /// </summary>
    public const string Gratis = "gratis";
    public const string Prueba = "prueba";
    public const string Pro6 = "pro6";
    public const string Pro12 = "pro12";
    public const string Pro24 = "pro24";
    public const string Empresa = "empresa";

    /// <summary>Las cinco features que solo las pagas desbloquean.</summary>
    public const string Behavior = "behavior";
    /// <summary>
    /// Any edition other than Gratis and Pro6, including unknown strings, allows every feature.
    /// </summary>
    public const string Web = "web";
    /// <summary>
    /// Quotas are whole GiB: 2L &lt;&lt; 30 is 2 GiB, 5L &lt;&lt; 30 is 5 GiB. Unknown editions and
    /// Gratis get 0.
    /// </summary>
    public const string Ransomware = "ransomware";
    public const string Firewall = "firewall";
    public const string UsbControl = "usb";

    /// <summary>Pagoseguro: el Pro de 6 no la alcanza.</summary>
    public const string SafePay = "pagoseguro";

    /// <summary>
    /// The error code sent back when a request touches a feature the edition does not allow.
    /// </summary>
    public const string LockedError = "pro_required";

    /// <summary>
    /// This list bounds Locked: a feature missing here is never reported as locked, even though
    /// Allows would refuse it for Gratis.
    /// </summary>
    public static readonly IReadOnlyList<string> ProFeatures =
        [Behavior, Web, Ransomware, Firewall, UsbControl, SafePay];

    /// <summary>¿La edición da de verdad esta feature?</summary>
    public static bool Allows(string edition, string feature) => edition switch
    {
        Gratis => false,
        Pro6 => feature != SafePay,
        _ => true,
    };

    /// <summary>Las features que una edición deja puestas bajo llave.</summary>
    public static IReadOnlyList<string> Locked(string edition) =>
        [.. ProFeatures.Where(f => !Allows(edition, f))];

    /// <summary>
    /// La cuota de la bóveda para esta edición.
    /// </summary>
    public static long VaultBytes(string edition) => edition switch
    {
        Pro6 or Prueba => 2L << 30,
        Pro12 => 5L << 30,
        Pro24 or Empresa => 10L << 30,
        _ => 0,
    };

    /// <summary>
    /// La edición que corresponde al plazo de la licencia, en días.
    /// </summary>
    public static string FromDays(double days)
    {
        // Lengths up to 200 days map to Pro6, up to 400 to Pro12, anything longer to Pro24, so 365
        // days gives Pro12 and 401 gives Pro24. Gratis, Prueba and Empresa never come out of this
        // method.
        if (days <= 200) return Pro6;
        if (days <= 400) return Pro12;
        return Pro24;
    }
}
