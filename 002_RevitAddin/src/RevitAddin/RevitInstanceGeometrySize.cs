using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// Measures a family instance's span from its own geometry, leaving the reduction of the points
/// to the core converter.
internal static class RevitInstanceGeometrySize
{
    /// <summary>
    /// Height is always measured along the project vertical, whichever way the instance is rotated.
    /// </summary>
    private static readonly PointXYZ Up = new(0, 0, 1);

    /// Opens the geometry only where the core says it is worth measuring, judged by whether the
    /// host is a roof.
    internal static (double? Width, double? Height) Measure(FamilyInstance instance) =>
        InstanceGeometrySize.ShouldMeasure(instance.Host is RoofBase)
            ? Span(instance)
            : (null, null);

    /// Width along the instance's hand orientation and height along the vertical, in meters.
    internal static (double? Width, double? Height) Span(FamilyInstance instance)
    {
        // Width runs along the instance's own hand direction, so a rotated instance still reads
        // its width across its face.
        var handing = new PointXYZ(
            instance.HandOrientation.X,
            instance.HandOrientation.Y,
            instance.HandOrientation.Z);
        var points = Points(instance);
        return (
            Meters(InstanceGeometrySize.Extent(points, handing)),
            Meters(InstanceGeometrySize.Extent(points, Up)));
    }

    /// Whether the instance carries any length parameter of its own.
    internal static bool HasOwnLength(FamilyInstance instance) =>
        OwnLengths(instance).Any();

    /// The instance's own length parameters, followed by those of its type when the add-in
    /// minted that type.
    internal static IEnumerable<Parameter> OwnLengths(FamilyInstance instance) =>
        instance.Parameters.Cast<Parameter>().Where(IsOwnLength).Concat(MintedTypeLengths(instance));

    /// The instance's parameter of this name, else the minted type's own length of that name,
    /// or null.
    internal static Parameter? OwnLength(FamilyInstance instance, string name) =>
        instance.LookupParameter(name)
        ?? MintedTypeLengths(instance).FirstOrDefault(parameter => parameter.Definition.Name == name);

    private static IEnumerable<Parameter> MintedTypeLengths(FamilyInstance instance)
    {
        var symbol = instance.Symbol;
        // Types the add-in did not mint contribute nothing, so their parameters are never probed
        // or written through here.
        return symbol is not null && RevitMintedTypeStamp.IsMintedByFennoRa(symbol)
            ? symbol.Parameters.Cast<Parameter>().Where(IsOwnLength)
            : [];
    }

    /// Properties and lookups can throw, so the whole question is one answer.
    private static bool IsOwnLength(Parameter parameter)
    {
        try
        {
            // Only writable lengths stored as doubles on a non-built-in internal definition
            // qualify; built-in size parameters are left to the carriers.
            return parameter is
            {
                IsReadOnly: false,
                StorageType: StorageType.Double,
                Definition: InternalDefinition { BuiltInParameter: BuiltInParameter.INVALID } definition,
            } && definition.GetDataType() == SpecTypeId.Length;
        }
        catch (Exception)
        {
            // Any throw while reading counts as not an own length.
            return false;
        }
    }

    /// Feet to the kit's meters, any reading able to be missing.
    private static double? Meters(double? feet) => feet is { } value
        ? RevitLengthUnits.ToMeters(value)
        : null;

    /// The instance geometry once, wrapped; per-facet triangulation yields vertices the kit reads
    /// as points and as directions alike.
    private static List<PointXYZ> Points(FamilyInstance instance)
    {
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        using var geometry = instance.get_Geometry(options);
        var points = new List<PointXYZ>();
        // No geometry leaves the list empty rather than failing.
        if (geometry is not null)
        {
            Collect(geometry, points);
        }

        return points;
    }

    private static void Collect(GeometryElement geometry, List<PointXYZ> points)
    {
        // Only solids with volume add points; empty solids, curves and other entries are skipped.
        foreach (var entry in geometry)
        {
            if (entry is GeometryInstance nested)
            {
                // Nested family geometry comes back in the host's coordinates, so all points share
                // one frame.
                using var nestedGeometry = nested.GetInstanceGeometry();
                Collect(nestedGeometry, points);
            }
            else if (entry is Solid solid && solid.Volume > 0)
            {
                foreach (Face face in solid.Faces)
                {
                    using var mesh = face.Triangulate();
                    points.AddRange(mesh.Vertices.Select(vertex =>
                        new PointXYZ(vertex.X, vertex.Y, vertex.Z)));
                }
            }
        }
    }
}
