/*
 * Enumerates five host element kinds: walls, floors, ceilings, roofs and toposolids.
 */
using Autodesk.Revit.DB;

namespace RevitAddin;

public enum LayeredHostKind
{
    Wall,
    Floor,
    Ceiling,
    Roof,
    Toposolid,
}
