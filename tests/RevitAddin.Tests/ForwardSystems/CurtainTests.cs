/*
 * Builds one curtain wall from a 6 m line and a 3 m height inside a ForwardOperation, then reads
 * back its wall kind, line end, user height and vertical grid lines.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>Curtain walls applied to a document and read back with their grids.</summary>
public sealed class CurtainTests
{
    private const double Ft = SystemsDocument.FeetPerMeter;

    [Fact]
    public void A_curtain_wall_is_built_on_its_line_with_the_grid_the_design_states()
    {
        Document document = SystemsDocument.NewProject();
        using var operation = new ForwardOperation(document);
        // Ids are taken before the build so that Except later hands Keep every element new since
        // then, not only the returned wall id.
        var before = SystemsDocument.Ids(document);
        var curtains = new RevitCurtainWallCreator(Log.Logger);
        curtains.SetActiveDocument(document);

        long? id = curtains.CreateCurtainWall(new CreateCurtainWallCommand(
            "cw-1", 0, 0, 6, 0, 0, 3, 0, RevitName.FromDsl("Curtain Wall"),
            "fixed_distance", 1.5, "beginning", "fixed_distance", 1.5, "beginning", 0.05, 0.15));

        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, SystemsDocument.Ids(document).Except(before)));

        var wall = (Wall)document.GetElement(new ElementId(id!.Value));
        Assert.Equal(WallKind.Curtain, wall.WallType.Kind);
        var line = (Line)((LocationCurve)wall.Location).Curve;
        Assert.Equal(6 * Ft, line.GetEndPoint(1).X, 6);
        // The height is read from the user height parameter in feet, so 3 m compares as about
        // 9.8425 ft to six places.
        Assert.Equal(3 * Ft, wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)!.AsDouble(), 6);
        CurtainGrid grid = wall.CurtainGrid!;
        // Six metres at 1.5 m from the start: interior lines at 1.5, 3 and 4.5 m.
        Assert.Equal(3, grid.GetVGridLineIds().Count);
    }
}
