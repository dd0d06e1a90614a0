// Stand-in for Revit's AdWindows (Autodesk.Windows): the process's one ribbon, which the UI API's tabs and panels fill.
namespace Autodesk.Windows;

public static partial class ComponentManager
{
    public static RibbonControl Ribbon { get; } = new();
}
