// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a topography surface (the sketch-based site
// element before toposolids).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class TopographySurface : Element
{
    protected TopographySurface() { }
}
