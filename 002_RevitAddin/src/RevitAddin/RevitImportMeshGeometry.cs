/*
 * Converts an imported mesh held in meters into native Revit tessellated geometry. Build groups
 * the triangles by color slot and passes each group to BuildColorGroup, which fills one
 * TessellatedShapeBuilder face set and appends its output and warnings to two lists shared across
 * all groups. Slot 0 takes the caller's body material, or none; every other slot gets a material
 * resolved from the mesh palette. The warnings are returned as one space-joined string, or become
 * the exception message when no group yields geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using static RevitAddin.Core.RevitLengthUnits;

namespace RevitAddin;

/// <summary>Builds native Revit geometry for an imported mesh: meters to Revit
/// feet and palette slots to materials, one connected face set per color.</summary>
internal static class RevitImportMeshGeometry
{
    internal static (IList<GeometryObject> Geometry, string Warning) Build(
        Document document,
        ImportPlaceholderMesh mesh,
        ElementId? bodyMaterial = null)
    {
        var geometry = new List<GeometryObject>();
        var issues = new List<string>();
        if (!mesh.RejectedFaces.IsEmpty)
        {
            // Faces already rejected upstream are not rebuilt, only reported by count.
            issues.Add($"{mesh.RejectedFaces.Length} degenerate source triangles omitted (area at most 1e-12 m²).");
        }
        // Each distinct ColorIndex gets its own builder and face set, so triangles with slots {0,
        // 0, 2} produce two groups.
        foreach (var group in mesh.Triangles.GroupBy(face => face.ColorIndex))
        {
            BuildColorGroup(document, mesh, group, bodyMaterial ?? ElementId.InvalidElementId,
                geometry, issues);
        }
        // Reached when every group was empty or fully rejected by Revit; the collected warnings
        // explain why.
        if (geometry.Count == 0)
        {
            throw new InvalidOperationException("Raster mesh produced no native geometry. " +
                string.Join(" ", issues));
        }
        return (geometry, string.Join(" ", issues));
    }

    private static void BuildColorGroup(
        Document document,
        ImportPlaceholderMesh mesh,
        IGrouping<int, RasterMeshTriangle> group,
        ElementId bodyMaterial,
        List<GeometryObject> geometry,
        List<string> issues)
    {
        using var builder = new TessellatedShapeBuilder();
        // Both target and fallback are Mesh, so the result is Mesh objects rather than solids,
        // which is the shape the reader in RevitImportedMeshReader requires.
        builder.Target = TessellatedShapeBuilderTarget.Mesh;
        builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
        // Slot 0 uses the body material, or InvalidElementId when the caller gave none, which
        // leaves the faces without a material.
        var material = group.Key == 0
            ? bodyMaterial
            : ColorMaterial(document, mesh, group.Key);
        // The face set is opened as non-solid, so open or non-manifold triangle sets are still
        // accepted.
        builder.OpenConnectedFaceSet(false);
        var accepted = 0;
        var rejected = 0;
        foreach (var face in group)
        {
            // Faces with too few distinct vertices are skipped and counted;
            // the rest of the face set is kept.
            using var tessellatedFace = new TessellatedFace(
                [Vertex(mesh, face.A), Vertex(mesh, face.B), Vertex(mesh, face.C)],
                material);
            if (!builder.DoesFaceHaveEnoughLoopsAndVertices(tessellatedFace))
            {
                rejected++;
                continue;
            }
            builder.AddFace(tessellatedFace);
            accepted++;
        }
        if (rejected > 0)
        {
            issues.Add($"Revit rejected {rejected} triangles with insufficient distinct vertices.");
        }
        // An empty face set is cancelled instead of closed, and this group adds nothing to the
        // geometry.
        if (accepted == 0)
        {
            builder.CancelConnectedFaceSet();
            return;
        }
        builder.CloseConnectedFaceSet();
        builder.Build();
        using var result = builder.GetBuildResult();
        // Only valid issues from each built face set are kept as warnings, with the count Revit
        // reports for each.
        for (var faceSet = 0; faceSet < result.GetNumberOfFaceSets(); faceSet++)
        {
            foreach (var issue in result.GetIssuesForFaceSet(faceSet))
            {
                if (issue.IsValidIssue())
                {
                    issues.Add($"Revit tessellation: {issue.GetIssueDescription()} ({issue.NumberEncountered}).");
                }
            }
        }
        // Output from every group lands in the same list, in group order.
        geometry.AddRange(result.GetGeometricalObjects());
    }

    private static XYZ Vertex(ImportPlaceholderMesh mesh, int index)
    {
        // Vertex positions are stored in meters; ToFeet converts each axis to Revit internal feet.
        var point = mesh.Vertices[index];
        return new XYZ(ToFeet(point.X), ToFeet(point.Y), ToFeet(point.Z));
    }

    private static ElementId ColorMaterial(Document document, ImportPlaceholderMesh mesh, int index)
    {
        // Palette slots are 1-based, so slot 1 reads Colors[0]. Components in 0 to 1 scale to
        // bytes: 0.5 becomes Math.Round(127.5) = 128.
        var point = mesh.Colors[index - 1];
        var color = new MaterialColor((byte)Math.Round(point.X * 255),
            (byte)Math.Round(point.Y * 255), (byte)Math.Round(point.Z * 255));
        // Every color uses the same material name and differs only in appearance; finding or
        // creating the material is left to the resolver.
        return RevitMaterialResolver.ResolveOrCreate(document, "FennoRa raster ink",
            new MaterialAppearance(color, null));
    }
}
