// Stand-in for Revit's API (Autodesk.Revit.UI): a registered dockable pane, shown or hidden.
namespace Autodesk.Revit.UI;

public partial class DockablePane
{
    private bool _shown;

    internal DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
    {
        Id = id;
        _title = title;
        Data = data;
        _shown = data.VisibleByDefault;
    }

    private readonly string _title;

    public DockablePaneId Id { get; }

    /// <summary>What the provider handed the host at registration.</summary>
    internal DockablePaneProviderData Data { get; }

    public string GetTitle() => _title;

    public void Show() => _shown = true;

    public void Hide() => _shown = false;

    public bool IsShown() => _shown;
}
