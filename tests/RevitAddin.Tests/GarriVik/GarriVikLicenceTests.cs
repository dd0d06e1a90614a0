using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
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

    [Fact]
    public void A_refused_licence_hands_Revit_no_points_under_a_new_users_settings()
    {
        var path = GarriVikFixture.WritePointFile((0, 0, 0), (1, 0, 0), (2, 0, 0));
        using var cache = new CLI.RenderCache();
        var app = new PointStreamApp();
        var product = new LicensedProduct(null!, new List<RibbonPanel>());
        var access = new PointStreamAccess("Scan L");
        // OnStartup makes the product and InitPointCloud the cloud; both stop at WPF here (render settings, the WPF
        // colour in Globals), so the two are put where they would have put them.
        const System.Reflection.BindingFlags NonPublic = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        typeof(PointStreamApp).GetProperty(nameof(PointStreamApp.LicensedProduct), NonPublic)!.SetValue(app, product);
        typeof(PointStreamAccess).GetField("m_pointcloud", NonPublic)!.SetValue(access, new CLI.PointCloud(cache, new CLI.Location(path), "Scan L", 1.0));
        var support = PointStreamAccess.PointStreamAccessApiSupport;
        PointStreamApp.Instance = app;
        try
        {
            // A new user's settings, as OnStartup's InitSettings copies them (InitSettings itself reads the WPF Globals).
            PointStreamAccess.PointStreamAccessApiSupport = (PointStreamAccessApiSupport)new UIComponents.Properties.Settings().RevitPointCloudQueryApiSupport;
            var all = GarriVikPointFilterTests.KeepFromX(-100);

            // Before the check has answered, the points are streamed at the coarsest level.
            var unanswered = GarriVikPointFilterTests.ReadAll(access.CreatePointSetIterator(all, ElementId.InvalidElementId));
            // The server's answer, as LicenseEventHandler hands it to the product (after setting its WPF ribbon icon).
            product.LicenseValid = new CLI.QuabevelForRevitLicenseCheck().check();
            var refused = GarriVikPointFilterTests.ReadAll(access.CreatePointSetIterator(all, ElementId.InvalidElementId));
            var refusedByDensity = GarriVikPointFilterTests.ReadAll(access.CreatePointSetIterator(all, 1.0, ElementId.InvalidElementId));

            Assert.Equal(3, unanswered.Count);
            Assert.Equal(CLI.LicenseCheckResult.license_invalid, product.LicenseValid);
            Assert.Empty(refused);
            Assert.Empty(refusedByDensity);
        }
        finally
        {
            PointStreamAccess.PointStreamAccessApiSupport = support;
            PointStreamApp.Instance = null;
        }
    }
}
