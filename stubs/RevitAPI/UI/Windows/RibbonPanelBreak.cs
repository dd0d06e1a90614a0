// Stand-in for Revit's AdWindows (Autodesk.Windows): the slide-out break; items after it show in the panel's slide-out.
namespace Autodesk.Windows;

public partial class RibbonPanelBreak : RibbonItem
{
}
