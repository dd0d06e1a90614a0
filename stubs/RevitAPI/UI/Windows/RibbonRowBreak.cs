// Stand-in for Revit's AdWindows (Autodesk.Windows): starts a new row inside a RibbonRowPanel.
namespace Autodesk.Windows;

public partial class RibbonRowBreak : RibbonItem
{
}
