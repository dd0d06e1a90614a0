// Stand-in for Revit's API (Autodesk.Revit.DB): a curtain mullion.
namespace Autodesk.Revit.DB;

public partial class Mullion : FamilyInstance
{
    protected Mullion() { }
}
