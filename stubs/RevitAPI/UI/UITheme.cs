// Stand-in for Revit's API (Autodesk.Revit.UI): the host's UI themes.
namespace Autodesk.Revit.UI;

public enum UITheme
{
    Dark,
    Light,
}
