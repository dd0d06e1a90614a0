// Stand-in for Revit's API (Autodesk.Revit.DB): a MEP system type.
namespace Autodesk.Revit.DB;

public partial class MEPSystemType : ElementType
{
    protected MEPSystemType() { }
}
