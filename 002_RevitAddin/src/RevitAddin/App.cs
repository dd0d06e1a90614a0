using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The payload's entry: the loader creates it by name and runs it as <see cref="IPayload"/>.
/// Start binds the loader's ribbon buttons to this payload's commands, fills the loader's pane and
/// forwards the loader's Revit events to whatever the pane registered; Stop lets go of all of it.
/// The rest of the add-in reaches the session through the static members.
/// </summary>
/// <remarks>
/// Parts of the session that rest on other areas (the operation guard, the project binding, the
/// service session, the family library, feedback, the pane's content) live in the other App.*.cs
/// files; each adds its buttons through its own Bind* part below.
/// </remarks>
public sealed partial class App : IPayload
{
    private const string ProductName = "Lanlafen AI";

    /// <summary>Commands this payload started that have not yet returned.</summary>
    private static int _runningCommands;

    private static UpdatePacePreference? _pace;

    private static ILogger? _hostLog;

    /// <summary>Removes the written-level updater registered at the first idle; null until then and after Stop.</summary>
    private static Action? _unregisterWrittenLevel;

    /// <summary>The recent log events of this session, which a feedback report carries.</summary>
    internal static RecentItems<Serilog.Events.LogEvent> FeedbackLog { get; } = new(500);

    private IPayloadHost? _host;

    /// <summary>The loader's surface while the payload runs; null before Start and after Stop.</summary>
    public static IPayloadHost? Host { get; private set; }

    /// <summary>The pane the loader registered; its Id is what Revit shows.</summary>
    public static IPaneHost PaneHost =>
        Host?.Pane ?? throw new InvalidOperationException($"{ProductName} is not started.");

    /// <summary>The Revit session, as the last command or event handed it over.</summary>
    public static UIApplication? CurrentUiApp { get; set; }

    /// <summary>Revit's main window, the owner of the windows the add-in opens; zero until known.</summary>
    public static nint RevitMainWindowHandle { get; set; }

    /// <summary>The document the pane's session is bound to (see <see cref="PublishSessionDocument"/>).</summary>
    public static Document? CurrentDocument { get; private set; }

    /// <summary>The host's version as the loader printed it; empty before Start.</summary>
    public static string RevitVersion { get; private set; } = "";

    /// <summary>Set by the test harness for a verifier run, never by the installer or the user.</summary>
    public static bool VerifierModeEnabled { get; } =
        ClientIdentity.IsVerifier(Environment.GetEnvironmentVariable(ClientIdentity.VerifierEnvVar));

    /// <summary>The product tour waits here until it is requested and the page listens.</summary>
    public static PendingWidgetPush ProductTourPush { get; private set; } = new();

    /// <summary>The newest pane's product-tour post; null while no pane listens.</summary>
    public static Action? PostProductTourToWidget { get; set; }

    // One slot each: the newest pane's InitializeAsync replaces the handler of the pane before it.
    public static EventHandler<DocumentOpenedEventArgs>? PaneDocumentOpened { get; set; }
    public static Action<Document>? PaneDocumentClosing { get; set; }
    public static EventHandler<SelectionChangedEventArgs>? PaneSelectionChanged { get; set; }
    public static EventHandler<ViewActivatedEventArgs>? PaneViewActivated { get; set; }

    /// <summary>The pace the ribbon's Pace selector chose, as the apply passes use it.</summary>
    public static UpdatePaceProfile CurrentUpdatePaceProfile =>
        UpdatePaceProfile.For(_pace?.Current ?? UpdatePace.Balanced);

    /// <summary>How long one apply pass may hold Revit: the chosen pace's work share.</summary>
    public static TimeSpan MaxApplyPassDuration => CurrentUpdatePaceProfile.WorkDuration;

    /// <summary>True once every command this payload started has returned.</summary>
    public bool IsIdle => Volatile.Read(ref _runningCommands) == 0;

    /// <summary>The commit this build was made from, as the build stamped it into its version.</summary>
    public string SourceCommit => BuildProvenance.ParseGitSha(InformationalVersion(typeof(App)));

    public string Label => ProductName;

