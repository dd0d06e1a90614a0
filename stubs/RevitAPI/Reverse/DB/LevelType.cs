// Stand-in for Revit's API (Autodesk.Revit.DB): the type of a level (its head, line and elevation base).
namespace Autodesk.Revit.DB;

public partial class LevelType : ElementType
{
}
