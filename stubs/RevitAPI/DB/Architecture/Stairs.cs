// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class Stairs : Element
{
    protected Stairs() { }
}
