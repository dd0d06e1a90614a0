// Stand-in for Revit's API (Autodesk.Revit.DB): a layer of a compound structure.
namespace Autodesk.Revit.DB;

public partial class CompoundStructureLayer
{
}
