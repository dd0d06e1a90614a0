// Stand-in for Revit's API (Autodesk.Revit.DB): regeneration of curtain grids: the grid lines each
// curtain wall's type layout makes follow the wall at every regeneration (and so at every commit);
// and of rooms, spaces and areas: one whose boundary the walls around it moved is modified.
namespace Autodesk.Revit.DB;

public partial class Document
{
    internal void RegenerateCurtainGrids()
    {
        foreach (Wall wall in AllElements.OfType<Wall>().Where(w => w.GetTypeId() is { } id && GetElement(id) is WallType { Kind: WallKind.Curtain }).ToList())
            wall.CurtainGrid?.RegenerateLayout();
    }

    /// <summary>Modifies each room, space or area whose boundary the last changes moved (a new one or one just read records it).</summary>
    internal void RegenerateSpatialElements()
    {
        foreach (SpatialElement room in AllElements.OfType<SpatialElement>().ToList()) room.RegenerateBoundary();
    }
}
