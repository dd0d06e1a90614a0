using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using GarriVik;
using UIComponents.ProjectSources.Projekt;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>
/// G2 clip, the region test on points: Revit's clip planes (section box, view clipping) are asked about each point
/// of the cloud at its project position, and the licence gate on the points handed to Revit.
/// </summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikPointFilterTests
{
    internal static List<CloudPoint> ReadAll(IPointSetIterator iterator)
    {
        const int chunk = 3;
        var size = Marshal.SizeOf<CloudPoint>();
        var buffer = Marshal.AllocHGlobal(chunk * size);
        try
        {
            var points = new List<CloudPoint>();
            int read;
            while ((read = iterator.ReadPoints(buffer, chunk)) > 0)
                points.AddRange(Enumerable.Range(0, read).Select(i => Marshal.PtrToStructure<CloudPoint>(buffer + i * size)));
            return points;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // Keeps x >= limit.
    internal static PointCloudFilter KeepFromX(double limit) =>
        PointCloudFilterFactory.CreateMultiPlaneFilter(new List<Plane> { Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(limit, 0, 0)) });

    [Fact]
    public void Clip_planes_keep_the_points_on_their_side_by_the_points_position_not_by_its_offset_in_the_cloud()
    {
        var path = GarriVikFixture.WritePointFile((11, 0, 0), (12, 0, 1), (13, 0, 2), (14, 0, 3));
        using var cache = new CLI.RenderCache();
        var cloud = new CLI.PointCloud(cache, new CLI.Location(path), "scan", 1.0);

        // The cloud keeps its points relative to its lower corner (11, 0, 0); the plane lies at x = 12.5.
        var kept = ReadAll(new PointStreamIterator(cloud, cloud.referencePosition(), KeepFromX(12.5), 22));
        var beyond = ReadAll(new PointStreamIterator(cloud, cloud.referencePosition(), KeepFromX(20), 22));

        Assert.Equal(new[] { 13f, 14f }, kept.Select(p => p.X));
        Assert.Equal(new[] { 2f, 3f }, kept.Select(p => p.Z));
        Assert.Empty(beyond);
    }

    [Fact]
    public void A_refused_licence_hands_Revit_no_points_where_the_engine_serves_no_iterator_of_its_own()
    {
        var path = GarriVikFixture.WritePointFile((0, 0, 0), (1, 0, 0), (2, 0, 0));
        var source = new ProjektSource();
        var app = new PointStreamApp { m_renderCache = new CLI.RenderCache() };
        // OnStartup (stopped here by WPF) makes the product; the licence server stand-in refuses it.
        var product = new LicensedProduct(null!, new List<Autodesk.Revit.UI.RibbonPanel>());
        typeof(PointStreamApp).GetProperty(nameof(PointStreamApp.LicensedProduct), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(app, product);
        var support = PointStreamAccess.PointStreamAccessApiSupport;
        PointStreamApp.Instance = app;
        try
        {
            PointStreamAccess.PointStreamAccessApiSupport = PointStreamAccessApiSupport.None;
            var access = new PointStreamAccess("Scan L");
            access.InitPointCloud(source.Open(path)!, source);

            // Before the check has answered, the points are streamed at the coarsest level.
            var unchecked_ = ReadAll(access.CreatePointSetIterator(KeepFromX(-100), ElementId.InvalidElementId));
            // The answer LicenseEventHandler hands the product (its ribbon icons are WPF, so the handler stops here before).
            product.LicenseValid = new CLI.QuabevelForRevitLicenseCheck().check();
            var refused = ReadAll(access.CreatePointSetIterator(KeepFromX(-100), ElementId.InvalidElementId));
            var refusedWithDensity = ReadAll(access.CreatePointSetIterator(KeepFromX(-100), 1.0, ElementId.InvalidElementId));

            Assert.Equal(3, unchecked_.Count);
            Assert.Equal(CLI.LicenseCheckResult.license_invalid, product.LicenseValid);
            Assert.Empty(refused);
            Assert.Empty(refusedWithDensity);
        }
        finally
        {
            PointStreamAccess.PointStreamAccessApiSupport = support;
            PointStreamApp.Instance = null;
            app.m_renderCache.Dispose();
        }
    }
}
