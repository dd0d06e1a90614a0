// Stand-in for Revit's API (Autodesk.Revit.UI): what supplies a dockable pane's content when it is registered.
namespace Autodesk.Revit.UI;

public interface IDockablePaneProvider
{
    void SetupDockablePane(DockablePaneProviderData data);
}
