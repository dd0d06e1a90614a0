// Stand-in for Revit's API (Autodesk.Revit.DB): a roof extruded from a profile.
namespace Autodesk.Revit.DB;

public partial class ExtrusionRoof : RoofBase
{
    protected ExtrusionRoof() { }
}
