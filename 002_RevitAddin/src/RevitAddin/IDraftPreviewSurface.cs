using Microsoft.Web.WebView2.Wpf;

namespace RevitAddin;

/// <summary>
/// Where the Draft Preview shows its WebView2: a Revit view tab or a floating window of its own.
/// Closed is raised once the surface is gone, whoever closed it.
/// </summary>
internal interface IDraftPreviewSurface
{
    event Action? Closed;

    void Show(WebView2 view);

    void Close();
}
