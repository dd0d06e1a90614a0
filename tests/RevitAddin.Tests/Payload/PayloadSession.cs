using System.Windows;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Loader;
using RevitAddin.Update;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>The payload's App is one per process: its tests run one at a time.</summary>
[CollectionDefinition(nameof(PayloadSession), DisableParallelization = true)]
public class PayloadSessionCollection;

/// <summary>
/// A Revit session as the loader hands it to a payload, without the loader's WPF ribbon and pane
/// (WPF does not run here): the stand-in host session, the loader's own event hub attached to it,
/// a ribbon that keeps what the payload binds and presses it as the loader's ribbon does, and the
/// loader's pane registered with the host.
/// </summary>
public sealed class PayloadSession : IPayloadHost, IDisposable
{
    private readonly RevitEventHub _hub = new();
    private readonly UIControlledApplication _controlled;

    public PayloadSession()
    {
        Ui = new UIApplication(new Application());
        _controlled = new UIControlledApplication(Ui, new AddInId(Guid.NewGuid()));
        _hub.Attach(_controlled);
        Ribbon = new BoundRibbon();
        Pane = new RegisteredPane(Ui);
        Logger = new LoggerConfiguration().WriteTo.Sink(LogLines).CreateLogger();
    }

    public UIApplication Ui { get; }
    public BoundRibbon Ribbon { get; }
    public RegisteredPane Pane { get; }
    public LogLines LogLines { get; } = new();

    public IRevitEvents Events => _hub;
    IRibbonHost IPayloadHost.Ribbon => Ribbon;
    IPaneHost IPayloadHost.Pane => Pane;
    public ILogger Logger { get; }
    public string InstallDirectory => AppContext.BaseDirectory;
    public string RevitVersion => "2025";
    public string RunningPayloadSha256 => "";
    public void OfferPayload(PayloadOffer offer) { }

    /// <summary>A new project document, made the active one as the host's "new" does.</summary>
    public Document NewDocument()
    {
        var document = Ui.Application.NewProjectDocument(UnitSystem.Metric);
        Ui.ActivateDocument(document);
        return document;
    }

    /// <summary>The loader's ribbon pressing a button: the bound command runs with the session.</summary>
    public (Result Result, string Message) Press(RibbonButton button)
    {
        var message = "";
        var result = Ribbon.Bound[button].Execute(new ExternalCommandData(Ui), ref message, new ElementSet());
        return (result, message);
    }

    public void Dispose() => _hub.Detach(_controlled);
}

public sealed class BoundRibbon : IRibbonHost
{
    public Dictionary<RibbonButton, IExternalCommand> Bound { get; } = [];
    public Dictionary<RibbonButton, bool> Enabled { get; } = [];
    public string? Pace { get; private set; }
    public Func<string, bool>? TryChangePace { get; private set; }

    public void Bind(RibbonButton button, IExternalCommand command) => Bound[button] = command;

    public void Update(RibbonButton button, string text, string toolTip, bool enabled, bool visible) => Enabled[button] = enabled;

    public void ShowWorking(RibbonButton button, bool working) { }

    public void BindUpdatePace(string selected, bool visible, Func<string, bool> tryChange)
    {
        Pace = selected;
        TryChangePace = tryChange;
    }

    /// <summary>What the loader does to a stopped payload's bindings.</summary>
    public void Unbind() => Bound.Clear();
}

public sealed class RegisteredPane : IPaneHost, IDockablePaneProvider
{
    public RegisteredPane(UIApplication ui) => ui.RegisterDockablePane(Id, RegisteredTitle, this);

    public DockablePaneId Id { get; } = new(Guid.NewGuid());
    public string RegisteredTitle => "Lanlafen AI";
    public int ContentSets { get; private set; }

    public void SetContent(FrameworkElement content) => ContentSets++;

    public void SetupDockablePane(DockablePaneProviderData data) => data.VisibleByDefault = false;
}

public sealed class LogLines : Serilog.Core.ILogEventSink
{
    public List<string> Lines { get; } = [];
    public void Emit(Serilog.Events.LogEvent logEvent) { lock (Lines) Lines.Add(logEvent.RenderMessage()); }
}
