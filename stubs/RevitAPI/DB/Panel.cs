// Stand-in for Revit's API (Autodesk.Revit.DB): a curtain panel (a family instance hosted on a curtain grid).
namespace Autodesk.Revit.DB;

public partial class Panel : FamilyInstance
{
    protected Panel() { }
}

public partial class CylindricalFace : Face
{
    private CylindricalFace() { }
    /// <summary>
    /// Fixed results (zero area, empty mesh), unlike Revit, which computes them from the cylinder.
    /// </summary>
    public override double Area => 0;
    public override XYZ ComputeNormal(UV point) => XYZ.BasisZ;
    public override XYZ Evaluate(UV point) => XYZ.Zero;
    public override IntersectionResult? Project(XYZ point) => null;
    public override bool IsInside(UV point) => false;
    public override BoundingBoxUV GetBoundingBox() => new();
    public override Mesh Triangulate() => new(Array.Empty<XYZ>(), Array.Empty<(int, int, int)>(), ElementId.InvalidElementId);
    public override EdgeArrayArray EdgeLoops => new();
    public XYZ Axis => XYZ.BasisZ;
    public XYZ Origin => XYZ.Zero;
}
