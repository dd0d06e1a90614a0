// Stand-in for Revit's API (Autodesk.Revit.DB): curtain-system members the system creators call
// (a panel's bounding grid lines, a cylindrical face's radius vectors, a curve loop from any curves).
namespace Autodesk.Revit.DB;

public partial class Panel
{
    /// <summary>The U and V grid lines the panel's cell starts on; invalid where the cell is on the border.</summary>
    public void GetRefGridLines(ref ElementId uGridLineId, ref ElementId vGridLineId)
    {
        uGridLineId = Get<ElementId>("UGridLineId") ?? ElementId.InvalidElementId;
        vGridLineId = Get<ElementId>("VGridLineId") ?? ElementId.InvalidElementId;
    }
}

public partial class CylindricalFace
{
    private XYZ[]? _radii;

    /// <summary>The two radius vectors of the cylinder (index 0 along X, 1 along Y of its frame).</summary>
    public XYZ get_Radius(int index)
    {
        if (index is < 0 or > 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
        return (_radii ??= new[] { XYZ.BasisX, XYZ.BasisY })[index];
    }

    internal void SetRadius(double radius, XYZ xDirection, XYZ yDirection)
        => _radii = new[] { xDirection.Normalize() * radius, yDirection.Normalize() * radius };
}

public partial class CurveLoop
{
    /// <summary>A loop from any curve sequence (a list of lines reads as curves).</summary>
    public static CurveLoop Create(IEnumerable<Curve> curves) => Create(curves.ToList());
}
