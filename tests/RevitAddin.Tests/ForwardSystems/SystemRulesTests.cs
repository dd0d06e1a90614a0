/*
 * Runs four rules the system creators depend on. A curtain panel type name is stamped on a type
 * and read back. A fire rating is read from a retired parameter until the current one is stamped.
 * A metric mullion profile template is chosen from a candidate list. A framing member keeps its
 * level and line when asked for another level, and the refusal is reported.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Serilog;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>The rules the system creators carry, each through the project's own code on the stand-in.</summary>
public sealed class SystemRulesTests
{
    [Fact]
    public void A_curtain_panel_type_reads_its_authored_name_but_a_copy_of_it_reads_its_own()
    {
        Document document = SystemsDocument.NewProject();
        using var transaction = new Transaction(document, "FennoRa: panel types");
        transaction.Start();
        // A duplicate of the generic wall type stands in as the panel type that gets the stamp.
        var glazed = (ElementType)SystemsDocument.Only<WallType>(document, "Generic - 200mm").Duplicate("Glazed 1");
        // The stamp records an authored name, and `ReadName` returns it for this type only.
        RevitCurtainPanelAlias.StampNewType(glazed, "Glazed: clear");
        // Duplicated after stamping, so the copy inherits the stamp.
        var copy = glazed.Duplicate("Glazed 2");
        transaction.Commit();

        Assert.Equal("Glazed: clear", RevitCurtainPanelAlias.ReadName(glazed));
        // The copy carries the stamp, but not the unique id it records.
        Assert.Equal("Glazed 2", RevitCurtainPanelAlias.ReadName(copy));
    }

    [Fact]
    public void A_fire_rating_left_on_a_retired_carrier_is_read_until_the_carrier_is_stamped()
    {
        Document document = SystemsDocument.NewProject();
        using var transaction = new Transaction(document, "FennoRa: fire rating");
        transaction.Start();
        // A 10 ft wall on the project's only level.
        Wall wall = Wall.Create(document, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), SystemsDocument.Only<Level>(document).Id, false);
        // The current carrier is declared with no value, so the reading below has to come from the
        // retired parameter.
        wall.DeclareParameter(FireRatingCarrier.Parameter, StorageType.String);
        wall.DeclareParameter("FennoRa_WallFireRating", StorageType.String, "90 minutes");

        // "90 minutes" on the retired parameter reads as 90 / 60 = 1.5 hours and is flagged as
        // coming from the retired parameter.
        FireRatingReading legacy = FireRatingParameter.Read(wall);
        // Stamping writes 2 hours to the current carrier and returns true.
        bool stamped = FireRatingParameter.Stamp(wall, 2);
        // After stamping, the current carrier wins: 2 hours, written as 2 × 60 = "120 minutes".
        FireRatingReading current = FireRatingParameter.Read(wall);
        transaction.Commit();

        Assert.Equal(FireRatingState.Hours, legacy.State);
        Assert.Equal(1.5, legacy.Hours);
        Assert.True(legacy.FromRetiredParameter);
        Assert.True(stamped);
        Assert.Equal(2, current.Hours);
        Assert.Equal("120 minutes", current.Text);
        Assert.False(current.FromRetiredParameter);
    }

    [Fact]
    public void The_metric_mullion_profile_template_is_chosen_from_the_configured_folder_first()
    {
        string hint = Path.Combine(Path.GetTempPath(), "templates-hint");
        string installed = Path.Combine(Path.GetTempPath(), "templates-installed");
        string[] candidates =
        [
            Path.Combine(hint, "Profile-Mullion.rft"),
            Path.Combine(hint, "Generic Model.rft"),
            Path.Combine(installed, "Metric Profile-Mullion.rft"),
            Path.Combine(hint, "Metric Profile-Mullion.rft"),
        ];

        // The full list holds a metric template in both folders. The one in the hint folder wins,
        // even though the installed one comes earlier, and the hint's non-metric
        // "Profile-Mullion.rft" is passed over.
        Assert.Equal(Path.Combine(hint, "Metric Profile-Mullion.rft"), MullionProfileTemplate.Choose(candidates, hint));
        // Without the hint's metric file (first three entries), the installed metric file is
        // chosen.
        Assert.Equal(Path.Combine(installed, "Metric Profile-Mullion.rft"), MullionProfileTemplate.Choose(candidates[..3], hint));
        // Only "Generic Model.rft" remains, so no template is chosen.
        Assert.Null(MullionProfileTemplate.Choose(candidates[1..2], hint));
    }

    [Fact]
    public void A_framing_level_revit_keeps_is_reported_low_and_the_member_stays_on_its_line()
    {
        Document document = SystemsDocument.NewProject();
        var findings = new ListInapplicableIntentSink();
        using var transaction = new Transaction(document, "FennoRa: framing");
        transaction.Start();
        Level lower = SystemsDocument.Only<Level>(document);
        // Level 2 at 12 ft, above the beam's axis at 10 ft.
        Level upper = Level.Create(document, 12);
        upper.Name = "Level 2";
        Family family = Family.Make(document, "M_Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural);
        FamilySymbol symbol = FamilySymbol.Make(document, family, "300 x 600mm", 1, 2, 2);
        // The symbol is activated before it is used to place an instance.
        symbol.Activate();
        Line axis = Line.CreateBound(new XYZ(0, 0, 10), new XYZ(20, 0, 10));
        // The beam is placed on Level 1.
        FamilyInstance beam = document.Create.NewFamilyInstance(axis, symbol, lower, StructuralType.Beam);

        // Level 2 is requested after the beam already exists on Level 1.
        RevitFramingReferenceLevel.HoldOnCreate(beam, upper, "beam-1", findings, Log.Logger);
        transaction.Commit();

        InapplicableIntent finding = Assert.Single(findings.Drain().InapplicableIntents);
        // The refusal is recorded as a low-severity finding: Level 2 requested, Level 1 actual.
        Assert.Equal(("beam-1", "level", "Level 2", "Level 1", "low"),
            (finding.Element, finding.Field, finding.Requested, finding.Actual, finding.Severity));
        Assert.Equal(lower.Id, beam.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)!.AsElementId());
        // The axis is unchanged: the end stays at X = 20 ft.
        Assert.Equal(20, ((LocationCurve)beam.Location).Curve.GetEndPoint(1).X, 9);
    }
}
