/*
 * Turns an IFC product's placement into a transform by walking its PlacementRelTo chain up to the
 * root. Each non-root relative frame is composed along the way. The root frame must match the
 * measured project position and is itself left out of the result. Non-local placements, cycles,
 * chains longer than 64, skewed axes and malformed coordinates all throw
 * InvalidOperationException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitIfcPlacement
{
    internal static Transform ProductToInternal(
        IFCAnyHandle product, ProjectPosition shared, double unitsPerFoot)
    {
        var placement = product.GetAttribute("ObjectPlacement").AsInstance();
        var transform = Transform.Identity;
        var visited = new HashSet<int>();
        while (true)
        {
            // visited stops cycles, and the count limit caps the chain length.
            if (!RevitIfcFileProjection.IsType(placement, "IfcLocalPlacement")
                || !visited.Add(placement.StepId) || visited.Count > 64)
                throw new InvalidOperationException(
                    "IFC placement is unsupported, cyclic or deeper than 64 levels.");
            var relative = placement.GetAttribute("RelativePlacement").AsInstance();
            var owner = placement.GetAttribute("PlacementRelTo");
            if (!owner.HasValue)
            {
                // The root frame is not applied, only checked, so the result is relative to it.
                // For a product placed in one level under the root, the loop returns just that
                // product's frame.
                if (!SiteMatches(relative, shared, unitsPerFoot))
                    throw new InvalidOperationException(
                        "The IFC root placement differs from the measured shared coordinates.");
                return transform;
            }
            // The parent's frame is multiplied on the left, so child-local points pass through
            // each ancestor frame in turn.
            transform = Frame(relative).Multiply(transform);
            placement = owner.AsInstance();
        }
    }

    internal static bool SiteMatches(IFCAnyHandle axis, ProjectPosition shared, double unitsPerFoot)
        => RevitIfcFileProjection.IsType(axis, "IfcAxis2Placement3D")
           && IfcSharedCoordinates.SiteCarriesProjectPosition(
               Values(axis.GetAttribute("Location").AsInstance(), "Coordinates"),
               OptionalDirection(axis, "Axis"), OptionalDirection(axis, "RefDirection"),
               shared.EastWest, shared.NorthSouth, shared.Elevation, shared.Angle, unitsPerFoot);

    internal static Transform Frame(IFCAnyHandle axis)
    {
        if (!RevitIfcFileProjection.IsType(axis, "IfcAxis2Placement3D"))
            throw new InvalidOperationException("The IFC placement is not a three-dimensional frame.");
        var normal = Direction(axis, "Axis", XYZ.BasisZ);
        var reference = Direction(axis, "RefDirection", XYZ.BasisX);
        // Axis and RefDirection must be perpendicular within 1e-9 after normalization, since
        // BasisY is derived from them.
        if (Math.Abs(normal.DotProduct(reference)) > 1e-9)
            throw new InvalidOperationException("The IFC placement axes are skewed.");
        var transform = Transform.Identity;
        transform.Origin = Vector(axis.GetAttribute("Location").AsInstance(), "Coordinates");
        transform.BasisX = reference;
        // Y is Z cross X, giving a right-handed frame.
        transform.BasisY = normal.CrossProduct(reference).Normalize();
        transform.BasisZ = normal;
        return transform;
    }

    private static XYZ Direction(IFCAnyHandle axis, string name, XYZ fallback)
    {
        var value = axis.GetAttribute(name);
        // An absent optional direction falls back to the IFC default axis.
        return value is null || !value.HasValue ? fallback
            : Vector(value.AsInstance(), "DirectionRatios").Normalize();
    }

    private static XYZ Vector(IFCAnyHandle handle, string attribute)
    {
        var values = Values(handle, attribute);
        // Exactly three finite components are required; two-dimensional points are refused.
        if (values.Length != 3 || values.Any(value => !double.IsFinite(value)))
            throw new InvalidOperationException("The IFC coordinate must have three finite components.");
        return new(values[0], values[1], values[2]);
    }

    private static double[]? OptionalDirection(IFCAnyHandle axis, string name)
    {
        var value = axis.GetAttribute(name);
        return value is null || !value.HasValue ? null
            : Values(value.AsInstance(), "DirectionRatios");
    }

    private static double[] Values(IFCAnyHandle handle, string attribute)
        => handle.GetAttribute(attribute).AsAggregate().OfType<IFCData>().Select(value => value.AsDouble()).ToArray();
}
