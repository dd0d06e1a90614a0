// Stand-in for Revit's API (Autodesk.Revit.DB.Structure): the usage of a structural framing instance.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralInstanceUsage
{
    Automatic = -1,
    Undefined = 0,
    Wall = 1,
    Column = 2,
    Girder = 3,
    Joist = 4,
    Purlin = 5,
    Brace = 6,
    HorizontalBracing = 7,
    KickerBracing = 8,
    Other = 9,
    TrussChord = 10,
    TrussWeb = 11,
}
