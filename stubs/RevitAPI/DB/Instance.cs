// Stand-in for Revit's API (Autodesk.Revit.DB): an element placed with a transform.
namespace Autodesk.Revit.DB;

public partial class Instance : Element
{
    protected Instance() { }
}
