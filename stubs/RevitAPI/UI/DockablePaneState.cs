// Stand-in for Revit's API (Autodesk.Revit.UI): where a dockable pane docks.
namespace Autodesk.Revit.UI;

public partial class DockablePaneState
{
    public DockPosition DockPosition { get; set; } = DockPosition.Floating;

    public DockablePaneId? TabBehind { get; set; }
}
