// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class StairsType : ElementType
{
    protected StairsType() { }
}
