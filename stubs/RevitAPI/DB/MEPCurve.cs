// Stand-in for Revit's API (Autodesk.Revit.DB): a duct, pipe, cable tray or conduit run.
namespace Autodesk.Revit.DB;

public partial class MEPCurve : HostObject
{
    protected MEPCurve() { }
}
