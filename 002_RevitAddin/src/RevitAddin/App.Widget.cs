using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The pane's content: the widget and the parts it is handed (the bridge and its host-query
/// handlers, the project attacher, the family, preview, import, library and units handlers), built
/// at Start over the session's forward applier and coordinator. Everything but the widget is built,
/// joined and subscribed first; the widget (WPF) is built last, with the busy indicator that renders
/// on its dispatcher. Let go at Stop.
/// </summary>
public sealed partial class App
{
    /// <summary>Binds documents to their projects for the pane; null while the payload is stopped.</summary>
    internal static RevitProjectAttacher? ProjectAttacher { get; private set; }

    /// <summary>Answers the page's family, pick and drawing requests on Revit's turn; null while the payload is stopped.</summary>
    internal static RevitFamilyQueryHandler? FamilyQueries { get; private set; }

    /// <summary>Runs the pane's import on Revit's turn; null while the payload is stopped.</summary>
    internal static RevitImportTrigger? ImportTrigger { get; private set; }

    /// <summary>Posts the family library for the pane's session; null while the payload is stopped.</summary>
    internal static RevitFamilyLibrarySweep? FamilyLibrarySweep { get; private set; }

    private static HostBridge? _paneBridge;
    private static RevitFamilyTypePreviewHandler? _familyTypePreviews;
    private static RevitProjectUnitsPublisher? _projectUnitsPublisher;

    /// <summary>Lets the widget and the busy indicator go; set by <see cref="FillPane"/>.</summary>
    private static Action? _releasePane;

    /// <summary>Builds the parts the pane is handed; runs after StartReverse, which built the applier.</summary>
    private static void StartPaneParts(IPayloadHost host)
    {
        var log = Log.Logger;
        var coordinator = Coordinator!;
        var applier = ForwardApplier!;

        var attacher = new RevitProjectAttacher(() => CurrentServiceClient!,
            () => CurrentServiceBaseUrl ?? CurrentServiceClient?.ServiceKey ?? "", Ledger, log, InapplicableIntents);
        BindEvent(attacher, attacher.Bind);
        // A pass held because the document is not yet connected to its project asks the attacher again.
        applier.BindProjectConnectionRetry(attacher.ResumeProjectConnection);

        var familyQueries = new RevitFamilyQueryHandler(log);
        BindEvent(familyQueries, familyQueries.Bind);
        Resources.Add(familyQueries);
        // A drawing is created only over the design the session holds now, with the model settled,
        // nothing held and every human edit read (no design yet: the request names none current).
        familyQueries.DrawingActivity = () => new NativeDrawingActivity(
            RevitDrawingProvisioner.PublicationOf(coordinator.LatestSnapshot)!,
            Busy: Busy?.IsBusy == true,
            Held: CurrentNativeHold.IsHeld,
            HumanEditsUnread: CurrentDocument is { } document && ReadBaseline?.Undrained(RevitDocumentKeys.KeyFor(document, log)) == true
                              || CurrentReverseListener is { HasCapturedHumanEdits: true });

        var familyTypePreviews = new RevitFamilyTypePreviewHandler(log);
        BindEvent(familyTypePreviews, familyTypePreviews.Bind);

        var importTrigger = new RevitImportTrigger(() => CurrentServiceClient, () => CurrentDocument,
            new RevitImportPreBinder(coordinator, new RevitGlobalIdIndex(log), Ledger, log, ReadBaseline, TrackedFieldReader),
            log, coordinator,
            // A failed import is told to the pane as its native import issue, over the session's document.
            (sessionId, message) =>
            {
                if (CurrentDocument is { } document) ReportNativeImportIssue?.Invoke(document, sessionId, message, false);
            });
        BindEvent(importTrigger, importTrigger.Bind);

        var familyLibrarySweep = new RevitFamilyLibrarySweep(() => CurrentServiceClient!, () => CurrentDocument, log, new SystemClock(),
            continuationWaker: ContinuationWaker);
        BindEvent(familyLibrarySweep, familyLibrarySweep.Bind);
        Resources.Add(familyLibrarySweep);
        // A host read of the library (answered not_loaded when cut short) has the sweep post the complete one.
        familyQueries.OnFamilyLibraryQueried = familyLibrarySweep.RequestSeed;
        // A type measurement a write hold skipped is taken once writes are authorized again.
        RevitDocumentWriteGuard.WritesAuthorized += familyLibrarySweep.OnWritesAuthorized;
        Resources.Add(() => RevitDocumentWriteGuard.WritesAuthorized -= familyLibrarySweep.OnWritesAuthorized);
        // A changed library may hold the authored type of a door or window placed with a substitute:
        // the healer puts the owned ones back to it, and their re-typed fields are read back as own writes.
        var openingHealer = new RevitOpeningIdentityHealer(log, InapplicableIntents)
        {
            MayWrite = applier.NativeMetadataOwnership,
            DesignTypeAuthority = applier.DesignTypeAuthority,
            TrackedFieldsWritten = (document, ids) => RevitReverseReadBaselines.DeferReads(document, ReadBaseline!, ids, log),
            Healed = coordinator.ClearLibraryRowOfHealed,
            OnActed = applier.InvalidateReconcile,
        };
        familyLibrarySweep.OnLibraryChangedForDocument = openingHealer.Sweep;
        // Creates suspended for a family the library lacked are attempted again once it has changed.
        familyLibrarySweep.OnLibraryChanged = applier.RequestReattempt;

        var projectUnitsPublisher = new RevitProjectUnitsPublisher(() => CurrentServiceClient, () => CurrentDocument, log);
        BindEvent(projectUnitsPublisher, projectUnitsPublisher.Bind);
        Resources.Add(projectUnitsPublisher);

        // They subscribe for good, through a relay that Stop detaches (as the linked-model refresher does).
        var relay = new RelayedDocumentEvents(host.Events);
        attacher.Subscribe(relay);
        // The library sweep does not hear the changes a type measurement makes and rolls back (it would capture again).
        familyLibrarySweep.Subscribe(new RevitQuietMeasurementEvents(relay));
        projectUnitsPublisher.Subscribe(relay);
        Resources.Add(relay.Detach);

        // The host queries the bridge answers at once; the family handler's five kinds fall through
        // to its queue, every other host query gets the empty answer.
        _paneBridge = new HostBridge()
            .Register(new RevitHostInfoHandler(() => CurrentUiApp))
            .Register(new LibraryFamiliesQueryHandler(FamilyLibraryIndex))
            .Register(new LinkedContextRefreshQuery(() => CurrentReverseSession?.SessionId,
                () => CurrentLinkedContext?.RequestRefresh(onRequest: true)))
            .Register(new EmptyHostQueryFallback());
        ProjectAttacher = attacher;
        FamilyQueries = familyQueries;
        _familyTypePreviews = familyTypePreviews;
        ImportTrigger = importTrigger;
        FamilyLibrarySweep = familyLibrarySweep;
        _projectUnitsPublisher = projectUnitsPublisher;
    }

