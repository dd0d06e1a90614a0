// Stand-in for Revit's AdWindows (Autodesk.Windows): a ribbon tab.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

public partial class RibbonTab
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public bool IsVisible { get; set; } = true;

    public ObservableCollection<RibbonPanel> Panels { get; } = [];
}
