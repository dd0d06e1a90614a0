// Stand-in for Revit's API (Autodesk.Revit.DB): duct/pipe insulation or lining.
namespace Autodesk.Revit.DB;

public partial class InsulationLiningBase : Element
{
    protected InsulationLiningBase() { }
}
