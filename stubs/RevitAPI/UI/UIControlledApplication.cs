// Stand-in for Revit's API (Autodesk.Revit.UI): what an external application is handed at startup: its id, the
// host's events, the ribbon and the dockable panes.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;
using AdWindows = global::Autodesk.Windows;

namespace Autodesk.Revit.UI;

public partial class UIControlledApplication
{
    /// <summary>The tab the host puts panels on when no tab is named.</summary>
    public const string AddInsTabName = "Add-Ins";

    private static readonly object RibbonGate = new();
    private static readonly Dictionary<string, List<RibbonPanel>> PanelsByTab = new(StringComparer.Ordinal);

    private readonly UIApplication _application;

    public UIControlledApplication(UIApplication application, AddInId activeAddInId)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        ActiveAddInId = activeAddInId ?? throw new ArgumentNullException(nameof(activeAddInId));
        ControlledApplication = new ControlledApplication(application.Application);
    }

    public AddInId ActiveAddInId { get; }

    public ControlledApplication ControlledApplication { get; }

    // The UI events are the session's own: a handler added here is the same one UIApplication raises.
    public event EventHandler<IdlingEventArgs>? Idling
    {
        add { if (value is not null) _application.AddIdling(value, ActiveAddInId); }
        remove => _application.Idling -= value;
    }

    public event EventHandler<ViewActivatedEventArgs>? ViewActivated
    {
        add => _application.ViewActivated += value;
        remove => _application.ViewActivated -= value;
    }

    public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing
    {
        add => _application.DialogBoxShowing += value;
        remove => _application.DialogBoxShowing -= value;
    }

    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged
    {
        add => _application.SelectionChanged += value;
        remove => _application.SelectionChanged -= value;
    }

    public void CreateRibbonTab(string tabName)
    {
        ArgumentException.ThrowIfNullOrEmpty(tabName);
        // Unlike Revit, which throws InvalidOperationException once add-ins have created its
        // maximum of 20 custom tabs, this stub sets no limit on the number of tabs.
        lock (RibbonGate)
        {
            var tabs = AdWindows.ComponentManager.Ribbon.Tabs;
            if (tabName == AddInsTabName || tabs.Any(tab => tab.Title == tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A ribbon tab named '{tabName}' already exists.");
            }
            tabs.Add(new AdWindows.RibbonTab { Id = tabName, Title = tabName });
            PanelsByTab[tabName] = [];
        }
    }

    public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(AddInsTabName, panelName);

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        ArgumentException.ThrowIfNullOrEmpty(tabName);
        ArgumentException.ThrowIfNullOrEmpty(panelName);
        lock (RibbonGate)
        {
            var tab = AdWindows.ComponentManager.Ribbon.Tabs.FirstOrDefault(candidate => candidate.Title == tabName);
            if (tab is null && tabName == AddInsTabName)
            {
                tab = new AdWindows.RibbonTab { Id = AddInsTabName, Title = AddInsTabName };
                AdWindows.ComponentManager.Ribbon.Tabs.Add(tab);
                PanelsByTab[AddInsTabName] = [];
            }
            if (tab is null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException($"There is no ribbon tab named '{tabName}'.");
            }
            var panels = PanelsByTab[tabName];
            if (panels.Any(panel => panel.Name == panelName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException(
                    $"The tab '{tabName}' already has a panel named '{panelName}'.");
            }
            var native = new AdWindows.RibbonPanel
            {
                Source = new AdWindows.RibbonPanelSource { Id = $"CustomCtrl_%{tabName}%{panelName}", Title = panelName },
            };
            tab.Panels.Add(native);
            var created = new RibbonPanel(tabName, panelName, native);
            panels.Add(created);
            return created;
        }
    }

    public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels(AddInsTabName);

    public List<RibbonPanel> GetRibbonPanels(string tabName)
    {
        lock (RibbonGate)
        {
            return PanelsByTab.TryGetValue(tabName, out var panels)
                ? [.. panels]
                : throw new Autodesk.Revit.Exceptions.ArgumentException($"There is no ribbon tab named '{tabName}'.");
        }
    }

    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
        _application.RegisterDockablePane(id, title, provider);
}
