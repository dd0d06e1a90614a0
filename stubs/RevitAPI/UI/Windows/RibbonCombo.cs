// Stand-in for Revit's AdWindows (Autodesk.Windows): a ribbon combo box and its members.
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace Autodesk.Windows;

public partial class RibbonCombo : RibbonItem
{
    public ObservableCollection<object> Items { get; } = [];

    public object? Current { get; set; }

    public double ResizableBoxWidth { get; set; }

    public double DropDownWidth { get; set; }

    public BindingBase? ItemTemplateToolTipBinding { get; set; }
}
