using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>
/// G2 tessellate: the selection the tessellate command meshes (its save dialog is WPF; the mesh is made beneath it).
/// Point clouds are left out of the mesh, elements without geometry are reported.
/// </summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikTessellateTests
{
    private static DirectShape UnitBox(Document doc)
    {
        var corners = new[] { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(1, 1, 0), new XYZ(0, 1, 0) };
        var loop = CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList());
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, 1);
        var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        shape.SetShape(new List<GeometryObject> { solid });
        return shape;
    }

    [Fact]
    public void A_selection_of_a_box_a_level_and_a_point_cloud_gives_the_boxs_closed_mesh_and_names_the_rest()
    {
        var engine = new PointStreamEngine();
        PointCloudEngineRegistry.RegisterPointCloudEngine(PointStreamEngine.EngineIdentifier, engine, false);
        try
        {
            var (uiApp, doc) = GarriVikFixture.NewProject();
            var (box, cloud) = GarriVikFixture.InTransaction(doc, "model", () =>
            {
                var type = PointCloudType.Create(doc, PointStreamEngine.EngineIdentifier, "Scan T");
                return (UnitBox(doc), PointCloudInstance.Create(doc, type.Id, Transform.Identity));
            });
            var level = doc.AllElements.OfType<Level>().First();
            var selection = uiApp.ActiveUIDocument!.Selection;
            selection.SetElementIds(new List<ElementId> { box.Id, level.Id, cloud.Id });

            var tessellator = new Tessellator();
            var result = tessellator.TessellateSelection(doc, selection);

            Assert.False(result.Failed);
            Assert.Equal(new[] { box.Id }, result.SuccessfulElements);
            Assert.Equal(new[] { cloud.Id }, result.IgnoredElements);
            Assert.Equal(new[] { (level.Id, TessellateFailureReason.NoGeometry) }, result.FailedElements);
            // A closed box: 6 faces of 2 triangles over its 8 corners.
            Assert.Equal(12, result.Mesh.TriangleCount);
            Assert.Equal(8, result.Mesh.VertexCount);
            Assert.Equal(12, tessellator.TriangleCount);

            // Only the point cloud selected: nothing is left to mesh.
            selection.SetElementIds(new List<ElementId> { cloud.Id });
            var onlyCloud = tessellator.TessellateSelection(doc, selection);
            Assert.True(onlyCloud.Failed);
            Assert.Equal(TessellateFailureReason.NoElements, onlyCloud.Reason);
            Assert.Null(onlyCloud.Mesh);
        }
        finally
        {
            PointCloudEngineRegistry.UnregisterPointCloudEngine(PointStreamEngine.EngineIdentifier);
        }
    }
}
