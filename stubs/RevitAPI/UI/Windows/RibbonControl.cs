// Stand-in for Revit's AdWindows (Autodesk.Windows): the ribbon control and its tabs.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

public partial class RibbonControl
{
    public ObservableCollection<RibbonTab> Tabs { get; } = [];

    public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(tab => tab.Id == id);
}
