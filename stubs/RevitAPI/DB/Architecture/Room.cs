// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a room.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class Room : Element
{
    protected Room() { }
}
