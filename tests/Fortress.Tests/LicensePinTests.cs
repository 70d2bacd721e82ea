using System.Net;
using Fortress.Contracts;
using Fortress.Core.Licensing;
using Fortress.Core.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fortress.Tests;

public sealed class LicensePinTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    private LicenseManager License(TestHttp? http = null, bool bypass = false) =>
        new(_data.Settings, _data.Events, "1.0.0", NullLogger<LicenseManager>.Instance, "https://licencias.test", null,
            http is null ? null : () => http)
        { DevelopmentBypass = bypass };

    [Fact]
    public async Task FreshInstallIsGratisWithEveryProFeatureLockedEvenWithTheDevelopmentBypass()
    {
        var license = License(bypass: true);
        await license.StartAsync(CancellationToken.None);
        Assert.False(license.IsLicensed);
        Assert.Equal(Editions.Gratis, license.Edition);
        Assert.False(license.Allows(Editions.Firewall));
        Assert.All(Editions.ProFeatures, f => Assert.False(license.Allows(f)));
        var status = license.Status();
        Assert.Equal("unlicensed", status.State);
        Assert.Equal(Editions.ProFeatures, status.Locked);
        Assert.Equal(license.Device, status.Device);
        await license.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task RefusedKeysAndUnverifiableAnswersLeaveGratisAndTheError()
    {
        var http = new TestHttp().On("https://licencias.test/v1/fortress/licencia", HttpStatusCode.Forbidden, """{"mensaje":"Clave no válida"}""");
        var license = License(http);
        var changes = 0;
        license.LicensedChanged += _ => changes++;

        var refused = await license.ActivateAsync("AAAA-BBBB", "ana");
        Assert.Equal(Editions.Gratis, refused.Edition);
        Assert.Contains("Clave no válida", refused.LastError);
        Assert.Null(_data.Settings.Get("license.data"));

        var datos = Convert.ToBase64String("""{"id":"L1","product":"fortress360","plan":"Pro","device":"X","holder":"Ana","issued":"2026-01-01T00:00:00Z","expires":"2099-01-01T00:00:00Z","company":"","level":"empresa"}"""u8.ToArray());
        http.On("https://licencias.test/v1/fortress/licencia", HttpStatusCode.OK, $$"""{"datos":"{{datos}}","firma":"AAAA"}""");
        var unsigned = await license.ActivateAsync("AAAA-BBBB", "ana");
        Assert.Equal(Editions.Gratis, unsigned.Edition);
        Assert.Equal("unlicensed", unsigned.State);
        Assert.Contains("llave pública", unsigned.LastError);
        Assert.Null(_data.Settings.Get("license.data"));
        Assert.False(license.Allows(Editions.Firewall));
        license.Recheck();
        Assert.Equal(0, changes);
        Assert.Contains("No hay ninguna licencia", (await license.RefreshAsync()).LastError);
    }

    [Fact]
    public void EditionsMapFeaturesQuotasAndLengths()
    {
        Assert.False(Editions.Allows(Editions.Gratis, Editions.Web));
        Assert.True(Editions.Allows(Editions.Pro6, Editions.Ransomware));
        Assert.False(Editions.Allows(Editions.Pro6, Editions.SafePay));
        Assert.True(Editions.Allows(Editions.Pro12, Editions.SafePay));
        Assert.Equal([Editions.SafePay], Editions.Locked(Editions.Pro6));
        Assert.Empty(Editions.Locked(Editions.Prueba));
        Assert.Equal(Editions.ProFeatures, Editions.Locked(Editions.Gratis));
        Assert.Equal(0, Editions.VaultBytes(Editions.Gratis));
        Assert.Equal(2L << 30, Editions.VaultBytes(Editions.Prueba));
        Assert.Equal(5L << 30, Editions.VaultBytes(Editions.Pro12));
        Assert.Equal(10L << 30, Editions.VaultBytes(Editions.Empresa));
        Assert.Equal(Editions.Pro6, Editions.FromDays(180));
        Assert.Equal(Editions.Pro12, Editions.FromDays(365));
        Assert.Equal(Editions.Pro24, Editions.FromDays(401));
    }

    [Fact]
    public void PinSetsVerifiesLocksOutAndResetsAcrossProcesses()
    {
        var pin = new PinGuard(_data.Settings, _data.Events);
        Assert.False(pin.SetFirst("12", "ana"));
        Assert.True(pin.SetFirst("2468", "ana"));
        Assert.False(pin.SetFirst("1357", "ana"));
        Assert.DoesNotContain("2468", _data.Settings.Get("pin.hash"));

        // Another process (the uninstaller) reads the same state.
        var other = new PinGuard(_data.Settings, _data.Events);
        Assert.True(other.Configured);
        Assert.Equal(PinGuard.Check.Wrong, other.Verify("0000", "desinstalar"));
        Assert.Equal(PinGuard.MaxAttempts - 1, pin.AttemptsLeft);

        Assert.Equal(PinGuard.Check.Ok, pin.Verify("2468", "ana"));
        Assert.Equal(PinGuard.MaxAttempts, pin.AttemptsLeft);
        for (var i = 1; i < PinGuard.MaxAttempts; i++) Assert.Equal(PinGuard.Check.Wrong, pin.Verify("9999", "ana"));
        Assert.Equal(PinGuard.Check.LockedOut, pin.Verify("9999", "ana"));
        Assert.Equal(PinGuard.Check.LockedOut, pin.Verify("2468", "ana"));
        Assert.Equal(PinGuard.Check.LockedOut, other.Verify("2468", "desinstalar"));
        Assert.NotNull(pin.LockedUntil);
        Assert.Contains(_data.Events.Recent(10), e => e.Category == "admin_lockout");

        pin.ClearLockout("administrador");
        Assert.Equal(PinGuard.Check.Wrong, pin.Reset("0000", "1111", "ana"));
        Assert.Equal(PinGuard.Check.Ok, pin.Reset("2468", "1111", "ana"));
        Assert.Equal(PinGuard.Check.Wrong, pin.Verify("2468", "ana"));
        Assert.Equal(PinGuard.Check.Ok, pin.Reset("1111", "", "ana"));
        Assert.False(other.Configured);
    }
}
