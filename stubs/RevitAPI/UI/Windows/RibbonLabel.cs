// Stand-in for Revit's AdWindows (Autodesk.Windows): a text label (or an empty spacer) on the ribbon.
namespace Autodesk.Windows;

public partial class RibbonLabel : RibbonItem
{
}
