// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a room tag.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class RoomTag : Element
{
    protected RoomTag() { }
}
