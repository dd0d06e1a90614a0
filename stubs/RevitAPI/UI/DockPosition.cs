// Stand-in for Revit's API (Autodesk.Revit.UI): the sides a dockable pane can dock on.
namespace Autodesk.Revit.UI;

public enum DockPosition
{
    Top = 56,
    Left = 59,
    Right = 60,
    Bottom = 57,
    Tabbed = 55,
    Floating = 1,
}
