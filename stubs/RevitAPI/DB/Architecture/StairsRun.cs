// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair run.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class StairsRun : Element
{
    protected StairsRun() { }
}
