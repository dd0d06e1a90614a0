// Stand-in for Revit's API (Autodesk.Revit.DB): a project position.
namespace Autodesk.Revit.DB;

public partial class ProjectPosition
{
}
