/*
 * Immutable record holding one license's fields, where the optional level defaults to null.
 */
namespace Fortress.Core.Licensing;

public sealed record LicenseData(
    string Id,
    string Product,
    string Plan,
    string Device,
    string Holder,
    DateTimeOffset Issued,
    DateTimeOffset Expires,
    string Company,
    string? Level = null);
