// Stand-in for Revit's API (Autodesk.Revit.DB): the classification of a MEP system type.
namespace Autodesk.Revit.DB;

public enum MEPSystemClassification
{
    UndefinedSystemClassification = 0,
    SupplyAir = 1,
    ReturnAir = 2,
    ExhaustAir = 3,
    DomesticHotWater = 4,
    DomesticColdWater = 5,
    Sanitary = 6,
    Vent = 7,
    Storm = 8,
    HydronicSupply = 9,
    HydronicReturn = 10,
    FireProtectWet = 11,
    OtherPipe = 12,
}