    public void Start(IPayloadHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        Host = host;
        RevitVersion = host.RevitVersion;
        ProductTourPush = new PendingWidgetPush();
        // The payload's own log goes to the host's log and into the recent events a feedback
        // report carries.
        _hostLog = Log.Logger;
        Log.Logger = FeedbackLogSink.Wrap(host.Logger, FeedbackLog);
        StartSessionState();
        StartReverse(host);
        StartLinkedContext(host);

        var commands = new Dictionary<RibbonButton, IExternalCommand>
        {
            [RibbonButton.Cowork] = new OpenPanelCommand(),
            [RibbonButton.DeleteViews] = new DeleteFennoRaViewsCommand(),
            [RibbonButton.About] = new AboutCommand(),
            [RibbonButton.ProductTour] = new ProductTourCommand(),
        };
        BindOperationCommands(commands);
        BindProjectCommands(commands);
        BindFamilyLibraryCommands(commands);
        StartFamilyLibraries();
        BindFeedbackCommands(commands);
        foreach (var (button, command) in commands)
        {
            host.Ribbon.Bind(button, new TrackedCommand(command));
            host.Ribbon.Update(button, ButtonText(button), ButtonToolTip(button), enabled: true, visible: true);
        }
        // Disconnect follows the session's binding from the start (none yet): the loader builds it disabled.
        RefreshDisconnectButton(CurrentBinding);

        BindUpdatePace(host);

        var events = host.Events;
        events.Idling += OnIdling;
        events.DocumentOpened += OnDocumentOpened;
        events.DocumentCreated += OnDocumentCreated;
        events.DocumentClosing += OnDocumentClosing;
        events.DocumentClosed += OnDocumentClosed;
        events.DocumentChanged += OnDocumentChanged;
        events.DocumentSaved += OnDocumentSaved;
        events.DocumentSavedAs += OnDocumentSavedAs;
        events.ViewActivated += OnViewActivated;
        events.SelectionChanged += OnSelectionChanged;
        events.DialogBoxShowing += OnDialogBoxShowing;
        events.DocumentWorksharingEnabled += OnWorksharingEnabled;
        events.DocumentSynchronizingWithCentral += OnSynchronizingWithCentral;
        StartPaneParts(host);
        // The pane (WPF) is built last, over everything above: where WPF does not run, Start ends here.
        FillPane(host.Pane);
        host.Logger.Information("[app] {Label} {Commit} started: {Count} ribbon commands bound", Label, SourceCommit, commands.Count);
    }

    public void Stop()
    {
        if (_host is not { } host) return;
        var events = host.Events;
        events.Idling -= OnIdling;
        events.DocumentOpened -= OnDocumentOpened;
        events.DocumentCreated -= OnDocumentCreated;
        events.DocumentClosing -= OnDocumentClosing;
        events.DocumentClosed -= OnDocumentClosed;
        events.DocumentChanged -= OnDocumentChanged;
        events.DocumentSaved -= OnDocumentSaved;
        events.DocumentSavedAs -= OnDocumentSavedAs;
        events.ViewActivated -= OnViewActivated;
        events.SelectionChanged -= OnSelectionChanged;
        events.DialogBoxShowing -= OnDialogBoxShowing;
        events.DocumentWorksharingEnabled -= OnWorksharingEnabled;
        events.DocumentSynchronizingWithCentral -= OnSynchronizingWithCentral;

        // The loader takes the pane's content back itself once Stop returns.
        ReleasePane();
        StopReverse(host);
        ReleaseSession();
        StopSessionState();
        PostProductTourToWidget = null;
        PaneDocumentOpened = null;
        PaneDocumentClosing = null;
        PaneSelectionChanged = null;
        PaneViewActivated = null;
        CurrentDocument = null;
        CurrentUiApp = null;
        _unregisterWrittenLevel?.Invoke();
        _unregisterWrittenLevel = null;
        _pace = null;
        host.Logger.Information("[app] {Label} stopped; {Running} command(s) still running", Label, Volatile.Read(ref _runningCommands));
        (Log.Logger as IDisposable)?.Dispose();
        Log.Logger = _hostLog ?? Log.Logger;
        _hostLog = null;
        Host = null;
        _host = null;
    }

    // Each part adds the commands that rest on its area; a part not in the build binds nothing.
    static partial void BindOperationCommands(Dictionary<RibbonButton, IExternalCommand> commands);
    static partial void BindProjectCommands(Dictionary<RibbonButton, IExternalCommand> commands);
    static partial void BindFamilyLibraryCommands(Dictionary<RibbonButton, IExternalCommand> commands);
    static partial void BindFeedbackCommands(Dictionary<RibbonButton, IExternalCommand> commands);
    static partial void FillPane(IPaneHost pane);
    static partial void ReleaseSession();
    static partial void StartReverse(IPayloadHost host);
    static partial void StopReverse(IPayloadHost host);
    static partial void OnSessionIdling(UIApplication app);
    static partial void OnSessionDocumentChanged(DocumentChangedEventArgs e);
    static partial void OnSessionDialogBoxShowing(DialogBoxShowingEventArgs e);

