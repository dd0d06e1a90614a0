// Stand-in for Revit's AdWindows (Autodesk.Windows): a ribbon button (what a UI PushButton shows as).
namespace Autodesk.Windows;

public partial class RibbonButton : RibbonItem
{
}
