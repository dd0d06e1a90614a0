// Stand-in for Revit's API (Autodesk.Revit.DB): who created, changed and owns an element.
namespace Autodesk.Revit.DB;

public partial class WorksharingTooltipInfo
{
    public string Creator { get; internal set; } = "";
    public string Owner { get; internal set; } = "";
    public string LastChangedBy { get; internal set; } = "";
}
