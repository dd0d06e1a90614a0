/*
 * Builds grids, walls and floors with the forward creators on new metric projects and checks what
 * lands in the document. Each pass is wrapped in a ForwardOperation whose Keep commits the listed
 * ids. Besides the plain build, the tests cover an update that moves the existing wall under the
 * same id, and a wall whose assembly source is refused with a finding and no element. A last test
 * disposes an operation without Keep, which removes what it wrote.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Datums and hosts of a design applied by the forward creators to a stand-in document, then read
/// back from the document: a grid, a wall and a floor hold what the design gave them.
/// </summary>
public sealed class WallsAndHostsTests
{
    private const double Tolerance = 1e-6;

    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    private static Document NewProject() => new Application().NewProjectDocument(UnitSystem.Metric);

    /// <summary>
    /// Converts metres to Revit's feet; for example 6 m is about 19.685 ft.
    /// </summary>
    private static double Feet(double meters) => meters / 0.3048;

    /// <summary>
    /// Every test wall is 3 m high and 0.2 m thick on a base at 0 m, so walls differ only in name
    /// and end points.
    /// </summary>
    private static CreateWallCommand Wall(string name, double x0, double y0, double x1, double y1) =>
        new(name, x0, y0, x1, y1, BaseElevationMeters: 0, HeightMeters: 3, ThicknessMeters: 0.2,
            IsExternal: true, Function: "exterior", TypeName: RevitName.Empty);

    [Fact]
    public void A_grid_a_wall_and_a_floor_are_built_and_read_back()
    {
        var document = NewProject();
        using var operation = new ForwardOperation(document);

        var grids = new RevitGridCreator(Log);
        grids.SetActiveDocument(document);
        // The axis runs from (0, -1) to (0, 9) m; the result is a nullable value carrying both a
        // status and an element id.
        var grid = grids.CreateGridAxis(new CreateGridCommand("grid-A", RevitName.FromDsl("A"), 0, -1, 0, 9, IsU: true));

        var walls = new RevitWallCreator(Log);
        walls.SetActiveDocument(document);
        long? wallId = walls.CreateWall(Wall("wall-1", 0, 0, 6, 0));

        var floors = new RevitFloorCreator(Log);
        floors.SetActiveDocument(document);
        long? floorId = floors.CreateFloor(new CreateFloorCommand(
            "floor-1", [new PointXY(0, 0), new PointXY(6, 0), new PointXY(6, 4), new PointXY(0, 4)],
            levelElevationMeters: 0, thicknessMeters: 0.15));
        Assert.Equal(TransactionStatus.Committed,
            operation.Keep(document, [grid!.Value.ElementId, wallId!.Value, floorId!.Value]));

        Assert.NotNull(grid);
        Assert.Equal(CreateStatus.Applied, grid!.Value.Status);
        var gridElement = Assert.IsType<Grid>(document.GetElement(new ElementId(grid.Value.ElementId)));
        Assert.Equal("A", gridElement.Name);
        // The grid curve's second end must sit at the design's second point, 9 m along Y, compared
        // in feet.
        Assert.True(gridElement.Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(0, Feet(9), 0)));

        var wall = Assert.IsType<Wall>(document.GetElement(new ElementId(wallId!.Value)));
        var line = (Line)((LocationCurve)wall.Location).Curve;
        Assert.True(line.GetEndPoint(0).IsAlmostEqualTo(XYZ.Zero));
        Assert.Equal(Feet(6), line.GetEndPoint(1).X, Tolerance);
        // The command names no level; a base at 0 m puts the wall on the new project's Level 1.
        Assert.Equal("Level 1", ((Level)document.GetElement(wall.LevelId)).Name);

        var floor = Assert.IsType<Floor>(document.GetElement(new ElementId(floorId!.Value)));
        var bounds = floor.get_BoundingBox(null);
        // A 6 by 4 m outline gives a plan bounding box 6 m by 4 m, compared in feet within 1e-6.
        Assert.Equal(Feet(6), bounds.Max.X - bounds.Min.X, Tolerance);
        Assert.Equal(Feet(4), bounds.Max.Y - bounds.Min.Y, Tolerance);
    }

    [Fact]
    public void An_update_moves_the_wall_rather_than_making_a_second()
    {
        var document = NewProject();
        var walls = new RevitWallCreator(Log);
        walls.SetActiveDocument(document);
        var first = Wall("wall-1", 0, 0, 6, 0);
        long id;
        using (var operation = new ForwardOperation(document))
        {
            id = walls.CreateWall(first)!.Value;
            operation.Keep(document, [id]);
        }

        // The with expression copies the record and changes only the Y of both ends, moving the
        // wall 2 m sideways in plan.
        var moved = first with { StartYMeters = 2, EndYMeters = 2 };
        UpdateResult result;
        using (var operation = new ForwardOperation(document))
        {
            // FromDesign(first) gives the update the design the wall was built from, alongside the
            // moved design.
            result = walls.UpdateWall(id, moved, UpdateContext.FromDesign(first));
            // Nothing is created in this pass; the wall's id goes in the second list as changed.
            operation.Keep(document, [], [id]);
        }

        Assert.Equal(UpdateOutcome.Updated, result.Outcome);
        var standing = new FilteredElementCollector(document).OfClass(typeof(Wall)).ToElements();
        // Exactly one wall must stand and it must keep the first pass's id; both of its ends must
        // then read 2 m in Y.
        var wall = Assert.Single(standing);
        Assert.Equal(id, wall.Id.Value);
        var line = (Line)((LocationCurve)wall.Location).Curve;
        Assert.Equal(Feet(2), line.GetEndPoint(0).Y, Tolerance);
        Assert.Equal(Feet(2), line.GetEndPoint(1).Y, Tolerance);
    }

    [Fact]
    public void A_refused_wall_is_reported_and_not_half_made()
    {
        var document = NewProject();
        var findings = new ListInapplicableIntentSink();
        // The sink handed to the creator collects every finding it raises, which the assertions
        // read afterwards.
        var walls = new RevitWallCreator(Log, findings);
        walls.SetActiveDocument(document);
        // A standard-case source class needs the design's layers; without them the wall is refused.
        var refused = Wall("wall-x", 0, 0, 6, 0) with
        {
            AssemblySource = new SourceWallAssemblySpec("{}", "IfcWallStandardCase"),
        };

        long? id;
        using (var operation = new ForwardOperation(document))
        {
            id = walls.CreateWall(refused);
            operation.Keep(document, []);
        }

        Assert.Null(id);
        Assert.Empty(new FilteredElementCollector(document).OfClass(typeof(Wall)).ToElements());
        // ReportsSince(0) reads every finding from the sink's start, so a second report for this
        // wall would fail Assert.Single.
        var finding = Assert.Single(findings.ReportsSince(0));
        Assert.Equal("wall-x", finding.Element);
        Assert.Equal("assembly_source", finding.Field);
    }

    [Fact]
    public void Terminate_rolls_back_what_the_open_operation_wrote()
    {
        var document = NewProject();
        var walls = new RevitWallCreator(Log);
        walls.SetActiveDocument(document);

        long? id;
        using (var operation = new ForwardOperation(document))
        {
            id = walls.CreateWall(Wall("wall-1", 0, 0, 6, 0));
            // The wall exists while the operation is still open, so the null read after disposal
            // shows the rollback removed it.
            Assert.NotNull(document.GetElement(new ElementId(id!.Value)));
            // Terminated before the pass keeps its work: the open operation is rolled back.
        }

        Assert.Null(document.GetElement(new ElementId(id!.Value)));
        Assert.Empty(new FilteredElementCollector(document).OfClass(typeof(Wall)).ToElements());
    }
}
