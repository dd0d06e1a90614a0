// Stand-in for Revit's API (Autodesk.Revit.DB): a compound layer's priority (newer Revit versions).
namespace Autodesk.Revit.DB;

public partial class CompoundStructureLayer
{
    public int LayerPriority { get; set; }
}
