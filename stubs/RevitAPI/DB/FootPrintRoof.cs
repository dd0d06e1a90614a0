// Stand-in for Revit's API (Autodesk.Revit.DB): a roof made from a footprint.
namespace Autodesk.Revit.DB;

public partial class FootPrintRoof : RoofBase
{
    protected FootPrintRoof() { }
}
