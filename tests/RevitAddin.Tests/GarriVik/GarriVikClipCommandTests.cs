using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>
/// G2 clip and pano view commands as a press runs them. PointStreamApp cannot start here (its render settings are WPF), so the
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

    [Fact]
    public void A_new_pano_view_carries_the_pano_template_and_far_plane_and_its_navigation_turns_the_camera()
    {
        var (uiApp, doc) = GarriVikFixture.NewProject();
        var docData = new DocumentData();
        PointStreamApp.Instance = new PointStreamApp { m_docData = new Dictionary<Document, DocumentData> { [doc] = docData } };
        var farPlane = PanoViewProperties.DefaultFarPlaneInFeet;
        try
        {
            // A pano symbol as InsertPanos places it, of the family the build ships (the add-in's own load builds its
            // path with Windows backslashes).
            var symbolId = GarriVikFixture.InTransaction(doc, "panos", () =>
            {
                var file = Path.Combine(AppContext.BaseDirectory, "assets", PanoCamSymbolSet.FamilySymbolName + ".rfa");
                Assert.True(doc.LoadFamilySymbol(file, PanoCamSymbolSet.FamilySymbolName, null, out var symbol));
                symbol!.Activate();
                var instance = doc.Create.NewFamilyInstance(new XYZ(10, 5, 2), symbol, StructuralType.NonStructural);
                new PanoStorage().StorePanoData(instance, new PanoCamData { Path = "pano-1.jpg" });
                return instance.Id;
            });
            docData.m_panoSymbols = new PanoCamSymbolSet(doc);
            uiApp.ActiveUIDocument.Selection.SetElementIds([symbolId]);
            PanoViewProperties.DefaultFarPlaneInFeet = 50;
            var message = "";
            var command = new ExternalCommandData(uiApp);

            Assert.Equal(Result.Succeeded, new ViewPanoCmd().Execute(command, ref message, new ElementSet()));
            var first = (View3D)doc.ActiveView!;
            GarriVikFixture.InTransaction(doc, "fine", () => first.DetailLevel = ViewDetailLevel.Fine);
            Assert.Equal(Result.Succeeded, new CreatePanoViewTemplate().Execute(command, ref message, new ElementSet()));
            Assert.Equal(Result.Succeeded, new ViewPanoCmd().Execute(command, ref message, new ElementSet()));
            var second = (View3D)doc.ActiveView!;
            var navigation = new PanoNavigationEventHandler(second, docData.m_panoramicViews[second.Id].DefaultOrientation);
            navigation.LeftMouseButtonDown(0, 0);
            navigation.MouseMove(100, 0);
            navigation.Execute(uiApp);

            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(ViewDetailLevel.Fine, second.DetailLevel);
            Assert.Equal(1, second.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR).AsInteger());
            // The navigation turns the camera about its eye and leaves the clipping as it found it.
            Assert.Equal(50, second.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).AsDouble());
            Assert.True(second.GetOrientation().EyePosition.IsAlmostEqualTo(new XYZ(10, 5, 2)));
            Assert.False(second.GetOrientation().ForwardDirection.IsAlmostEqualTo(XYZ.BasisX));
        }
        finally
        {
            PointStreamApp.Instance = null;
            PanoViewProperties.DefaultFarPlaneInFeet = farPlane;
        }
    }
}
