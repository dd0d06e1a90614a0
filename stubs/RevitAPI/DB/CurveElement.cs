// Stand-in for Revit's API (Autodesk.Revit.DB): a curve element (model or detail line).
namespace Autodesk.Revit.DB;

public partial class CurveElement : Element
{
    protected CurveElement() { }
}
