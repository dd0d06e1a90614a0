// Stand-in for Revit's API (Autodesk.Revit.DB): a project location (shared coordinates).
namespace Autodesk.Revit.DB;

public partial class ProjectLocation : Element
{
    protected ProjectLocation() { }
}
