// Stand-in for Revit's API (Autodesk.Revit.DB): a ceiling type.
namespace Autodesk.Revit.DB;

public partial class CeilingType : HostObjAttributes
{
    protected CeilingType() { }
}
