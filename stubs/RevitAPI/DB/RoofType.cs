// Stand-in for Revit's API (Autodesk.Revit.DB): a roof type.
namespace Autodesk.Revit.DB;

public partial class RoofType : HostObjAttributes
{
    protected RoofType() { }
}
