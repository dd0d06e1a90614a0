// Stand-in for Revit's API (Autodesk.Revit.DB): a curtain grid line.
namespace Autodesk.Revit.DB;

public partial class CurtainGridLine : CurveElement
{
    protected CurtainGridLine() { }
}
