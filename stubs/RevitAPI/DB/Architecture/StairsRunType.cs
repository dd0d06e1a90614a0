// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair run type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class StairsRunType : ElementType
{
    protected StairsRunType() { }
}
