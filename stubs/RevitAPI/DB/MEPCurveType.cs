// Stand-in for Revit's API (Autodesk.Revit.DB): a MEP curve type.
namespace Autodesk.Revit.DB;

public partial class MEPCurveType : ElementType
{
    protected MEPCurveType() { }
}
