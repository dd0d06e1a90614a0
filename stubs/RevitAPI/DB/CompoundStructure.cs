// Stand-in for Revit's API (Autodesk.Revit.DB): the layers of a host type.
namespace Autodesk.Revit.DB;

public partial class CompoundStructure
{
}
