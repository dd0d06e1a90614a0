// Stand-in for Revit's API (Autodesk.Revit.UI): host commands an add-in can post.
namespace Autodesk.Revit.UI;

public enum PostableCommand
{
    InsertPointCloud,
    ManageLinks,
    Default3DView,
}
