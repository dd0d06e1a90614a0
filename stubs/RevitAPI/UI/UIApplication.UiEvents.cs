// Stand-in for Revit's API (Autodesk.Revit.UI): the session's UI events and dockable panes on UIApplication
// (the document side of UIApplication is in DB/).
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    private readonly Dictionary<DockablePaneId, DockablePane> _dockablePanes = [];

    public event EventHandler<IdlingEventArgs>? Idling;
    public event EventHandler<ViewActivatedEventArgs>? ViewActivated;
    public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing;
    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentException.ThrowIfNullOrEmpty(title);
        ArgumentNullException.ThrowIfNull(provider);
        if (_dockablePanes.ContainsKey(id))
        {
            throw new Autodesk.Revit.Exceptions.ArgumentException($"A dockable pane with id {id.Guid} is already registered.");
        }
        // The host asks the provider for its content at registration.
        var data = new DockablePaneProviderData();
        provider.SetupDockablePane(data);
        _dockablePanes[id] = new DockablePane(id, title, data);
    }

    public DockablePane GetDockablePane(DockablePaneId id) =>
        _dockablePanes.TryGetValue(id, out var pane)
            ? pane
            : throw new Autodesk.Revit.Exceptions.InvalidObjectException($"No dockable pane with id {id.Guid} is registered.");

    /// <summary>The panes registered in this session, for the host's listing.</summary>
    internal IReadOnlyCollection<DockablePane> RegisteredPanes => _dockablePanes.Values;

    /// <summary>The host going idle: Idling with this session as sender.</summary>
    internal IdlingEventArgs RaiseIdling()
    {
        var args = new IdlingEventArgs();
        // Each add-in's handler runs as that add-in: ActiveAddInId names it while it runs.
        foreach (EventHandler<IdlingEventArgs> handler in Idling?.GetInvocationList() ?? [])
        {
            ActiveAddInId = _idlingOwners.GetValueOrDefault(handler);
            try { handler(this, args); }
            finally { ActiveAddInId = null; }
        }
        return args;
    }

    private readonly Dictionary<Delegate, AddInId> _idlingOwners = [];

    /// <summary>The add-in whose callback Revit runs now; null outside one.</summary>
    public AddInId? ActiveAddInId { get; private set; }

    /// <summary>An add-in's UIControlledApplication subscribes its Idling handler as that add-in's.</summary>
    internal void AddIdling(EventHandler<IdlingEventArgs> handler, AddInId owner)
    {
        Idling += handler;
        _idlingOwners[handler] = owner;
    }

    internal void RaiseViewActivated(ViewActivatedEventArgs args) => ViewActivated?.Invoke(this, args);

    internal void RaiseDialogBoxShowing(DialogBoxShowingEventArgs args) => DialogBoxShowing?.Invoke(this, args);

    internal void RaiseSelectionChanged(SelectionChangedEventArgs args) => SelectionChanged?.Invoke(this, args);
}
