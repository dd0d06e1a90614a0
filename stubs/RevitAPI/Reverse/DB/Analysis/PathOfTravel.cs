// Stand-in for Revit's API (Autodesk.Revit.DB.Analysis): a path of travel element (the namespace the
// add-in imports; members are added where they are called).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Analysis;

public partial class PathOfTravel : Element
{
    protected PathOfTravel() { }
}
