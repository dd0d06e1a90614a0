// Stand-in for Revit's API (Autodesk.Revit.DB): a family type (symbol).
namespace Autodesk.Revit.DB;

public partial class FamilySymbol : InsertableObject
{
    protected FamilySymbol() { }
}
