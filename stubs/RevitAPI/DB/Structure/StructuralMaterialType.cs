// Stand-in for Revit's API (Autodesk.Revit.DB.Structure): the structural material of a family.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralMaterialType
{
    Undefined = 0,
    Steel = 1,
    Concrete = 2,
    PrecastConcrete = 3,
    Wood = 4,
    Other = 5,
    Aluminum = 6,
    Generic = 7,
}
