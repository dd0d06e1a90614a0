using Autodesk.Revit.DB;
using GarriVik;
using UIComponents;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>G2 colour: the analysis colour maps follow the document's units and are drawn in feet.</summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikColourTests
{
    [Fact]
    public void The_default_colour_maps_follow_the_document_units_and_convert_to_feet_for_drawing()
    {
        var (_, imperialDoc) = GarriVikFixture.NewProject(UnitSystem.Imperial);
        Assert.Equal(ColorMapUnits.Inches, AnalysisCmdHelpers.GetUnitSystem(imperialDoc));

        var metric = ToggleAnalysisCmd.CreateDefaultColorMaps(ColorMapUnits.Millimeters);
        var imperial = ToggleAnalysisCmd.CreateDefaultColorMaps(ColorMapUnits.Inches);

        Assert.Equal("Flatness Check (0-150 mm)", metric[0].Name);
        Assert.All(metric, m => Assert.True(m.Units.IsMetric()));
        Assert.Equal(ColorMapUnits.Inches, imperial[0].Units);

        var tolerance = metric.Single(m => m.Name == "Tolerance Check (-150-150 mm)").ConvertUnits(ColorMapUnits.Revit);
        Assert.Equal(ColorMapUnits.Revit, tolerance.Units);
        Assert.Equal(0.150 / 0.3048, tolerance.MaxValue, 9);
        Assert.Equal(-0.050 / 0.3048, tolerance.PassMinValue, 9);
    }
}
