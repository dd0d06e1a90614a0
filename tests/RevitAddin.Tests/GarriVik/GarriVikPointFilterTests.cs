using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using GarriVik;
using UIComponents.ProjectSources.Projekt;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>
/// G2 clip, the region test on points: Revit's clip planes (section box, view clipping) are asked about each point
/// of the cloud at its project position.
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
}
