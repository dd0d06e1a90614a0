// Stand-in for Revit's API (Autodesk.Revit.DB): a reference to geometry or an element.
namespace Autodesk.Revit.DB;

public partial class Reference
{
}
