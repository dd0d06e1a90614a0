using Autodesk.Revit.DB;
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
        var glazed = (ElementType)SystemsDocument.Only<WallType>(document, "Generic - 200mm").Duplicate("Glazed 1");
        RevitCurtainPanelAlias.StampNewType(glazed, "Glazed: clear");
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
        Wall wall = Wall.Create(document, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), SystemsDocument.Only<Level>(document).Id, false);
        wall.DeclareParameter(FireRatingCarrier.Parameter, StorageType.String);
        wall.DeclareParameter("FennoRa_WallFireRating", StorageType.String, "90 minutes");

        FireRatingReading legacy = FireRatingParameter.Read(wall);
        bool stamped = FireRatingParameter.Stamp(wall, 2);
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

        Assert.Equal(Path.Combine(hint, "Metric Profile-Mullion.rft"), MullionProfileTemplate.Choose(candidates, hint));
        Assert.Equal(Path.Combine(installed, "Metric Profile-Mullion.rft"), MullionProfileTemplate.Choose(candidates[..3], hint));
        Assert.Null(MullionProfileTemplate.Choose(candidates[1..2], hint));
    }
}
