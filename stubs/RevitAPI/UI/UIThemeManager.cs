// Stand-in for Revit's API (Autodesk.Revit.UI): the host's current UI theme (light unless the host stand-in switches it).
namespace Autodesk.Revit.UI;

public partial class UIThemeManager
{
    public static UITheme CurrentTheme { get; internal set; } = UITheme.Light;
}
