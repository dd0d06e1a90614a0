// Stand-in for Revit's AdWindows (Autodesk.Windows): items laid out in rows (stacked items, grouped controls).
namespace Autodesk.Windows;

public partial class RibbonRowPanel : RibbonItem
{
    public RibbonItemCollection Items { get; } = [];
}