    /// <summary>The bound buttons are enabled (Disconnect while a project is bound); each keeps the text the loader gave it.</summary>
    private static string ButtonText(RibbonButton button) => button switch
    {
        RibbonButton.Cowork => "Open\nLanlafen AI",
        RibbonButton.DeleteViews => "Delete AI Views",
        RibbonButton.Pause => "Pause",
        RibbonButton.Terminate => "Stop",
        RibbonButton.Disconnect => "Disconnect Project",
        RibbonButton.AddFamilyLibrary => "Add Family\nLibrary",
        RibbonButton.About => "About",
        RibbonButton.ProductTour => "Walkthrough",
        RibbonButton.Feedback => "Send Feedback",
        _ => button.ToString(),
    };

    private static string ButtonToolTip(RibbonButton button) => button switch
    {
        RibbonButton.Cowork => "Opens the Lanlafen AI panel.",
        RibbonButton.DeleteViews => "Delete all views provisioned by Lanlafen AI.",
        RibbonButton.Pause => "Pause Revit updates.",
        RibbonButton.Terminate => "Stop Revit updates.",
        RibbonButton.Disconnect => "Disconnect this project from Lanlafen AI. Save the project to keep it disconnected.",
        RibbonButton.AddFamilyLibrary => "Add a folder of Revit families to the libraries Lanlafen AI loads families from.",
        RibbonButton.About => "Show which Lanlafen AI build is running.",
        RibbonButton.ProductTour => "Opens the Lanlafen AI walkthrough in the Lanlafen AI pane.",
        RibbonButton.Feedback => "Tell the Lanlafen AI team what went wrong or what you need.",
        _ => "",
    };

    /// <summary>
    /// The ribbon's Pace selector: the saved pace at start, and every later choice the selector
    /// makes is used from then on (and saved when it is a verified pace).
    /// </summary>
    private static void BindUpdatePace(IPayloadHost host)
    {
        var pace = new UpdatePacePreference(UpdatePacePreference.UserPath);
        var starting = pace.Start(UpdatePaceOptions.ChatOnlyOffered());
        _pace = pace;
        host.Ribbon.BindUpdatePace(starting.ToString(), visible: true, name =>
        {
            if (!UpdatePacePreference.TryParse(name, UpdatePaceOptions.ChatOnlyOffered(), out var chosen)) return false;
            pace.Select(chosen);
            if (ContinuationWaker is { } waker) waker.Gap = CurrentUpdatePaceProfile.ContinuationGap;
            return true;
        });
        pace.Bound(starting);
        if (ContinuationWaker is { } started) started.Gap = CurrentUpdatePaceProfile.ContinuationGap;
    }

    /// <summary>The informational version of the assembly that defines <paramref name="type"/>.</summary>
    public static string? InformationalVersion(Type type) =>
        type.Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    /// <summary>
    /// Publishes the document the pane's session now reads from (null: none): the constraint ledger selects its key,
    /// a switch drops what another document reported, and creates are kept to it.
    /// </summary>
    public static void PublishSessionDocument(Document? document)
    {
        var switched = !Equals(document, CurrentDocument);
        CurrentDocument = document;
        Constraints?.SelectDocument(RevitDocumentKeys.ConstraintKeyFor(document, Log.Logger));
        // Captures another document reported cannot be read in this one.
        if (switched) CurrentReverseListener?.DiscardPendingIds("the session switched document");
        // Creates are kept to the session's document, and wait there for its project stamp.
        if (document is not null) Coordinator?.SetHomeDocumentKey(RevitDocumentKeys.KeyFor(document, Log.Logger));
    }

    /// <summary>
    /// Asks for the product tour: the page shows it at once when it listens, otherwise when it next
    /// declares that it does.
    /// </summary>
    public static void RequestProductTour()
    {
        if (ProductTourPush.Request()) PostProductTourToWidget?.Invoke();
    }

    /// <summary>
    /// The document a command or applier works on: the session's document while it is still open,
    /// otherwise the active one.
    /// </summary>
    public static Document? ResolveActiveDocument(UIApplication app) =>
        CurrentDocument is { IsValidObject: true } current ? current : app.ActiveUIDocument?.Document;

    /// <summary>
    /// Nudges Revit's message loop so work queued for the next idle runs now rather than at the
    /// next user input. Without a known main window there is nothing to nudge.
    /// </summary>
    public static void WakeRevitMessageLoop()
    {
        var window = RevitMainWindowHandle;
        if (window == IntPtr.Zero || !OperatingSystem.IsWindows()) return;
        PostMessage(window, WmNull, IntPtr.Zero, IntPtr.Zero);
    }

