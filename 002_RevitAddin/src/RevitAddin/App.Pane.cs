using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// What the pane reads and calls on the session: the inferred-connections overlay, the forward
/// model state a project switch resets, the sync stops and resumes the attacher and the pane ask
/// for, the stored-project delivery hold, the reports of holds and unsent edits to the service, and
/// the verifier's hold on the pane's attach.
/// </summary>
public sealed partial class App
{
    /// <summary>The inferred-connections selection and toggles; null while the payload is stopped.</summary>
    public static InferredConnectionsController? InferredConnections { get; private set; }

    /// <summary>Draws the inferred connections on the Revit thread; null while the payload is stopped.</summary>
    internal static RevitInferredConnectionsApplier? InferredConnectionsApplier { get; private set; }

    /// <summary>The session's forward applier, as the pane's session composition set it; null while none runs.</summary>
    internal static RevitForwardApplier? ForwardApplier { get; set; }

    /// <summary>
    /// Holds the pane's attach while a verifier bootstrap chooses the document's project; open
    /// (admitting every attach) unless a bootstrap holds it.
    /// </summary>
    public static PaneAttachHold PaneAttachHold { get; private set; } = new();

    /// <summary>Where a Revit dialog that holds queued changes is shown; the newest pane fills it.</summary>
    internal static Action<RevitDialogBlockNotice?>? ReportRevitDialogBlock { get; set; }

    /// <summary>Told once per session that human edits are retained and nothing retried them; the newest pane fills it.</summary>
    internal static Action<int>? RetainedEditsWaiting { get; set; }

    /// <summary>
    /// True while the session's document has stored Lanlafen AI state that cannot be read: human
    /// edits are then held back (the sender's delivery hold) until recovery gives them a destination.
    /// </summary>
    internal static bool StoredProjectDeliveryHeld { get; private set; }

    private static readonly NativeHoldReportGate NativeHoldReports = new();
    private static readonly UnsentHumanEditsReportGate UnsentHumanEditsReports = new();

    /// <summary>Environment switch of a verifier run: set, the pane stays off (API-only run).</summary>
    public const string VerifierWidgetEnvVar = "FENNORA_VERIFIER_WIDGET";

    /// <summary>Environment variable naming the account a verifier run signs the page in with.</summary>
    public const string VerifierLoginEmailEnvVar = "FENNORA_VERIFIER_LOGIN_EMAIL";

    /// <summary>False only in a verifier run that turned the pane off (API-only).</summary>
    public static bool ShouldInitializeWidgetPane =>
        !VerifierModeEnabled || Environment.GetEnvironmentVariable(VerifierWidgetEnvVar) is null;

    /// <summary>The account a verifier run signs in with; null outside a verifier run.</summary>
    public static string? VerifierAutoLoginEmail =>
        VerifierModeEnabled && Environment.GetEnvironmentVariable(VerifierLoginEmailEnvVar) is { Length: > 0 } email
            ? email.Trim()
            : null;

    /// <summary>The widget session a verifier run drives; null outside one or once retired.</summary>
    internal static (string SessionId, string SessionToken, string? ProjectId)? VerifierSession { get; private set; }

