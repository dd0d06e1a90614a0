// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair landing type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class StairsLandingType : ElementType
{
    protected StairsLandingType() { }
}
