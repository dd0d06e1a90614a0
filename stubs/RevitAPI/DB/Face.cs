// Stand-in for Revit's API (Autodesk.Revit.DB): a face of a solid.
namespace Autodesk.Revit.DB;

public abstract partial class Face : GeometryObject
{
    public abstract double Area { get; }
    public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
    public Reference? Reference => null;
    public bool IsTwoSided => false;
    public abstract XYZ ComputeNormal(UV point);
    public abstract XYZ Evaluate(UV point);
    public abstract IntersectionResult? Project(XYZ point);
    public abstract bool IsInside(UV point);
    public abstract BoundingBoxUV GetBoundingBox();
    public abstract Mesh Triangulate();
    /// <summary>
    /// Ignores levelOfDetail, which in Revit (0 to 1) sets mesh fineness.
    /// </summary>
    public Mesh Triangulate(double levelOfDetail) => Triangulate();
    public abstract EdgeArrayArray EdgeLoops { get; }
}
