/*
 * Reads an imported-mesh DirectShape back into source terms and reports its fields as changes.
 * State decodes the JSON record stored on the shape and checks that it belongs to this instance.
 * Live rebuilds the frame, the vertices in meters, the triangles and a color palette from the
 * shape's single geometry instance. Read combines the two: it corrects the level elevation for
 * level moves, then appends location, rotation and IFC type, plus the mesh when the body or frame
 * requires it. SourceMeshInNativeFrame lets an unchanged body be reported as the last submitted
 * source mesh rather than the round-tripped native one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using static RevitAddin.Core.RevitLengthUnits;

namespace RevitAddin;

/// <summary>Live imported mesh geometry read back as the inverse of
/// <see cref="RevitImportMeshGeometry.Build"/>: Revit feet to meters and
/// materials to palette slots.</summary>
internal sealed record ImportedMeshLive(
    ImportPlaceholderFrame Frame,
    ImportPlaceholderMesh Mesh,
    string IfcType)
{
    /// <summary>
    /// Computed once when the record is constructed, from the Mesh it was given.
    /// </summary>
    internal string BodyFingerprint { get; } = ImportedMeshContract.Fingerprint(Mesh);
}

internal static class RevitImportedMeshReader
{
    /// <summary>
    /// The ApplicationId marker alone decides whether a shape is treated as an imported mesh.
    /// </summary>
    internal static bool IsImported(DirectShape shape) =>
        shape.ApplicationId == "FennoRa_ImportedMesh";

    internal static ImportedMeshState State(DirectShape shape)
    {
        if (!IsImported(shape))
        {
            throw new InvalidOperationException("The shape is not an imported mesh.");
        }
        // ApplicationDataId holds the JSON state; a JSON null deserializes to null and is rejected
        // here.
        var state = JsonSerializer.Deserialize<ImportedMeshState>(shape.ApplicationDataId)
            ?? throw new InvalidOperationException("Imported mesh source state is missing.");
        // A copied element keeps the stored record but gets a new UniqueId, so the mismatch marks
        // a copy that must not claim the source. Only version 1 is accepted.
        if (state.Version != 1 || state.InstanceUniqueId != shape.UniqueId)
        {
            throw new InvalidOperationException(
                "Imported mesh state belongs to another instance; copied geometry remains unowned.");
        }
        return state;
    }

    internal static ImportedMeshLive Live(DirectShape shape)
    {
        // The body must still be exactly one GeometryInstance; anything else means the
        // representation was replaced.
        var geometry = shape.get_Geometry(new Options()).ToArray();
        if (geometry.Length != 1 || geometry[0] is not GeometryInstance instance)
        {
            throw new InvalidOperationException(
                "Imported mesh representation was replaced; preserve the edit and reconcile it before applying.");
        }
        // Origin and basis vectors are copied component by component, without unit conversion.
        var transform = instance.Transform;
        var frame = new ImportPlaceholderFrame(
            Point(transform.Origin),
            Vector(transform.BasisX),
            Vector(transform.BasisY),
            Vector(transform.BasisZ));
        var symbolGeometry = instance.GetSymbolGeometry().ToArray();
        // Every symbol object must be a Mesh, and there must be at least one.
        if (symbolGeometry.Length == 0 || symbolGeometry.Any(item => item is not Mesh))
        {
            throw new InvalidOperationException(
                "Imported mesh now has unsupported native body geometry; no overwrite is allowed.");
        }
        var vertices = ImmutableArray.CreateBuilder<PointXYZ>();
        var triangles = ImmutableArray.CreateBuilder<RasterMeshTriangle>();
        var colors = ImmutableArray.CreateBuilder<PointXYZ>();
        // Decided over all meshes before the loop, so ReadColor either skips every mesh or
        // requires a material on every mesh.
        var colored = symbolGeometry.Cast<Mesh>().Any(
            mesh => mesh.MaterialElementId != ElementId.InvalidElementId);
        foreach (var mesh in symbolGeometry.Cast<Mesh>())
        {
            // Offsets each mesh's local triangle indices into the combined vertex list: if the
            // first mesh has 8 vertices, the second mesh's index 0 becomes 8.
            var baseVertex = vertices.Count;
            // Called once per mesh, so two meshes sharing one material still get separate palette
            // slots.
            var colorIndex = ReadColor(shape.Document, mesh, colored, colors);
            foreach (var vertex in mesh.Vertices)
            {
                vertices.Add(Meters(vertex));
            }
            for (var index = 0; index < mesh.NumTriangles; index++)
            {
                var face = mesh.get_Triangle(index);
                triangles.Add(new RasterMeshTriangle(
                    baseVertex + (int)face.get_Index(0),
                    baseVertex + (int)face.get_Index(1),
                    baseVertex + (int)face.get_Index(2),
                    colorIndex));
            }
        }
        // Every mesh having zero triangles leaves nothing to report.
        if (triangles.Count == 0)
        {
            throw new InvalidOperationException("Imported mesh has no live triangles.");
        }
        return new ImportedMeshLive(frame,
            new ImportPlaceholderMesh(vertices.ToImmutable(), triangles.ToImmutable(),
                colors.ToImmutable(), ImmutableArray<int>.Empty),
            shape.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString() ?? string.Empty);
    }

    internal static void Read(
        DirectShape shape,
        string key,
        List<ChangedField> fields,
        CreateImportedMeshCommand? lastWritten)
    {
        var state = State(shape);
        var live = Live(shape);
        // Shifts the stored elevation by how far the level has moved since writing: stored 3.0,
        // native 3.0, level now 3.5 gives 3.5. The correction applies only when the level still
        // resolves.
        var levelElevation = state.LevelElevationMeters;
        var levelUniqueId = state.LevelUniqueId;
        if (levelUniqueId is { Length: > 0 } &&
            shape.Document.GetElement(levelUniqueId) is Level level)
        {
            levelElevation +=
                ToMeters(RevitLevelElevation.ProjectFeet(level)) - state.NativeLevelElevationMeters;
        }
        // The body counts as changed whenever its native fingerprint differs from the one recorded
        // at write time.
        var bodyChanged = live.BodyFingerprint != state.NativeMeshFingerprint;
        // A reflected frame on either side forces the mesh to be reported, even when neither frame
        // changed.
        var frameChanged = ImportPlaceholderGeometry.IsReflected(live.Frame) ||
            ImportPlaceholderGeometry.IsReflected(state.WrittenFrame);
        var sourceMesh = SourceMeshInNativeFrame(state, live, lastWritten);
        var read = ImportPlaceholderGeometry.ReadPlacement(live.Frame, levelElevation, sourceMesh, 0d);
        fields.Add(new ChangedField(key, "location", (read.Location.X, read.Location.Y, read.Location.Z), shape.Id.Value));
        fields.Add(new ChangedField(key, "rotation", (read.Rotation.X, read.Rotation.Y, read.Rotation.Z), shape.Id.Value));
        fields.Add(new ChangedField(key, "ifc_type", live.IfcType, shape.Id.Value));
        // Location, rotation and IFC type are always reported; the mesh only when needed.
        if (bodyChanged || frameChanged)
        {
            fields.Add(new ChangedField(key, "mesh", read.Mesh.ToDslMesh(), shape.Id.Value));
        }
    }

    // Uses the last submitted source only while the native body is unchanged;
    // it is reflected when the written frame was reflected.
    internal static ImportPlaceholderMesh SourceMeshInNativeFrame(
        ImportedMeshState state,
        ImportedMeshLive live,
        CreateImportedMeshCommand? lastWritten)
    {
        // Falls back to the live mesh if the body was edited, no command was written, or the
        // written command's mesh is not the one recorded in state.
        if (live.BodyFingerprint != state.NativeMeshFingerprint ||
            lastWritten is null ||
            ImportedMeshContract.Fingerprint(lastWritten.Mesh) != state.SourceMeshFingerprint)
        {
            return live.Mesh;
        }
        // A reflected written frame means the stored source has to be mirrored in X to match the
        // native body.
        return ImportPlaceholderGeometry.IsReflected(state.WrittenFrame)
            ? lastWritten.Mesh.ReflectedX()
            : lastWritten.Mesh;
    }

    // Slot 0 (no color) has no material. Once any mesh is colored, every body
    // mesh must carry a material so there is no ambiguous mixed state.
    private static int ReadColor(
        Document document,
        Mesh mesh,
        bool colored,
        ImmutableArray<PointXYZ>.Builder colors)
    {
        // Uncolored bodies map every triangle to slot 0 and leave the palette empty.
        if (!colored)
        {
            return 0;
        }
        // This also catches an InvalidElementId or a material that no longer exists.
        if (document.GetElement(mesh.MaterialElementId) is not Material material)
        {
            throw new InvalidOperationException(
                "Mixed unassigned and assigned native mesh materials require reconciliation before applying.");
        }
        var color = material.Color;
        // Bytes map back to 0 to 1, so 128 becomes about 0.502 rather than exactly 0.5.
        colors.Add(new PointXYZ(color.Red / 255d, color.Green / 255d, color.Blue / 255d));
        // The new count is the 1-based slot, matching the Colors[index - 1] lookup in
        // RevitImportMeshGeometry.
        return colors.Count;
    }

    private static PointXYZ Point(XYZ value) => new(value.X, value.Y, value.Z);
    private static Vec3 Vector(XYZ value) => new(value.X, value.Y, value.Z);
    private static PointXYZ Meters(XYZ value) =>
        new(ToMeters(value.X), ToMeters(value.Y), ToMeters(value.Z));
}
