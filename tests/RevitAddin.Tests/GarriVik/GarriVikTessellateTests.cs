using Autodesk.Revit.DB;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>
/// G2 tessellate: the mesh the tessellate command makes of the selected elements (before its WPF save dialog);
/// elements without geometry are reported.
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

    // TessellateSelection first drops point clouds and the add-in's own families, reading their names from Globals,
    // which also holds a WPF colour and so does not load here; the meshing of the remaining ids beneath it runs.
    private static TessellateResult TessellateElements(Tessellator tessellator, Document doc, ICollection<ElementId> ids) =>
        (TessellateResult)typeof(Tessellator).GetMethod("TessellateElements", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(tessellator, new object[] { doc, ids, new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine } })!;

    [Fact]
    public void A_box_and_a_level_give_the_boxs_closed_mesh_and_the_level_is_named_as_having_no_geometry()
    {
        var (_, doc) = GarriVikFixture.NewProject();
        var box = GarriVikFixture.InTransaction(doc, "model", () => UnitBox(doc));
        var level = doc.AllElements.OfType<Level>().First();

        var tessellator = new Tessellator();
        var result = TessellateElements(tessellator, doc, new List<ElementId> { box.Id, level.Id });

        Assert.False(result.Failed);
        Assert.Equal(new[] { box.Id }, result.SuccessfulElements);
        Assert.Equal(new[] { (level.Id, TessellateFailureReason.NoGeometry) }, result.FailedElements);
        // A closed box: 6 faces of 2 triangles over its 8 corners.
        Assert.Equal(12, result.Mesh.TriangleCount);
        Assert.Equal(8, result.Mesh.VertexCount);
        Assert.Equal(12, tessellator.TriangleCount);
    }

    [Fact]
    public void Nothing_left_to_mesh_fails_with_no_elements_and_a_level_alone_with_an_empty_mesh()
    {
        var (_, doc) = GarriVikFixture.NewProject();
        var level = doc.AllElements.OfType<Level>().First();

        var none = TessellateElements(new Tessellator(), doc, new List<ElementId>());
        var levelOnly = TessellateElements(new Tessellator(), doc, new List<ElementId> { level.Id });

        Assert.Equal(TessellateFailureReason.NoElements, none.Reason);
        Assert.True(levelOnly.Failed);
        Assert.Equal(TessellateFailureReason.EmptyMeshResult, levelOnly.Reason);
        Assert.Equal(new[] { (level.Id, TessellateFailureReason.NoGeometry) }, levelOnly.FailedElements);
        Assert.Null(levelOnly.Mesh);
    }
}
