// Stand-in for Revit's AdWindows (Autodesk.Windows): the handle of Revit's main window; the stand-in host has none.
namespace Autodesk.Windows;

public static partial class ComponentManager
{
    public static IntPtr ApplicationWindow { get; set; } = IntPtr.Zero;
}
