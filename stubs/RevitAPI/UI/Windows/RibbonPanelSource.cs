// Stand-in for Revit's AdWindows (Autodesk.Windows): the items and title of a ribbon panel.
namespace Autodesk.Windows;

public partial class RibbonPanelSource
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public RibbonItemCollection Items { get; } = [];
}
