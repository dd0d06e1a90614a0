// Stand-in for Revit's API (Autodesk.Revit.UI): the content and first placement a pane provider hands the host.
using System.Windows;

namespace Autodesk.Revit.UI;

public partial class DockablePaneProviderData
{
    public FrameworkElement? FrameworkElement { get; set; }

    public DockablePaneState? InitialState { get; set; }

    public bool VisibleByDefault { get; set; } = true;
}
