// Stand-in for Revit's AdWindows (Autodesk.Windows): a ribbon panel, whose items live in its Source.
namespace Autodesk.Windows;

public partial class RibbonPanel
{
    public RibbonPanelSource Source { get; set; } = new();

    public bool IsVisible { get; set; } = true;

    public bool IsEnabled { get; set; } = true;
}
