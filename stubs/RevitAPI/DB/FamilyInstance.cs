// Stand-in for Revit's API (Autodesk.Revit.DB): a placed family symbol (door, window, column, furniture...).
namespace Autodesk.Revit.DB;

public partial class FamilyInstance : Instance
{
    protected FamilyInstance() { }
}
