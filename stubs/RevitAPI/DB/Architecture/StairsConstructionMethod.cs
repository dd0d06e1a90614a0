// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): how a stair type is built.
namespace Autodesk.Revit.DB.Architecture;

public enum StairsConstructionMethod
{
    Assembled = 0,
    CastInPlace = 1,
    Precast = 2,
}