    static partial void StartPaneSession()
    {
        InferredConnections = new InferredConnectionsController();
        InferredConnectionsApplier = new RevitInferredConnectionsApplier(InferredConnections, Ledger,
            new RevitGlobalIdIndex(Log.Logger), new RevitOverlay(Log.Logger), Log.Logger, Resources);
        PaneAttachHold = new PaneAttachHold();
        // While a dialog holds Revit's thread only another thread can see it: the watch is polled here.
        _dialogNoticePoll = new System.Threading.Timer(_ => DialogWatch.UpdateNotice(RevitDialogBlockWatch.NoticeThreshold,
            Coordinator?.PendingCount() ?? 0, PublishRevitDialog), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private static System.Threading.Timer? _dialogNoticePoll;

    /// <summary>Revit shows a dialog: the watch times it from here, with what is queued now.</summary>
    static partial void OnSessionDialogBoxShowing(DialogBoxShowingEventArgs e) =>
        DialogWatch.Shown(e.DialogId, Coordinator?.PendingCount() ?? 0, RevitDialogShown.Read(e).Message);

    /// <summary>Revit is idle again: the dialog it waited on is closed, and a notice shown for it is cleared.</summary>
    static partial void OnSessionIdling(UIApplication app)
    {
        LogDialogClosed(DialogWatch.ApiThreadReturned(), "the user's turn");
    }

    /// <summary>A dialog's notice raised or cleared: the pane shows it, and the open dialog stands in the native hold and its report to the service.</summary>
    private static void PublishRevitDialog(RevitDialogBlockNotice? notice)
    {
        ReportRevitDialogBlock?.Invoke(notice);
        var state = CurrentNativeHold with { RevitDialog = notice };
        PublishNativeHold(state);
        ReportNativeHoldToService(state);
    }

    static partial void StopPaneSession()
    {
        _dialogNoticePoll?.Dispose();
        _dialogNoticePoll = null;
        InferredConnectionsApplier = null;
        InferredConnections = null;
        ReportRevitDialogBlock = null;
        RetainedEditsWaiting = null;
        StoredProjectDeliveryHeld = false;
        VerifierSession = null;
        NativeHoldReports.Reset();
        UnsentHumanEditsReports.Reset();
    }

    /// <summary>
    /// Forgets the forward model state of the session (what was applied and bound, the model
    /// groups received), so the next document's or project's snapshot is applied as new rather
    /// than skipped as a regression.
    /// </summary>
    public static void ResetSessionModelState()
    {
        ForwardApplier?.ResetModelState();
        LatestModelGroups = ModelGroupReceipts.None;
        Log.Information("[session] forward model state reset");
    }

    /// <summary>
    /// Stops syncing the document with <paramref name="documentKey"/>: its remembered project is
    /// forgotten, and when the live session is over that document, the session ends and its queued
    /// sends are dropped.
    /// </summary>
    public static void StopSyncingProject(string? documentKey)
    {
        if (string.IsNullOrEmpty(documentKey)) return;
        ProjectMemory.Forget(documentKey);
        if (CurrentReverseSession is { SessionDocument: Document sessionDocument } session
            && sessionDocument.IsValidObject
            && string.Equals(RevitDocumentKeys.KeyFor(sessionDocument, Log.Logger), documentKey, StringComparison.Ordinal))
        {
            CurrentReverseSession = null;
            var dropped = CurrentSender?.DiscardQueued("the document stopped syncing with its Lanlafen AI project") ?? 0;
            Log.Information("[session] stopped syncing {Key} (session {Session}; {Dropped} queued send(s) dropped)",
                documentKey, session.SessionId, dropped);
            return;
        }
        Log.Information("[session] stopped syncing {Key}", documentKey);
    }

    /// <summary>A claim the service accepted lifted the hold on <paramref name="document"/>: what waited runs now.</summary>
    public static void ResumeSyncAfterClaim(Document document, string projectId)
    {
        Log.Information("[session] '{Title}' holds project {Project} again; resuming sync", document.Title, projectId);
        CurrentSender?.ResendRetained();
        RequestForwardApplyIfPending?.Invoke();
    }

    /// <summary>A disconnected document was bound again: the session's model is read and applied now.</summary>
    public static void ResumeSyncAfterReconnect(string documentTitle, string projectId)
    {
        Log.Information("[session] '{Title}' reconnected to project {Project}; resuming sync", documentTitle, projectId);
        if (ForwardCatchUp is { } catchUp)
            _ = catchUp().ContinueWith(t => Log.Warning(t.Exception, "[session] reconnect catch-up failed"),
                TaskContinuationOptions.OnlyOnFaulted);
        RequestForwardApplyIfPending?.Invoke();
    }

    /// <summary>
    /// The stored-project hold of <paramref name="document"/> as read now: while the session's
    /// document has unreadable stored state, human edits are held; a recovered document lifts the
    /// hold and what was retained is resent.
    /// </summary>
    public static void RefreshStoredProjectDeliveryHold(Document document, StoredProjectProblem? problem)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (CurrentDocument is { } current && !ReferenceEquals(current, document)) return;
        var held = problem is not null;
        if (held == StoredProjectDeliveryHeld) return;
        StoredProjectDeliveryHeld = held;
        if (held)
        {
            Log.Warning("[session] '{Title}': {Problem}; its edits are held", document.Title, problem!.Summary);
            return;
        }
        Log.Information("[session] '{Title}': its stored Lanlafen AI state reads again; held edits are resent", document.Title);
        CurrentSender?.ResendRetained();
    }

    /// <summary>
    /// A session report for a document whose stored state cannot be read: nothing is stamped by the
    /// report. Only the document's stored-state recovery (a fresh-project import the user asked for)
    /// claims the document for that project, and the binding is held for the import to write.
    /// False when the document's stored state reads (the ordinary attach runs).
    /// </summary>
    internal static bool ServiceStoredProjectSession(Document? document, string projectId,
        Func<HostDocumentClaimVerdict> claim, Func<ProjectBindingData> binding, ILogger log)
    {
        if (document is null || RevitStoredProjectRecovery.ReadProblem(document) is not { } problem) return false;
        var key = RevitDocumentKeys.KeyFor(document, log);
        var request = ReconnectRequested;
        if (request is { RecoversStoredState: true } && request.Names(key) && request.RecoveryProjectId is null
            && !string.Equals(projectId, request.ProjectId, StringComparison.Ordinal))
            ReconnectRequested = request = request with { RecoveryProjectId = projectId };
        if (request is not { RecoversStoredState: true } || !request.Admits(key, projectId))
        {
            log.Warning("project-attach: '{Title}': {Problem}; the session on {Project} binds nothing", document.Title,
                problem.Summary, projectId);
            CurrentBinding = null;
            RefreshDisconnectButton(null);
            return true;
        }
        var verdict = claim();
        CurrentBinding = verdict == HostDocumentClaimVerdict.Accepted ? binding() : null;
        log.Information("project-attach: '{Title}' recovers its stored state into project {Project}: claim {Verdict}",
            document.Title, projectId, verdict);
        return true;
    }

    /// <summary>
    /// The widget asked to open a Lanlafen AI project in Revit: a new project document from Revit's
    /// default template, saved under the project's name in the user's Lanlafen AI folder, opened and
    /// made active, and remembered as that project's document so the pane attaches it.
    /// </summary>
    public static void OpenCloudProject(UIApplication app, string projectId, string? projectName)
    {
        ArgumentNullException.ThrowIfNull(app);
        var template = app.Application.DefaultProjectTemplate;
        if (string.IsNullOrWhiteSpace(template) || !File.Exists(template))
            throw new InvalidOperationException(OpenProjectRequest.NoDefaultTemplate(template));
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lanlafen AI");
        Directory.CreateDirectory(folder);
        var fileName = OpenProjectRequest.SuggestedFileName(projectName ?? string.Empty);
        var path = Path.Combine(folder, fileName);
        // An existing file is never overwritten: the next free "name (n).rvt" is used.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)} ({n}).rvt");
        var created = app.Application.NewProjectDocument(template);
        created.SaveAs(path);
        created.Close(false);
        var document = app.OpenAndActivateDocument(path).Document;
        ProjectMemory.Remember(RevitDocumentKeys.KeyFor(document, Log.Logger), projectId);
        Log.Information("[project] opened project {Project} as '{Path}'", projectId, path);
        RequestPaneSwitchProject?.Invoke(document);
    }

    /// <summary>Reports the native hold to the live session once per distinct state.</summary>
    private static void SendNativeHold(NativeHoldState state)
    {
        if (CurrentReverseSession is not { } session || NativeHoldReports.Next(session.SessionId, state) is not { } due) return;
        Send(session, "native hold", due.Report());
    }

    internal static void ForgetNativeHoldReports() => NativeHoldReports.Reset();

    /// <summary>
    /// Tells the live session whether human edits are still unsent here (queued or retained),
    /// once per session and again whenever the answer changes.
    /// </summary>
    public static void ReportUnsentHumanEditsToService()
    {
        if (CurrentReverseSession is not { } session) return;
        var unsent = CurrentSender?.HasUnsentHuman ?? false;
        if (!UnsentHumanEditsReports.ShouldReport(session.SessionId, unsent)) return;
        Send(session, "unsent human edits", new HostUnsentHumanEditsEvent
        {
            Actor = "automation",
            Payload = new HostUnsentHumanEditsPayload { Unsent = unsent },
        }, () => UnsentHumanEditsReports.MarkDelivered(session.SessionId, unsent));
    }

    internal static void ForgetUnsentHumanEditsReports() => UnsentHumanEditsReports.Reset();

    private static void Send(ReverseSession session, string what, IEvent report, Action? delivered = null)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var result = await session.Client.SendAsync(session.SessionId, session.SessionToken, report, timeout.Token)
                    .ConfigureAwait(false);
                if (result.Outcome == SendOutcome.Delivered) delivered?.Invoke();
                else Log.Warning("[session] the service did not take the {What} report: {Result}", what, result);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[session] the {What} report could not be sent", what);
            }
        });
    }

    /// <summary>
    /// A verifier run takes the widget's session over for its own driving; outside a verifier run,
    /// or with no attached document when one is required, nothing is taken.
    /// </summary>
    internal static bool TryTakeOverVerifierSession(RevitForwardApplier applier, ForwardApplyCoordinator coordinator,
        string sessionId, string sessionToken, string? projectId, bool requireAttachedWidget)
    {
        ArgumentNullException.ThrowIfNull(applier);
        ArgumentNullException.ThrowIfNull(coordinator);
        if (!VerifierModeEnabled || (requireAttachedWidget && CurrentDocument is null)) return false;
        VerifierSession = (sessionId, sessionToken, projectId);
        Log.Information("[verifier] took over session {Session} (project {Project})", sessionId, projectId ?? "(none)");
        return true;
    }

    /// <summary>The verifier lets go of the widget session it drove (the pane retires it).</summary>
    internal static void RetireVerifierWidgetSession()
    {
        if (VerifierSession is not { } session) return;
        VerifierSession = null;
        Log.Information("[verifier] retired session {Session}", session.SessionId);
    }
}
