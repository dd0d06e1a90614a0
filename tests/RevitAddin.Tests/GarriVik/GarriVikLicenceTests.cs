using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>G1/G2 licence: the licence server stand-in refuses; the product stays unlicensed.</summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikLicenceTests
{
    [Fact]
    public void The_licence_check_is_refused_and_leaves_the_product_unlicensed_with_no_update_offered()
    {
        var uiApp = new UIApplication(new Application());
        var controlled = new UIControlledApplication(uiApp, new AddInId(Guid.NewGuid()));
        var tab = "GarriVikLicenceTest" + Guid.NewGuid().ToString("N");
        controlled.CreateRibbonTab(tab);
        var help = controlled.CreateRibbonPanel(tab, "Help");
        var display = controlled.CreateRibbonPanel(tab, "Display");
        // No licence button: a ribbon button carries WPF images, which do not load on this machine.
        var product = new LicensedProduct(null!, new List<RibbonPanel> { help, display });

        product.RunLicenseCheck(quiet: true);

        // The check runs in the background and hands its answer to the UI through an external event.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var ran = new List<string>();
        while (ran.Count == 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
            ran.AddRange(ExternalEvent.RunPending(uiApp, (_, _) => { }));
        }
        Assert.Contains("QuabevelUpdateAvailableEventHandler", ran);
        Assert.NotEqual(CLI.LicenseCheckResult.valid, product.LicenseValid);
        Assert.False(product.UpdateAvailable());
    }
}
