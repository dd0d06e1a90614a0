// Stand-in for Revit's AdWindows (Autodesk.Windows): a separator line between ribbon items.
namespace Autodesk.Windows;

public partial class RibbonSeparator : RibbonItem
{
}
