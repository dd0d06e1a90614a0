// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing): a pipe.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing;

public partial class Pipe : MEPCurve
{
    protected Pipe() { }
}
