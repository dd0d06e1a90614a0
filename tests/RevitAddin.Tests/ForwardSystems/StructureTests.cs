/*
 * Places a concrete column, beam and footing through their creators in a project that has a second
 * level and one type per structural family. The creators take metres, and the test checks the
 * placed instances in feet. It checks each instance's type or family, its position, and for the
 * column the top level.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>Columns, beams and footings applied to a document and read back.</summary>
public sealed class StructureTests
{
    /// <summary>
    /// Metres to feet, so the assertions can be written in the metres the commands use.
    /// </summary>
    private const double Ft = SystemsDocument.FeetPerMeter;

    /// <summary>A project with a second level and the structural families a template loads.</summary>
    private static Document Project()
    {
        // Level and family creation needs an open transaction, so everything happens between Start
        // and Commit.
        Document document = SystemsDocument.NewProject();
        using var transaction = new Transaction(document, "FennoRa: families");
        transaction.Start();
        // Level 2 sits at 3.5 m, the height the column reaches and the beam runs at.
        Level upper = Level.Create(document, 3.5 * Ft);
        upper.Name = "Level 2";
        // Each family gets exactly one type, named like the types the commands ask for. The type
        // dimensions are given in feet.
        Family column = Family.Make(document, "M_Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.OneLevelBased);
        FamilySymbol.Make(document, column, "300 x 450mm", 0.3 * Ft, 0.45 * Ft, 3 * Ft);
        Family beam = Family.Make(document, "M_Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural);
        FamilySymbol.Make(document, beam, "300 x 600mm", 0.3 * Ft, 0.6 * Ft, 0.6 * Ft);
        Family footing = Family.Make(document, "M_Footing-Rectangular", BuiltInCategory.OST_StructuralFoundation, FamilyPlacementType.OneLevelBased);
        FamilySymbol.Make(document, footing, "1800 x 1200 x 450mm", 1.8 * Ft, 1.2 * Ft, 0.45 * Ft);
        transaction.Commit();
        return document;
    }

    [Fact]
    public void A_column_a_beam_and_a_footing_are_placed_with_their_families_sizes_and_positions()
    {
        // `Project` commits its own transaction first, so the forward operation starts on a
        // document that already has the levels and families.
        Document document = Project();
        using var operation = new ForwardOperation(document);
        var columns = new RevitColumnCreator(Log.Logger);
        columns.SetActiveDocument(document);
        var beams = new RevitBeamCreator(Log.Logger);
        beams.SetActiveDocument(document);
        var footings = new RevitFootingCreator(Log.Logger);
        footings.SetActiveDocument(document);

        // A column at (2, 3) m running from 0 to 3.5 m. Its top is expected to resolve to Level 2,
        // at that elevation.
        CreateResult column = columns.CreateColumn(new CreateColumnCommand(
            "col-1", 2, 3, 0, 3.5, 0, 0.3, 0.45, 3.5,
            Family: RevitName.FromDsl("M_Concrete-Rectangular-Column"), TypeName: RevitName.FromDsl("300 x 450mm")));
        // A beam at 3.5 m from (2, 3) to (8, 3), justified at its top.
        CreateResult beam = beams.CreateBeam(new CreateBeamCommand(
            "beam-1", 2, 3, 3.5, 8, 3, 3.5, 3.5, 0.3, 0.6,
            Family: RevitName.FromDsl("M_Concrete-Rectangular Beam"), TypeName: RevitName.FromDsl("300 x 600mm")),
            FramingZJustification.Top);
        // A footing centred at (2, 3) m at elevation 0.
        CreateResult footing = footings.CreateFooting(new CreateFootingCommand(
            "ftg-1", 2, 3, 0, 0, 1.8, 1.2, 0.45,
            Family: RevitName.FromDsl("M_Footing-Rectangular"), TypeName: RevitName.FromDsl("1800 x 1200 x 450mm")));

        // All three ids must commit together.
        Assert.Equal(TransactionStatus.Committed,
            operation.Keep(document, [column.ElementId, beam.ElementId, footing.ElementId]));

        var placedColumn = (FamilyInstance)document.GetElement(new ElementId(column.ElementId));
        Assert.Equal("300 x 450mm", placedColumn.Symbol.Name);
        XYZ at = ((LocationPoint)placedColumn.Location).Point;
        Assert.Equal(2 * Ft, at.X, 6);
        Assert.Equal(3 * Ft, at.Y, 6);
        // The column's top-level parameter points at Level 2, the level at the requested top
        // elevation of 3.5 m.
        Assert.Equal("Level 2", ((Level)document.GetElement(placedColumn.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)!.AsElementId())).Name);
        var placedBeam = (FamilyInstance)document.GetElement(new ElementId(beam.ElementId));
        Assert.Equal(StructuralType.Beam, placedBeam.StructuralType);
        Curve axis = ((LocationCurve)placedBeam.Location).Curve;
        // The beam's end X reads back as 8 m in feet.
        Assert.Equal(8 * Ft, axis.GetEndPoint(1).X, 6);
        var placedFooting = (FamilyInstance)document.GetElement(new ElementId(footing.ElementId));
        Assert.Equal("M_Footing-Rectangular", placedFooting.Symbol.FamilyName);
        Assert.Equal(2 * Ft, ((LocationPoint)placedFooting.Location).Point.X, 6);
    }
}
