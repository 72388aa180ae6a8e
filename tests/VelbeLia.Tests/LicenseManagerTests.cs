/*
 * Tests LicenseManager's answers when no licence server can be reached and no licence is stored.
 * Every licence file is written to and removed from the one real path, so the tests must run in
 * sequence.
 */
using System.Text.Json;

// Every LicenseManager reads the one stored licence file: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeLia.Tests;

public sealed class LicenseManagerTests
{
    [Fact]
    public async Task ActivationChecksItsInputAndEndsOfflineWithoutTheServer()
    {
        var license = new LicenseManager();

        // In each call only one input is bad, with the other input valid, so each message comes
        // from a single check.
        Assert.Equal("No se detectó un hardware AlnoLia para activar la licencia.", (await license.ActivateOnlineAsync("a@b.com", "ABC-123", " ")).Message);
        Assert.Equal("Ingresá el serial recibido con la compra.", (await license.ActivateOnlineAsync("a@b.com", " ", "ALNOLIA-0001")).Message);

        // Valid input still fails because the test expects the server to be unreachable, and
        // nothing is stored.
        var offline = await license.ActivateOnlineAsync("a@b.com", "ABC-123", "ALNOLIA-0001");
        Assert.False(offline.Success);
        Assert.Equal("No se pudo conectar con el servidor de licencias.", offline.Message);
        Assert.False(license.HasStoredLicense);
    }

    [Fact]
    public async Task WithoutALicenceEachCommandSaysSo()
    {
        var license = new LicenseManager();
        license.Load();

        // Each command has its own message when there is no licence; refresh and the status share
        // one text.
        Assert.Equal("Primero activá la licencia en esta computadora.", (await license.AssociateDeviceOnlineAsync("ALNOLIA-0001")).Message);
        Assert.Equal("Plugin sin activar.", (await license.RefreshOnlineAsync("ALNOLIA-0001")).Message);
        Assert.Equal("No hay una licencia activa en esta computadora.", (await license.DeactivateOnlineAsync("ALNOLIA-0001")).Message);
        Assert.Equal("Plugin sin activar.", license.GetStatusMessage("ALNOLIA-0001"));
        Assert.False(license.IsActiveForDevice("ALNOLIA-0001"));
    }

    [Fact]
    public void AStoredLicenceOfAnotherComputerIsNotLoaded()
    {
        var license = new LicenseManager();
        // File.WriteAllText does not create folders, so this folder must already exist.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HotSpot", "StreamDock", "AlnoLia", "licenses", "ma3-encoders.lic");
        // The file is complete except that its MachineId belongs to another computer, which alone
        // must make Load reject it.
        File.WriteAllText(path, JsonSerializer.Serialize(new { Product = "ma3-encoders", Email = "a@b.com", MachineId = "another-computer", Token = "token", DeviceIds = new[] { "ALNOLIA-0001" } }));
        try
        {
            license.Load();
            Assert.False(license.HasStoredLicense);
        }
        finally
        {
            // The file is deleted even on failure because the other tests expect no stored
            // licence.
            File.Delete(path);
        }
    }
}
