/*
 * Parses a wire Mesh into an immutable triangle mesh for import placeholders and converts it back
 * to the flat DSL layout. Read validates the arrays first, then checks every triangle index, reads
 * the optional colour palette and drops near-zero-area triangles, recording their input positions
 * in RejectedFaces. Equality and hashing compare array contents, SameGeometry ignores rejected
 * faces, and ReflectedX mirrors the mesh across the YZ plane.
 */
using System.Collections.Immutable;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// ColorIndex holds the 1-based palette position read from color_index, or 0 when the mesh has no
/// colours.
/// </summary>
public readonly record struct RasterMeshTriangle(int A, int B, int C, int ColorIndex = 0);

public sealed record ImportPlaceholderMesh(
    ImmutableArray<PointXYZ> Vertices,
    ImmutableArray<RasterMeshTriangle> Triangles,
    ImmutableArray<PointXYZ> Colors,
    ImmutableArray<int> RejectedFaces
) {
    /// <summary>
    /// Replaces record equality, which would compare the ImmutableArray wrappers by reference, with
    /// element-by-element comparison; GetHashCode hashes the same four arrays so equal meshes hash
    /// alike.
    /// </summary>
    public bool Equals(ImportPlaceholderMesh? other) =>
        SameGeometry(other) && RejectedFaces.SequenceEqual(other!.RejectedFaces);

    public bool SameGeometry(ImportPlaceholderMesh? other) =>
        other is not null &&
        Vertices.SequenceEqual(other.Vertices) &&
        Triangles.SequenceEqual(other.Triangles) &&
        Colors.SequenceEqual(other.Colors);

    public override int GetHashCode() {
        HashCode hash = new();
        foreach (PointXYZ value in Vertices) hash.Add(value);
        foreach (RasterMeshTriangle value in Triangles) hash.Add(value);
        foreach (PointXYZ value in Colors) hash.Add(value);
        foreach (int value in RejectedFaces) hash.Add(value);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Negating X mirrors the mesh and flips triangle winding, so B and C are swapped to keep
    /// orientation: (0,1,2) becomes (0,2,1).
    /// </summary>
    public ImportPlaceholderMesh ReflectedX() => this with {
        Vertices = [.. Vertices.Select(point => point with { X = -point.X })],
        Triangles = [.. Triangles.Select(face => face with { B = face.C, C = face.B })]
    };

    /// <summary>
    /// Three numbers per vertex and per face; both colour fields are null without a palette,
    /// otherwise the 1-based indices go out unchanged.
    /// </summary>
    public object ToDslMesh() =>
        new {
            verts = Vertices.SelectMany(point => new[] { point.X, point.Y, point.Z }).ToArray(),
            faces = Triangles.SelectMany(face => new[] { face.A, face.B, face.C }).ToArray(),
            color_palette = Colors.IsEmpty
                ? null
                : Colors.Select(color => new[] { color.X, color.Y, color.Z }).ToArray(),
            color_index = Colors.IsEmpty
                ? null
                : Triangles.Select(face => face.ColorIndex).ToArray()
        };

    public static ImportPlaceholderMesh Read(Mesh? mesh) {
        if (mesh is null)
            throw new FormatException("Raster mesh requires a mesh.");
        ImmutableArray<double> vertexNumbers = ReadNumbers(mesh.Verts, "verts");
        ImmutableArray<int> faceIndices = ReadIndices(mesh.Faces, "faces");
        // Both arrays must be non-empty multiples of three, e.g. 9 numbers give 3 vertices while 7
        // would throw.
        if (vertexNumbers.Length == 0 || vertexNumbers.Length % 3 != 0 ||
            faceIndices.Length == 0 || faceIndices.Length % 3 != 0)
            throw new FormatException("Raster mesh requires complete vertex and triangle triples.");

        ImmutableArray<PointXYZ> vertices = [
            .. vertexNumbers.Chunk(3).Select(point => new PointXYZ(point[0], point[1], point[2]))
        ];
        // Checked before the area loop so vertices[a], [b] and [c] stay in bounds; colours are
        // then read for every input face, rejected ones included, so colorIndices stays aligned
        // with offset / 3.
        if (faceIndices.Any(index => index < 0 || index >= vertices.Length))
            throw new FormatException("Raster mesh triangle index is outside the vertex array.");
        (ImmutableArray<PointXYZ> colors, ImmutableArray<int> colorIndices) =
            ReadColors(mesh, faceIndices.Length / 3);

        ImmutableArray<RasterMeshTriangle>.Builder triangles = ImmutableArray.CreateBuilder<RasterMeshTriangle>();
        ImmutableArray<int>.Builder rejected = ImmutableArray.CreateBuilder<int>();
        for (int offset = 0; offset < faceIndices.Length; offset += 3) {
            int a = faceIndices[offset];
            int b = faceIndices[offset + 1];
            int c = faceIndices[offset + 2];
            PointXYZ origin = vertices[a];
            Vec3 first = Delta(vertices[b], origin);
            Vec3 second = Delta(vertices[c], origin);
            // Half the cross-product length is the triangle area; overflowing coordinates make it
            // infinite or NaN and throw instead of being silently dropped.
            double area = first.Cross(second).Length / 2;
            if (!double.IsFinite(area))
                throw new FormatException("Raster mesh triangle area is not finite.");
            // Triangles at or below 1e-12 area are skipped and their input position kept, e.g. the
            // third triple (offset 6) records 2.
            if (area <= 1e-12) {
                rejected.Add(offset / 3);
                continue;
            }
            triangles.Add(new(a, b, c, colorIndices.IsEmpty ? 0 : colorIndices[offset / 3]));
        }
        // A mesh whose faces are all degenerate is rejected rather than returned empty.
        if (triangles.Count == 0)
            throw new FormatException("Raster mesh contains no usable triangles.");
        return new(vertices, triangles.ToImmutable(), colors, rejected.ToImmutable());
    }

    private static Vec3 Delta(PointXYZ end, PointXYZ start) => new(
        end.X - start.X,
        end.Y - start.Y,
        end.Z - start.Z
    );

    private static ImmutableArray<double> ReadNumbers(IReadOnlyList<double>? values, string name) =>
        [.. ReadArray(values, name).Select(number => {
            if (!double.IsFinite(number))
                throw new FormatException("Raster mesh " + name + " requires finite numbers.");
            return number;
        })];

    private static ImmutableArray<int> ReadIndices(IReadOnlyList<long>? values, string name) =>
        [.. ReadArray(values, name).Select(index => {
            // Values arrive as long and must fit in int; negative ones pass here and are caught by
            // the callers' range checks.
            if (index < int.MinValue || index > int.MaxValue)
                throw new FormatException("Raster mesh " + name + " requires integer indices.");
            return (int)index;
        })];

    private static IReadOnlyList<T> ReadArray<T>(IReadOnlyList<T>? values, string name) =>
        values ?? throw new FormatException("Raster mesh " + name + " requires an array.");

    private static (ImmutableArray<PointXYZ> Colors, ImmutableArray<int> Indices) ReadColors(
        Mesh mesh,
        int faceCount
    ) {
        bool hasPalette = mesh.ColorPalette is not null;
        bool hasIndex = mesh.ColorIndex is not null;
        if (!hasPalette && !hasIndex)
            return ([], []);
        if (!hasPalette || !hasIndex)
            throw new FormatException("Raster mesh colors require both palette and indices.");
        ImmutableArray<PointXYZ> colors = [
            .. ReadArray(mesh.ColorPalette, "color_palette").Select(ReadColor)
        ];
        ImmutableArray<int> indices = ReadIndices(mesh.ColorIndex, "color_index");
        // The palette must be non-empty with exactly one index per face in 1..palette length; with
        // two colours, 0 or 3 throw.
        if (colors.IsEmpty || indices.Length != faceCount ||
            indices.Any(value => value < 1 || value > colors.Length))
            throw new FormatException("Raster mesh requires one valid palette index per triangle.");
        return (colors, indices);
    }

    private static PointXYZ ReadColor(IReadOnlyList<double>? color) {
        // Each palette entry needs exactly three channels, each finite and within 0 to 1.
        if (color is not { Count: 3 })
            throw new FormatException("Raster mesh palette requires RGB triples.");
        double[] channels = [.. color.Select(channel => {
            if (!double.IsFinite(channel) || channel < 0 || channel > 1)
                throw new FormatException("Raster mesh color must be between zero and one.");
            return channel;
        })];
        return new(channels[0], channels[1], channels[2]);
    }
}
