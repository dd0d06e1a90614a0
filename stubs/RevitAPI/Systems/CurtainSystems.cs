// Stand-in for Revit's API (Autodesk.Revit.DB): curtain-system members the system creators call
// (a panel's bounding grid lines, a curve loop from any curves).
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

public partial class CurveLoop
{
    /// <summary>A loop from any curve sequence (a list of lines reads as curves).</summary>
    public static CurveLoop Create(IEnumerable<Curve> curves) => Create(curves.ToList());
}
