/*
 * Checks the analysis colour maps. An imperial document reports inches. The default maps are built
 * for a given unit, and converting one to Revit's internal unit scales its thresholds into feet.
 * The maps are saved into the document and read back by a fresh per-document data object, while a
 * document with nothing saved leaves the in-memory maps untouched.
 */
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
        // An imperial project reports inches as its colour map unit.
        Assert.Equal(ColorMapUnits.Inches, AnalysisCmdHelpers.GetUnitSystem(imperialDoc));

        var metric = ToggleAnalysisCmd.CreateDefaultColorMaps(ColorMapUnits.Millimeters);
        var imperial = ToggleAnalysisCmd.CreateDefaultColorMaps(ColorMapUnits.Inches);

        Assert.Equal("Flatness Check (0-150 mm)", metric[0].Name);
        Assert.All(metric, m => Assert.True(m.Units.IsMetric()));
        Assert.Equal(ColorMapUnits.Inches, imperial[0].Units);

        // The ±150 mm tolerance map converted to Revit's feet.
        var tolerance = metric.Single(m => m.Name == "Tolerance Check (-150-150 mm)").ConvertUnits(ColorMapUnits.Revit);
        Assert.Equal(ColorMapUnits.Revit, tolerance.Units);
        // 150 mm is 0.150 m, and 0.150 / 0.3048 ≈ 0.4921 ft.
        Assert.Equal(0.150 / 0.3048, tolerance.MaxValue, 9);
        // The pass band's lower bound of −50 mm becomes −0.050 / 0.3048 ≈ −0.1640 ft.
        Assert.Equal(-0.050 / 0.3048, tolerance.PassMinValue, 9);
    }

    [Fact]
    public void The_projects_colour_maps_are_kept_in_the_document_and_a_document_without_them_keeps_the_maps_in_memory()
    {
        var (_, doc) = GarriVikFixture.NewProject();
        var inMemory = new DocumentData();
        inMemory.ProjectDataStore.ColorMaps = ToggleAnalysisCmd.CreateDefaultColorMaps(ColorMapUnits.Millimeters);

        // Nothing stored yet: reading the document leaves the maps in memory as they are.
        inMemory.Deserialize(doc);
        // All 6 default maps survive reading a document that has none stored.
        Assert.Equal(6, inMemory.ProjectDataStore.ColorMaps.Count);

        // Saving writes to the document, so it runs in a transaction. The lambda returns 0 only
        // because InTransaction needs a result.
        GarriVikFixture.InTransaction(doc, "Saving", () => { inMemory.Serialize(doc); return 0; });
        var reopened = new DocumentData();
        reopened.Deserialize(doc);

        // The reread data builds its own store rather than sharing the one it was saved from.
        Assert.NotSame(inMemory.ProjectDataStore, reopened.ProjectDataStore);
        Assert.Equal(inMemory.ProjectDataStore.ColorMaps.Select(m => m.Name), reopened.ProjectDataStore.ColorMaps.Select(m => m.Name));
        var tolerance = reopened.ProjectDataStore.ColorMaps.Single(m => m.Name == "Tolerance Check (-150-150 mm)");
        // The thresholds come back in millimetres, unconverted: −150, −50, −20, 20, 50 and 150.
        Assert.Equal((-150, -50, -20, 20, 50, 150), (tolerance.MinValue, tolerance.PassMinValue, tolerance.WarnMinValue, tolerance.WarnMaxValue, tolerance.PassMaxValue, tolerance.MaxValue));
        Assert.Equal(CLI.ColorMap.intensity, tolerance.ColorMap);
        Assert.Equal(ColorMapUnits.Millimeters, tolerance.Units);
    }
}
