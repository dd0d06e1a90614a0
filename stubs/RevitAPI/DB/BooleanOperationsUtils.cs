// Stand-in for Revit's API (Autodesk.Revit.DB): solid booleans. Revit alone computes exact booleans; this
// stand-in answers from the solids' axis-aligned boxes: the intersection is the boxes' overlap, the
// difference and union keep the first solid's shape with the volume the box answer gives.
namespace Autodesk.Revit.DB;

public static partial class BooleanOperationsUtils
{
    public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
    {
        BoundingBoxXYZ a = solid0.GetBoundingBox(), b = solid1.GetBoundingBox();
        var min = new XYZ(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
        var max = new XYZ(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
        bool overlap = max.X > min.X && max.Y > min.Y && max.Z > min.Z;
        switch (booleanType)
        {
            case BooleanOperationsType.Intersect:
                return overlap ? Solid.Box(min, max) : new Solid(Array.Empty<IReadOnlyList<XYZ>>());
            case BooleanOperationsType.Difference:
                if (!overlap) return solid0.TransformedBy(Transform.Identity);
                double kept = Math.Max(0, solid0.Volume - (max.X - min.X) * (max.Y - min.Y) * (max.Z - min.Z));
                return kept < 1e-9 ? new Solid(Array.Empty<IReadOnlyList<XYZ>>()) : Scaled(solid0, kept);
            default:
                double union = solid0.Volume + solid1.Volume - (overlap ? (max.X - min.X) * (max.Y - min.Y) * (max.Z - min.Z) : 0);
                var all = new Outline(a.Min, a.Max);
                all.AddPoint(b.Min);
                all.AddPoint(b.Max);
                return Scaled(Solid.Box(all.MinimumPoint, all.MaximumPoint), union);
        }
    }

    public static void ExecuteBooleanOperationModifyingOriginalSolid(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Modifying a solid in place is not supported by this stand-in.");

    /// <summary>The solid squashed along Z about its base so its volume is the given one.</summary>
    private static Solid Scaled(Solid solid, double volume)
    {
        double current = solid.Volume;
        if (current < 1e-12) return solid;
        BoundingBoxXYZ box = solid.GetBoundingBox();
        double factor = volume / current;
        var transform = Transform.Identity;
        transform.BasisZ = XYZ.BasisZ * factor;
        transform.Origin = new XYZ(0, 0, box.Min.Z * (1 - factor));
        return solid.TransformedBy(transform);
    }
}
