/*
 * Drives the wall, opening, stair and railing creators against new metric projects inside a
 * ForwardOperation, commits the ids they return through Keep, then reads the elements back in
 * feet. The door test hands the opening creator a lookup from design name to wall id so the door
 * can find its host. The stair test first commits a second level in its own transaction, so a
 * level stands at the stair's top height.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Openings, hosted families and vertical circulation applied by the forward creators to a
/// stand-in document and read back: a door stands in its wall, a stair climbs between its levels
/// and a railing follows its path.
/// </summary>
public sealed class OpeningsAndCirculationTests
{
    private const double Tolerance = 1e-6;

    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    /// <summary>
    /// Revit's internal length unit is the foot; for example 2 m gives about 6.5617 ft.
    /// </summary>
    private static double Feet(double meters) => meters / 0.3048;

    [Fact]
    public void A_door_is_placed_in_its_wall_and_read_back()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        using var operation = new ForwardOperation(document);
        var walls = new RevitWallCreator(Log);
        walls.SetActiveDocument(document);
        long wallId = walls.CreateWall(new CreateWallCommand(
            "wall-1", 0, 0, 6, 0, BaseElevationMeters: 0, HeightMeters: 3, ThicknessMeters: 0.2,
            IsExternal: true, Function: "exterior", TypeName: RevitName.Empty))!.Value;

        var openings = new RevitOpeningCreator(Log);
        openings.SetActiveDocument(document);
        // The lookup answers only wall-1, with the id just built; any other host name gets null.
        var result = openings.CreateOpening(
            new CreateOpeningCommand("door-1", IsWindow: false, OriginXMeters: 2, OriginYMeters: 0, OriginZMeters: 0,
                WidthMeters: 0.915, HeightMeters: 2.134, SillHeightMeters: 0, HostId: "wall-1"),
            name => name == "wall-1" ? wallId : null);
        // The wall id is listed both as created and in the second list alongside the door, so the
        // one Keep call covers both elements.
        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [wallId, result.ElementId], [wallId]));

        Assert.Equal(CreateStatus.Applied, result.Status);
        var door = Assert.IsType<FamilyInstance>(document.GetElement(new ElementId(result.ElementId)));
        Assert.Equal(wallId, door.Host.Id.Value);
        Assert.Equal((long)BuiltInCategory.OST_Doors, door.Category.Id.Value);
        var at = ((LocationPoint)door.Location).Point;
        Assert.Equal(Feet(2), at.X, Tolerance);
    }

    [Fact]
    public void A_stair_climbs_between_its_levels_and_a_railing_follows_its_path()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        // Level 2 at 3 m is committed before the operation opens, so it belongs to the document
        // the stair is built in and is not rolled back with the pass.
        using (var transaction = new Transaction(document, "FennoRa: levels"))
        {
            transaction.Start();
            Level.Create(document, Feet(3.0)).Name = "Level 2";
            transaction.Commit();
        }

        using var operation = new ForwardOperation(document);
        var stairs = new RevitStairCreator(Log);
        stairs.SetActiveDocument(document);
        // The stair spans 0 m to 3 m, the elevations asserted below; 17 risers over 3 m make each
        // riser about 0.176 m.
        long? stairId = stairs.CreateStair(new CreateStairCommand(
            "stair-1", 0, 3.0,
            [new StairFlightData(0, 0, 0, 1, 0, WidthMeters: 1.1, TreadDepthMeters: 0.28, RiserCount: 17, IsStraight: true)]));

        var railings = new RevitRailingCreator(Log);
        railings.SetActiveDocument(document);
        long? railingId = railings.CreateRailing(new CreateRailingCommand(
            "rail-1", [new PointXYZ(0, 2, 0), new PointXYZ(4, 2, 0)], baseElevationMeters: 0, heightMeters: 0.9));
        // The stair's runs are elements of their own, so their ids are gathered and kept together
        // with the stair and the railing.
        var stairParts = ((Stairs)document.GetElement(new ElementId(stairId!.Value))).GetStairsRuns().Select(run => run.Value);
        Assert.Equal(TransactionStatus.Committed,
            operation.Keep(document, [stairId!.Value, railingId!.Value, .. stairParts]));

        var stair = Assert.IsType<Stairs>(document.GetElement(new ElementId(stairId!.Value)));
        Assert.Equal(17, stair.ActualRisersNumber);
        Assert.Equal(0.0, stair.BaseElevation, Tolerance);
        Assert.Equal(Feet(3.0), stair.TopElevation, Tolerance);

        var railing = Assert.IsType<Railing>(document.GetElement(new ElementId(railingId!.Value)));
        var path = railing.GetPath();
        // The path from (0, 2) to (4, 2) is 4 m, about 13.1234 ft, summed over however many curves
        // the railing holds.
        Assert.Equal(Feet(4), path.Sum(curve => curve.Length), Tolerance);
    }
}
