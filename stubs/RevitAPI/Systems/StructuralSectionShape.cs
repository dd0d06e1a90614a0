// Stand-in for Revit's API (Autodesk.Revit.DB.Structure.StructuralSections): the shape of a structural
// section (the numbers the add-in compares: 2/12/31 rectangular, 5/13/35 round).
namespace Autodesk.Revit.DB.Structure.StructuralSections;

public enum StructuralSectionShape
{
    NotDefined = 0,
    IWideFlange = 1,
    RectangleHSS = 2,
    IParallelFlange = 3,
    PipeStandard = 5,
    RectangularBar = 12,
    RoundBar = 13,
    ConcreteRectangle = 31,
    ConcreteRound = 35,
}
