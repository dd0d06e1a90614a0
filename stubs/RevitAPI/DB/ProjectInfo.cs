// Stand-in for Revit's API (Autodesk.Revit.DB): the project information element.
namespace Autodesk.Revit.DB;

public partial class ProjectInfo : Element
{
    protected ProjectInfo() { }
}
