// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing): a piping system.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing;

public partial class PipingSystem : MEPSystem
{
    protected PipingSystem() { }
}
