// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): where a run's location path lies across its width.
namespace Autodesk.Revit.DB.Architecture;

public enum StairsRunJustification
{
    Left = 0,
    Center = 1,
    Right = 2,
    LeftExterior = 3,
    RightExterior = 4,
}
