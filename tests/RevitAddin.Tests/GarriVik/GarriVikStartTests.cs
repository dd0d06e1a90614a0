using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>G1: the host stand-in starts PointStreamApp from its own registration; the point cloud engine.</summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikStartTests
{
    [Fact]
    public void The_host_starts_PointStreamApp_from_its_registration_and_the_launch_is_tracked_before_WPF_stops_it()
    {
        var output = new StringWriter();
        var session = new HostSession(output);

        var results = session.Start(Path.Combine(AppContext.BaseDirectory, "GarriVik.addin"));
        session.Quit();

        Assert.Contains("starting 'GarriVik' (GarriVik.PointStreamApp)", output.ToString());
        // Logging is set up and the launch is tracked with the host's version before anything else.
        Assert.Equal(Quabevel.EnvConfig.ProductType.Quabevel, Quabevel.EnvConfig.Product);
        var launched = Assert.Single(Logging.EventTracker.Inst.Events, e => e.Name == "RevitLaunched");
        Assert.Equal("2025", launched.Properties!["Version"]);
        // WPF does not run on this machine: the render settings (WPF colours) stop the start, which the
        // host reports as a failed start.
        Assert.Equal([Result.Failed], results);
        Assert.Contains("PresentationCore", output.ToString());
    }

    [Fact]
    public void The_registered_engine_gives_each_point_cloud_type_one_shared_access_object()
    {
        var engine = new PointStreamEngine();
        PointCloudEngineRegistry.RegisterPointCloudEngine(PointStreamEngine.EngineIdentifier, engine, false);
        try
        {
            var (_, doc) = GarriVikFixture.NewProject();
            var type = GarriVikFixture.InTransaction(doc, "type", () => PointCloudType.Create(doc, PointStreamEngine.EngineIdentifier, "Scan A"));

            var access = Assert.Single(engine.AccessObjects);
            Assert.Equal("Scan A", access.Key);
            Assert.Equal("Scan A", access.Value.GetName());
            Assert.Same(access.Value, engine.CreatePointCloudAccess("Scan A"));
            Assert.Equal(PointStreamEngine.EngineIdentifier, type.EngineIdentifier);
        }
        finally
        {
            PointCloudEngineRegistry.UnregisterPointCloudEngine(PointStreamEngine.EngineIdentifier);
        }
    }
}
