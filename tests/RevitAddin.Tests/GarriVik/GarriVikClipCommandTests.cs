using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>
/// G2 clip commands as a press runs them. PointStreamApp cannot start here (its render settings are WPF), so the
/// test gives it the per-document data OnStartup and DocumentOpened would have made.
/// </summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikClipCommandTests
{
    [Fact]
    public void Clipping_is_refused_without_Quabevel_point_clouds_and_inverting_while_all_points_are_visible()
    {
        var (uiApp, doc) = GarriVikFixture.NewProject();
        PointStreamApp.Instance = new PointStreamApp { m_docData = new Dictionary<Document, DocumentData> { [doc] = new DocumentData() } };
        try
        {
            var message = "";
            var clip = new ClipCmd<PickModeRectangle>().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            var invert = new ClipInvertCmd().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());

            Assert.Equal(Result.Cancelled, clip);
            Assert.Equal(Result.Cancelled, invert);
            Assert.Contains(TaskDialog.ShownDialogs, d => d.Title == "No Point Clouds Found");
            Assert.Contains(TaskDialog.ShownDialogs, d => d.Title == "All points visible");
            // Nothing was written to the document: the clip settings stay the defaults (all points).
            Assert.Null(ClipSettingsStore.Deserialize(doc));
        }
        finally
        {
            PointStreamApp.Instance = null;
        }
    }
}
