// Stand-in for Revit's API (Autodesk.Revit.DB): solids made from profiles.
namespace Autodesk.Revit.DB;

public static partial class GeometryCreationUtilities
{
    /// <summary>The prism of the outer loop swept along the direction (inner loops make no holes here).</summary>
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
    {
        if (profileLoops.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no loops.");
        if (extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(extrusionDist), "The distance must be positive.");
        CurveLoop outer = profileLoops.OrderByDescending(l => l.Area()).First();
        if (outer.IsOpen() || !outer.HasPlane()) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed and planar.");
        return Solid.Extrusion(outer.SamplePoints(), extrusionDir.Normalize() * extrusionDist);
    }

    /// <summary>
    /// The options are ignored in this stub, so the solid gets no material or graphics style,
    /// unlike Revit, which applies both to the created solid.
    /// </summary>
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        => CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist);
}

public partial class SolidOptions
{
    public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
    {
        MaterialId = materialId;
        GraphicsStyleId = graphicsStyleId;
    }

    public ElementId MaterialId { get; set; }
    public ElementId GraphicsStyleId { get; set; }
}
