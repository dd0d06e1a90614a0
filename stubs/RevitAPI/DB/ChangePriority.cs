// Stand-in for Revit's API (Autodesk.Revit.DB): the order in which updaters run.
namespace Autodesk.Revit.DB;

public enum ChangePriority
{
    GridsLevelsReferencePlanes = 0,
    MassingAndSite = 1,
    FloorsRoofsStructuralWalls = 2,
    Structure = 3,
    RoomsSpacesZones = 4,
    DoorsOpeningsWindows = 5,
    InteriorWalls = 6,
    FreeStandingComponents = 7,
    MEPAccessoriesFittingsSegmentsWires = 8,
    MEPFixtures = 9,
    MEPSystems = 10,
    Views = 11,
    Annotations = 12,
    Detailing = 13,
}
