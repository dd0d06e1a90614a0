// Stand-in for Revit's API (Autodesk.Revit.DB): a loaded family and its symbols.
namespace Autodesk.Revit.DB;

public partial class Family : Element
{
    protected Family() { }
}