    private const uint WmNull = 0x0000;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        if (sender is UIApplication app)
        {
            CurrentUiApp = app;
            // The loader's IPayloadHost names no add-in; Revit's application names it at idling.
            _unregisterWrittenLevel ??= new FennoRaWrittenLevelUpdater(app.ActiveAddInId, Log.Logger).Register();
            OnSessionIdling(app);
        }
    }

    private static void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
    {
        RevitDocumentArrival.Opened(e.Document);
        PaneDocumentOpened?.Invoke(sender, e);
    }

    private static void OnDocumentCreated(object? sender, DocumentCreatedEventArgs e)
    {
        RevitDocumentArrival.Created(e.Document);
        Log.Debug("[app] document created: {Title}", e.Document.Title);
    }

    private static void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        // What a person changed in it and the drain has not posted yet goes out while it can still be read.
        CurrentReverseListener?.DrainBeforeTheDocumentCloses(e.Document);
        PaneDocumentClosing?.Invoke(e.Document);
        // The session's document is gone once it closes; nothing may read through it afterwards.
        if (ReferenceEquals(e.Document, CurrentDocument)) CurrentDocument = null;
        // What was read back or written in it is dropped when the close succeeds, so a reopened
        // copy loads the last-write records saved in its elements.
        ReadBaseline?.BeginClose(e.DocumentId, RevitDocumentKeys.KeyFor(e.Document, Log.Logger));
        Constraints?.BeginClose(e.DocumentId, RevitDocumentKeys.ConstraintKeyFor(e.Document, Log.Logger));
    }

    private static void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        Log.Debug("[app] document closed: {Id}", e.DocumentId);
        ReadBaseline?.CompleteClose(e.DocumentId, e.Status == RevitAPIEventStatus.Succeeded);
        Constraints?.CompleteClose(e.DocumentId, e.Status == RevitAPIEventStatus.Succeeded);
    }

    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        RevitDocumentWriteGuard.Observe(e);
        OnSessionDocumentChanged(e);
    }

    private static void OnDocumentSaved(object? sender, DocumentSavedEventArgs e) =>
        CaptureDocumentSavedState(e.Document, e.Status == RevitAPIEventStatus.Succeeded, fennoRaApplied: false, settledAfterSave: SettledAfterSave(e.Document, e.Status));

    private static void OnDocumentSavedAs(object? sender, DocumentSavedAsEventArgs e) =>
        CaptureDocumentSavedState(e.Document, e.Status == RevitAPIEventStatus.Succeeded, fennoRaApplied: false, settledAfterSave: SettledAfterSave(e.Document, e.Status));

    /// <summary>After this file's own save lands, the forward applier settles the checkpoint it still owes.</summary>
    private static bool SettledAfterSave(Document document, RevitAPIEventStatus status) =>
        status == RevitAPIEventStatus.Succeeded && ForwardApplier?.SettleOwedCheckpointAfterSave(document, CurrentUpdatePaceProfile.Unverified) == true;

    private static void OnViewActivated(object? sender, ViewActivatedEventArgs e) => PaneViewActivated?.Invoke(sender, e);

    private static void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => PaneSelectionChanged?.Invoke(sender, e);

    private static void OnDialogBoxShowing(object? sender, DialogBoxShowingEventArgs e) => OnSessionDialogBoxShowing(e);

    private static void OnWorksharingEnabled(object? sender, DocumentWorksharingEnabledEventArgs e) =>
        Log.Information("[app] worksharing enabled in {Title}", e.GetDocument().Title);

    private static void OnSynchronizingWithCentral(object? sender, DocumentSynchronizingWithCentralEventArgs e) =>
        Log.Information("[app] {Title} synchronizing with central", e.Document.Title);

    /// <summary>
    /// What the loader's ribbon runs for a bound button: the payload's command, counted while it
    /// runs so <see cref="IsIdle"/> can say when every command has returned.
    /// </summary>
    private sealed class TrackedCommand(IExternalCommand inner) : IExternalCommand
    {
        public IExternalCommand Inner => inner;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Interlocked.Increment(ref _runningCommands);
            try
            {
                CurrentUiApp = commandData.Application;
                // A command's exception is the command's failure: Revit shows the message.
                try { return inner.Execute(commandData, ref message, elements); }
                catch (Exception ex)
                {
                    Log.Error(ex, "[app] {Command} failed", inner.GetType().Name);
                    message = ex.Message;
                    return Result.Failed;
                }
            }
            finally
            {
                Interlocked.Decrement(ref _runningCommands);
            }
        }
    }
}
