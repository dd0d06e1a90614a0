using System;

namespace RevitAddin.Loader;

/// <summary>
/// Revit's UI theme, read by calling through to the host.
///
/// WPF cannot see this anywhere in the process: there is no property that changes and no event
/// for it. The only route is to ask <c>UIThemeManager.CurrentTheme</c>.
/// </summary>
internal static class RevitUiThemeQuery
{
    /// <summary>
    /// True exactly when Revit's theme is Light; false means "paint dark".
    ///
    /// Any failure to read the theme also answers false: a mark seen against the wrong surface
    /// once is a nuisance, and losing the whole ribbon icon to it would be a regression.
    /// </summary>
    public static bool IsLight()
    {
        try
        {
            // Only Light answers true. Every other theme value is painted dark, the same as a
            // failed read.
            return Autodesk.Revit.UI.UIThemeManager.CurrentTheme is Autodesk.Revit.UI.UITheme.Light;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
