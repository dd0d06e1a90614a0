/*
 * Places an imported mesh as a DirectShape with the imported-mesh creator inside a
 * ForwardOperation and reads it back through the mesh reader: its source name, IFC class and
 * bounding box. The second test checks that an empty IFC class throws before any element is added.
 * The third checks that a design update moves the same shape rather than making a new one.
 */
using System.Collections.Immutable;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>Imported meshes applied to a document as DirectShapes and read back.</summary>
public sealed class MeshTests
{
    /// <summary>
    /// A unit tetrahedron: one corner at the origin and three 1 m along each axis, joined by four
    /// triangles given as corner indices, so it spans exactly 1 m on each axis.
    /// </summary>
    private static readonly ImportPlaceholderMesh Tetrahedron = new(
        [new PointXYZ(0, 0, 0), new PointXYZ(1, 0, 0), new PointXYZ(0, 1, 0), new PointXYZ(0, 0, 1)],
        [new RasterMeshTriangle(0, 2, 1), new RasterMeshTriangle(0, 1, 3), new RasterMeshTriangle(0, 3, 2), new RasterMeshTriangle(1, 2, 3)],
        ImmutableArray<PointXYZ>.Empty,
        ImmutableArray<int>.Empty);

    /// <summary>
    /// Only x and the IFC class vary; y is 2 m and the other placement values are zero, so the
    /// shape's box runs from x to x + 1 in X.
    /// </summary>
    private static CreateImportedMeshCommand Mesh(double x, string ifcType = "IfcFurnishingElement") =>
        new("mesh-1", ifcType, Tetrahedron, x, 2, 0, 0, 0, 0, 0, "{}");

    [Fact]
    public void An_imported_mesh_is_a_direct_shape_holding_its_triangles_where_the_design_puts_it()
    {
        Document document = SystemsDocument.NewProject();
        var meshes = new RevitImportedMeshCreator(Log.Logger);
        meshes.SetActiveDocument(document);
        using var operation = new ForwardOperation(document);

        CreateResult result = meshes.Create(Mesh(3));
        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [result.ElementId]));

        var shape = (DirectShape)document.GetElement(new ElementId(result.ElementId));
        // The reader must recognise the shape as imported and give back the source name and IFC
        // class the command carried.
        Assert.True(RevitImportedMeshReader.IsImported(shape));
        ImportedMeshState state = RevitImportedMeshReader.State(shape);
        Assert.Equal("mesh-1", state.SourceName);
        Assert.Equal("IfcFurnishingElement", RevitImportedMeshReader.Live(shape).IfcType);
        BoundingBoxXYZ box = shape.get_BoundingBox(null)!;
        // Placed at x = 3 m, the unit tetrahedron spans 3 to 4 m in X and starts at 2 m in Y.
        Assert.Equal(3 * SystemsDocument.FeetPerMeter, box.Min.X, 6);
        Assert.Equal(4 * SystemsDocument.FeetPerMeter, box.Max.X, 6);
        Assert.Equal(2 * SystemsDocument.FeetPerMeter, box.Min.Y, 6);
    }

    [Fact]
    public void A_mesh_without_an_ifc_class_is_refused_before_anything_is_built()
    {
        Document document = SystemsDocument.NewProject();
        // Counting every element before the call lets the test show that the refusal added nothing
        // at all, not just no DirectShape.
        int before = SystemsDocument.All<Element>(document).Count;
        var meshes = new RevitImportedMeshCreator(Log.Logger);
        meshes.SetActiveDocument(document);
        using var operation = new ForwardOperation(document);

        Assert.Throws<InvalidOperationException>(() => meshes.Create(Mesh(3, ifcType: "")));

        Assert.Equal(before, SystemsDocument.All<Element>(document).Count);
        Assert.Empty(SystemsDocument.All<DirectShape>(document));
    }

    [Fact]
    public void A_design_move_of_an_imported_mesh_moves_the_same_shape()
    {
        Document document = SystemsDocument.NewProject();
        var meshes = new RevitImportedMeshCreator(Log.Logger);
        meshes.SetActiveDocument(document);
        CreateImportedMeshCommand first = Mesh(3);
        long id;
        using (var operation = new ForwardOperation(document))
        {
            id = meshes.Create(first).ElementId;
            operation.Keep(document, [id]);
        }

        UpdateOutcome outcome;
        using (var operation = new ForwardOperation(document))
        {
            // The new design places the mesh at x = 5 m, and the design it was built from goes in
            // as the update context.
            outcome = meshes.Update(id, Mesh(5), UpdateContext.FromDesign(first));
            Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [], [id]));
        }

        Assert.Equal(UpdateOutcome.Applied, outcome);
        // One DirectShape with the original id and a min X of 5 m shows the shape moved in place.
        var shape = Assert.Single(SystemsDocument.All<DirectShape>(document));
        Assert.Equal(id, shape.Id.Value);
        Assert.Equal(5 * SystemsDocument.FeetPerMeter, shape.get_BoundingBox(null)!.Min.X, 6);
    }
}