    private static void BindEvent(IExternalEventHandler handler, Action<ExternalEvent> bind)
    {
        var externalEvent = ExternalEvent.Create(handler);
        Resources.Add(externalEvent);
        bind(externalEvent);
    }

    /// <summary>
    /// The widget goes into the loader's pane, and the busy indicator (with the Pause/Stop strip in
    /// its progress window) starts on the widget's dispatcher.
    /// </summary>
    static partial void FillPane(IPaneHost pane)
    {
        var coordinator = Coordinator!;
        var guard = CurrentGuard!;
        var widget = new WidgetDockablePane(_paneBridge!, Log.Logger, ForwardApplier!, coordinator, FamilyQueries!,
            _familyTypePreviews!, Ledger, ImportTrigger!, ProjectAttacher!, FamilyLibrarySweep!, _projectUnitsPublisher!);
        pane.SetContent(widget.Root);
        var window = new OperationProgressWindow(new OperationControlStrip(guard, coordinator.PendingCount, HardStop,
            OperationConfirmationDialog.Confirm, () => Busy?.IsBusy == true,
            attention: PaneAttention));
        var busy = new RevitBusyIndicator(Busy!, coordinator.PendingCount, Host!.Ribbon, () => guard.State,
            pane.RegisteredTitle, Log.Logger, widget.Root.Dispatcher, window, halt: () => guard.Halt,
            updateInProgress: HeldUpdateWaits,
            needsAttention: () => PaneAttention() is not null);
        busy.Start();
        _releasePane = () =>
        {
            busy.Dispose();
            // Closing the window disposes the strip.
            window.Close();
            widget.Dispose();
        };
    }

    /// <summary>The attention banner's sentence: what holds the model now (null while nothing does); Pause/Stop are not live for it.</summary>
    internal static string? PaneAttention() => CurrentNativeHold.AttentionText(false);

    /// <summary>A design waits on a hold: the busy indicator shows it as an update in progress that needs attention.</summary>
    internal static bool HeldUpdateWaits() => CurrentNativeHold.IsHeld && Coordinator?.PendingCount() > 0;

    /// <summary>The widget and the busy indicator go first; the parts they were handed go with the payload's resources.</summary>
    private static void ReleasePane()
    {
        _releasePane?.Invoke();
        _releasePane = null;
        ProjectAttacher = null;
        FamilyQueries = null;
        _paneBridge = null;
        _familyTypePreviews = null;
        ImportTrigger = null;
        FamilyLibrarySweep = null;
        _projectUnitsPublisher = null;
    }
}
