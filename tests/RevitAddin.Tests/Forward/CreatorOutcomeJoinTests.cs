/*
 * Runs two designs in turn through the running payload and checks the creators' effects on the
 * attached document. A grid axis moved by the second design keeps its bound element id. The
 * project context writes the site's latitude and longitude in radians and the sprinkler flag as
 * the integer 1. Each Apply waits until its predicate holds.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Second designs applied through the running payload whose updates reach the creators' own
/// decisions: a grid axis moved, the site's latitude and longitude and a yes/no project value.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class CreatorOutcomeJoinTests : AppWithServiceTests
{
    /// <summary>
    /// The design always begins with Level 1, so later entities can refer to L0.
    /// </summary>
    private static ModelSnapshot Design(string hash, params WireEntity[] entities) =>
        new() { ProjectId = "project-1", BaseHash = hash, Entities = [Entity("Level", "Level 1", L0), .. entities] };

    [Fact]
    public void A_grid_axis_the_next_design_moves_is_moved_in_place()
    {
        var document = Attached();
        // Builds a one-axis grid whose start and end both have the given x, in meters.
        WireEntity Grid(double x) => Entity("Grid", "G", """{"name":"G","axes":[{"tag":"A","line":{"start":{"x":@x,"y":0},"end":{"x":@x,"y":10}}}]}""".Replace("@x", $"{x}"));
        // FanOutKey.Of gives the key under which the coordinator binds axis A of grid G.
        string axis = FanOutKey.Of("G", "A");
        Apply(document, Design("h1", Grid(0)), () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId(axis) is not null);
        long id = App.Coordinator!.TryGetBoundElementId(axis)!.Value;

        Apply(document, Design("h2", Grid(2)), () => App.Coordinator!.PendingCount() == 0
            && document.GetElement(new ElementId(id)) is Grid grid && Math.Abs(grid.Curve.GetEndPoint(0).X - 2 / 0.3048) < 1e-6);
        // The same id before and after shows the axis was moved, not rebuilt.
        Assert.Equal(id, App.Coordinator!.TryGetBoundElementId(axis));
    }

    [Fact]
    public void The_designs_latitude_longitude_and_sprinkler_flag_are_written_as_angles_and_a_yes_no()
    {
        var document = Attached();
        var design = Design("h1") with { ProjectContext = new() { Latitude = 60.17, Longitude = 24.94, Sprinklered = true } };

        // 60.17° × π/180 ≈ 1.0502 rad; the site location stores radians.
        Apply(document, design, () => Math.Abs(document.SiteLocation.Latitude - 60.17 * Math.PI / 180) < 1e-9);
        Assert.Equal(24.94 * Math.PI / 180, document.SiteLocation.Longitude, 9);
        // The yes/no parameter holds 1 for a sprinklered project.
        Assert.Equal(1, document.ProjectInformation.LookupParameter(ProjectInformationCarriers.SprinkleredParameter)?.AsInteger());
    }
}
