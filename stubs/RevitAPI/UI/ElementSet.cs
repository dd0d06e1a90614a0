// Stand-in for Revit's API (Autodesk.Revit.DB): the element set a command receives (the host hands an empty one).
namespace Autodesk.Revit.DB;

public partial class ElementSet
{
}
