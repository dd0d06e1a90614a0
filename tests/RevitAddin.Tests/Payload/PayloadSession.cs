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
/// (WPF does not run here): the stand-in host session, the loader's own event hub attached to it and
/// a ribbon that keeps what the payload binds and presses it as the loader's ribbon does. The
/// loader's pane is a WPF element (its content is one): no pane host can even be loaded on this
/// machine, so asking for it fails as it would in a session whose pane did not come up.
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
        Logger = new LoggerConfiguration().WriteTo.Sink(LogLines).CreateLogger();
    }

    public UIApplication Ui { get; }
    public BoundRibbon Ribbon { get; }
    public LogLines LogLines { get; } = new();

    public IRevitEvents Events => _hub;
    IRibbonHost IPayloadHost.Ribbon => Ribbon;
    IPaneHost IPayloadHost.Pane => throw new PlatformNotSupportedException("The loader's pane is WPF, which does not run here.");
    public ILogger Logger { get; }
    public string InstallDirectory => AppContext.BaseDirectory;
    public string RevitVersion => "2025";
    public string RunningPayloadSha256 => "";
    public void OfferPayload(PayloadOffer offer) { }

    /// <summary>
    /// Starts the payload on this session. Start fills the loader's pane last, and the pane cannot
    /// come up here: Start ends there, with everything beneath the pane started (the loader would
    /// log the failed start and stop the payload; the tests go on with what started).
    /// </summary>
    public void Start(IPayload payload) => Assert.Throws<PlatformNotSupportedException>(() => payload.Start(this));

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

    /// <summary>What the loader's ribbon does to a stopped payload's bindings: commands and pace go.</summary>
    public void Unbind()
    {
        Bound.Clear();
        Pace = null;
        TryChangePace = null;
    }
}

public sealed class LogLines : Serilog.Core.ILogEventSink
{
    public List<string> Lines { get; } = [];
    public void Emit(Serilog.Events.LogEvent logEvent) { lock (Lines) Lines.Add(logEvent.RenderMessage() + (logEvent.Exception is { } ex ? " !! " + ex : "")); }
}

/// <summary>
/// The host stand-in shows a task dialog by writing it to standard output: this keeps what is
/// written while in use and puts the previous writer back when done.
/// </summary>
public sealed class DialogOutput : TextWriter
{
    private readonly TextWriter _previous = Console.Out;
    private readonly Action<string> _seen;
    private readonly System.Text.StringBuilder _text = new();
    private readonly System.Text.StringBuilder _line = new();

    public DialogOutput(Action<string>? seen = null)
    {
        _seen = seen ?? (_ => { });
        Console.SetOut(this);
    }

    /// <summary>The lines that opened a task dialog.</summary>
    public List<string> Dialogs { get; } = [];

    /// <summary>Everything written, dialogs with their full text.</summary>
    public string Text { get { lock (_text) return _text.ToString(); } }

    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

    public override void Write(char value)
    {
        string line;
        lock (_text)
        {
            _text.Append(value);
            if (value != '\n') { _line.Append(value); return; }
            line = _line.ToString();
            _line.Clear();
            if (!line.StartsWith("[TaskDialog]", StringComparison.Ordinal)) return;
            Dialogs.Add(line);
        }
        _seen(line);
    }

    protected override void Dispose(bool disposing)
    {
        Console.SetOut(_previous);
        base.Dispose(disposing);
    }
}
