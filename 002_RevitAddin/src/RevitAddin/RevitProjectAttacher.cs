using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Serilog;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin;

/// <summary>
/// Attaches the Revit document to the Lanlafen project the Lanlafen AI pane has open.
///
/// The project id is the one a person chose in the pane (a project click, or a
/// project pasted by hand), carried up from the widget as a session report. An
/// unsaved model has no identity of its own, so the pane keeps the one it was
/// given and the document adopts it.
///
/// Seeds the tracked-key set from GET /projects/{id}/bindings.
/// Scheduled DocumentOpened drain via IExternalEventHandler.
/// </summary>
public sealed class RevitProjectAttacher : IExternalEventHandler
{
    /// Dev fallback only. Revit has no way to ask the Lanlafen AI pane which account the person signed
    /// in with, so until that link exists a document is stamped as this marker identity.
    internal const string DevOwnerType = "user";
    internal const string DevOwnerId = "revit-dev-user";

    private readonly Func<ServiceClient> _serviceClient;
    private readonly Func<string> _serviceBaseUrl;
    private readonly BindingLedger _ledger;
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink _inapplicableIntents;
    private ExternalEvent? _event;

    /// What the pane's buttons hand to the API thread. Revit changes happen only from API
    /// context — a button click arrives on the UI thread — so the pane records what was asked
    /// and the next raise of the event services it.
    private readonly object _gate = new();
    private Document? _pendingOpen;
    // A session report keeps the project id and session token it arrived with. The Document
    // is the session it came from; the revision ties it to the widget session that sent it.
    private (string ProjectId, string SessionToken, Document? Session, long Revision)? _pendingReport;
    private long _sessionRevision;
    // Written native geometry waits for the exact document the person authorized.
    private Document? _pendingAuthorizationDocument;
    private bool _pendingUnbind;
    private (bool Requested, string TargetWire) _pendingReconnect;
    private (bool Requested, string ProjectId, string Name) _pendingOpenProject;
    private bool _pendingBindingResync;
    // The switch request latch: the document and stamped project the widget was asked to switch to.
    private string? _switchAskedFor;
    // A report that could not stamp its document yet; serviced on the next authorization.
    private (string ProjectId, string SessionToken, Document Session, long Revision)? _reportAwaitingWriteAuthority;
    // The retry state of the current document's project connection, for this session revision.
    private (Document Document, long Revision, ProjectConnectionRetry Retry)? _connection;

    /// <summary>
    /// Asks for a Disconnect. The pane calls this from its Detach button's Click, which runs
    /// on the UI thread; the request is carried to the API thread on an <see cref="ExternalEvent"/>.
    /// </summary>
    public void RequestUnbind()
    {
        lock (_gate) _pendingUnbind = true;
        RaiseOnApiContext();
    }

    public void RequestReconnect(string targetWire)
    {
        lock (_gate) _pendingReconnect = (true, targetWire);
        RaiseOnApiContext();
    }

    public void RequestOpenProject(string projectIdWire, string projectName)
    {
        lock (_gate) _pendingOpenProject = (true, projectIdWire, projectName);
        RaiseOnApiContext();
    }

    public void RequestBindingResync()
    {
        lock (_gate) _pendingBindingResync = true;
        RaiseOnApiContext();
    }

    /// <summary>
    /// The pane's buttons click on the UI thread; the work they ask for belongs on the API
    /// thread, so it rides the project-attach external event. Reached only from <see cref="Execute"/>.
    /// </summary>
    private void ServiceBindingRequests(UIApplication app)
    {
        // Flags are copied and cleared under the lock, then acted on outside it. A click during
        // the run sets its flag again and raises again.
        bool unbind;
        (bool Reconnect, string TargetWire) reconnect;
        (bool OpenProject, string ProjectId, string Name) openProject;
        bool resync;
        lock (_gate)
        {
            unbind = _pendingUnbind;
            reconnect = _pendingReconnect;
            openProject = _pendingOpenProject;
            resync = _pendingBindingResync;
            _pendingUnbind = false;
            _pendingReconnect = default;
            _pendingOpenProject = default;
            _pendingBindingResync = false;
        }

        // When several requests arrive together they run in this fixed order: Disconnect,
        // Reconnect, Open project, resync.
        if (unbind)
            RunWidgetBindingRequest("Disconnect", () => App.DisconnectActiveDocument(app));

        if (reconnect.Reconnect)
            RunWidgetBindingRequest("Reconnect",
                () => App.ReconnectActiveDocument(app, ReconnectTargets.Parse(reconnect.TargetWire)));

        if (openProject.OpenProject)
            RunWidgetBindingRequest("Open project",
                () => App.OpenCloudProject(
                    app,
                    OpenProjectRequest.Parse(openProject.ProjectId),
                    openProject.Name));

        if (resync)
        {
            // Falls back to the active UI document; with neither, the resync request is dropped.
            var document = App.CurrentDocument ?? app.ActiveUIDocument?.Document;
            if (document is not null) App.RequestPaneBindingResync?.Invoke(document);
        }
    }

    /// <summary>Each binding request has its own outcome; one failure must not stop the others.</summary>
    private void RunWidgetBindingRequest(string what, Action request)
    {
        // A failure is caught per request, so the later requests in the same pass still run.
        try { request(); }
        catch (Exception exception)
        {
            _log.Error(exception, "project-attach: the widget's {What} request failed", what);
            // An InvalidOperationException carries a message written for the person, so it is
            // shown as is; anything else is prefixed with the request name.
            TaskDialog.Show("Lanlafen AI",
                exception is InvalidOperationException ? exception.Message : what + " failed: " + exception.Message);
        }
    }

    /// <summary>
    /// This process's releases of central-model claims, loaded once on first use.
    /// </summary>
    private HostDocumentReleaser Releaser =>
        _releaser ??= NewReleaser();
    private HostDocumentReleaser? _releaser;

    private HostDocumentReleaser NewReleaser()
    {
        var store = new HostDocumentReleases(HostDocumentReleases.UserPath, 64);
        // A load problem is logged, and the releaser is still built over the store.
        if (store.LoadProblem is { } problem) _log.Warning("central-model: {Problem}", problem);
        return new HostDocumentReleaser(store,
            message => _log.Information("{Release}", message),
            (exception, message) => _log.Warning(exception, "{Release}", message),
            SayInThePane);
    }

    /// <summary>
    /// Every notice routes to the log, and to the pane when it is open.
    /// </summary>
    private void SayInThePane(HostDocumentReleaseNotice notice)
    {
        _log.Warning("central-model: {Notice}", notice.Text);
        // When the pane is closed the notice is logged at error level instead, so it is recorded
        // somewhere.
        if (App.RequestPaneHostDocumentReleaseNotice is not { } say)
            _log.Error("central-model: the pane is not open, so this was not shown: {Notice}",
                notice.Text);
        else
            say.Invoke(notice);
    }

    /// <summary>
    /// The finish of every path that leaves a document: close, copy-to-central, save
    /// elsewhere.
    /// </summary>
    internal void ReleaseCentralClaims(
        Document document, string? originalPath, string? sessionToken,
        bool savedFromAnUnsavedFile = false)
    {
        try
        {
            // The service key comes from the client when there is one, otherwise from the base
            // URL, so releases can be worked out with no client.
            var service = _serviceClient.Invoke()?.ServiceKey
                          ?? ServiceOrigin.Key(_serviceBaseUrl.Invoke());
            var releases = RevitCentralConnection.ReleasesFor(
                document, service, originalPath, savedFromAnUnsavedFile, _log);
            // The returned task is not awaited, so the close or save path does not wait on the
            // network.
            Releaser.OweAndSendAsync(releases, document.Title,
                _serviceClient.Invoke(), sessionToken);
        }
        catch (Exception exception)
        {
            // Failures here are logged and not rethrown, so the close or save path carries on.
            _log.Warning(exception, "central-model: the claims of '{Title}' could not be read "
                                    + "to give them back",
                document.Title);
        }
    }

    /// <summary>
    /// Sends the releases still owed before this process claims the stored file, so a
    /// release is not queued behind the claim that follows it.
    /// </summary>
    private void SendOwedReleasesBeforeClaiming(string sessionToken)
        => Releaser.SendOwedAsync(_serviceClient.Invoke(), sessionToken)
                   .GetAwaiter().GetResult();

    /// Must be called under <see cref="_gate"/>.
    private ProjectConnectionRetry ConnectionOfLocked(Document document)
    {
        // Retry state counts only for the same live document under the current revision. A retired
        // session, a closed document or a different document starts again from Fresh.
        if (_connection is not { } connection || connection.Revision != _sessionRevision
            || !SameLiveDocument(connection.Document, document))
            return ProjectConnectionRetry.Fresh;
        return connection.Retry;
    }

    private void NoteReportServiced(Document? document)
    {
        if (document is null) return;
        lock (_gate)
        {
            if (_connection is { } connection && SameLiveDocument(connection.Document, document))
                _connection = (connection.Document, connection.Revision, connection.Retry.Serviced());
        }
    }

    private void AfterReportFailed(
        (string ProjectId, string SessionToken, Document? Session, long Revision) report, Exception failure)
    {
        _log.Error(failure, "project-attach: servicing the widget's session report for project {Project} failed",
            report.ProjectId);
        var document = report.Session;
        // A failure for a document that is gone or no longer the session's leaves the retry state
        // untouched.
        if (document is null || !document.IsValidObject || !MatchesSessionDocument(document)) return;
        var stamped = StampNames(document, report.ProjectId);
        ProjectConnectionDecision decision;
        lock (_gate)
        {
            // The decision and the stored state change under one lock, so a report arriving in
            // between cannot interleave with them. WaitForAuthorization parks the report for the
            // next authorization.
            decision = ConnectionOfLocked(document).AfterFailedReport(stamped, failure);
            _connection = (document, _sessionRevision, decision.State);
            if (decision.Step == ProjectConnectionStep.WaitForAuthorization)
                _reportAwaitingWriteAuthority = report;
        }
        // This runs outside the lock because it calls back into the pane and may requeue.
        ActOnFailedReport(report, document, decision);
    }

    private bool StampNames(Document document, string projectId)
    {
        try
        {
            // Ordinal match; a missing stamp reads as not stamped.
            return string.Equals(ProjectBinding.Read(document)?.BoundProjectId, projectId, StringComparison.Ordinal);
        }
        catch (Exception exception)
        {
            _log.Warning(exception, "project-attach: '{Title}' project stamp could not be read after the failure",
                document.Title);
            // An unreadable stamp counts as not stamped.
            return false;
        }
    }

    private void ActOnFailedReport(
        (string ProjectId, string SessionToken, Document Session, long Revision) report,
        Document document, ProjectConnectionDecision decision)
    {
        // None means no log, no hold and no retry.
        if (decision.Step == ProjectConnectionStep.None) return;
        _log.Warning("project-attach: '{Title}' still has no project stamp for {Project} after {Failed} failed "
                     + "attempt(s) — {Next}",
            document.Title, report.ProjectId, decision.State.FailedAttempts,
            decision.Step == ProjectConnectionStep.RetryAfterDelay
                ? $"servicing the report again in {decision.Delay.TotalSeconds:0} seconds"
                : "stopped retrying; the person's next authorization tries once more");
        // Both the retry arm and the stop arm report the hold and ask the pane for write
        // authority.
        RevitDocumentWriteGuard.ReportNativeOperationHold(document, decision.Notice);
        App.RequestPaneWriteAuthority?.Invoke(document);
        // Only RetryAfterDelay sets a timer; the stop arm waits for the next authorization.
        if (decision.Step == ProjectConnectionStep.RetryAfterDelay)
            RetryReportAfter(report, decision.Delay);
    }

    /// <summary>
    /// A held pass over the document: retries the report waiting for authorization, or the
    /// live session's report when none was serviced, and says what the hold is.
    /// </summary>
    internal NativeOperationHoldNotice ResumeProjectConnection(Document document)
    {
        var sessionReport = SessionReportFor(document);
        var decision = DecideOnHeldPass(document, sessionReport.HasValue);
        ActOnHeldPass(document, decision.Step, sessionReport);
        return decision.Notice ?? ProjectConnectionRetry.PendingNotice;
    }

    private void ActOnHeldPass(
        Document document, ProjectConnectionStep step,
        (string ProjectId, string SessionToken, Document Session, long Revision)? sessionReport)
    {
        // A parked report for this document takes precedence over the live session's report.
        if (step == ProjectConnectionStep.RetryAwaitingReport)
        {
            RetryReportAwaitingWriteAuthority(document);
            return;
        }
        if (step == ProjectConnectionStep.ServiceSessionReport && sessionReport is { } report)
        {
            _log.Information("project-attach: no session report was serviced for '{Title}' — servicing the "
                             + "live session's", document.Title);
            // Requeue drops this when another report is already pending or the revision has moved.
            Requeue(report);
        }
    }

    private ProjectConnectionDecision DecideOnHeldPass(Document document, bool sessionKnown)
    {
        lock (_gate)
        {
            var awaiting = _reportAwaitingWriteAuthority is { } waiting && SameLiveDocument(waiting.Session, document);
            var decision = ConnectionOfLocked(document).OnHeldPass(awaiting, sessionKnown);
            // The state is always rewritten for this document and revision, replacing retry state
            // kept for any other document.
            _connection = (document, _sessionRevision, decision.State);
            return decision;
        }
    }

    private (string ProjectId, string SessionToken, Document Session, long Revision)? SessionReportFor(Document document)
    {
        var session = App.CurrentReverseSession;
        // Null when the session lacks a project id or token, or belongs to another document.
        if (session is null || !SessionNames(session, document)) return null;
        return (session.ProjectId, session.SessionToken, document, _sessionRevision);
    }

    private static bool SessionNames(ReverseSession session, Document document)
        => !string.IsNullOrEmpty(session.ProjectId) && !string.IsNullOrEmpty(session.SessionToken)
           && SameLiveDocument(session.SessionDocument as Document, document);

    public RevitProjectAttacher(
        Func<ServiceClient> serviceClient,
        Func<string> serviceBaseUrl,
        BindingLedger ledger,
        ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null)
    {
        _serviceClient = serviceClient ?? throw new ArgumentNullException(nameof(serviceClient));
        _serviceBaseUrl = serviceBaseUrl ?? throw new ArgumentNullException(nameof(serviceBaseUrl));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Until this is called, raises are no-ops; requests stay recorded and are serviced on the
    /// first raise after binding.
    /// </summary>
    public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    private void RaiseOnApiContext()
    {
        _event?.Raise();
        App.WakeRevitMessageLoop();
    }

    public string GetName() => "Lanlafen AI project attach";

    /// <summary>
    /// Each pass runs in a fixed order: the opened document, the session report, the authorization,
    /// then the button requests.
    /// </summary>
    public void Execute(UIApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var guard = App.CurrentGuard;
        guard?.BeginOperation("project-attach");
        try
        {
            var opened = _pendingOpen;
            _pendingOpen = null;
            // Only an open of the document that is still active is acted on; an open of any other
            // document is dropped.
            if (opened is { IsValidObject: true }
                && app.ActiveUIDocument?.Document is { } active && active.Equals(opened))
            {
                App.PublishSessionDocument(opened);
                App.PublishImportOffer(opened, null);
                App.RefreshDisconnectButtonFor(opened);
                // CurrentUiApp is set only when it is still unset.
                if (App.CurrentUiApp is null) App.CurrentUiApp = app;
                App.RequestPaneReattach?.Invoke(opened);
                App.RequestForwardApplyIfPending?.Invoke();
            }

            (string ProjectId, string SessionToken, Document? Session, long Revision)? pending;
            lock (_gate)
            {
                pending = _pendingReport;
                _pendingReport = null;
            }
            if (pending is { } report)
            {
                try
                {
                    // The report is marked serviced before the revision and document check, so it
                    // counts as serviced even when it is then dropped as stale.
                    NoteReportServiced(report.Session);
                    // A report whose Session is null never matches the session document, so it is
                    // logged and not serviced.
                    if (report.Revision == _sessionRevision && MatchesSessionDocument(report.Session))
                        ServiceWidgetReport(report.ProjectId, report.SessionToken, report.Session);
                    else
                        _log.Information("project-attach: the session report for project {Project} names a retired "
                                         + "session or a document that is not the session's — not serviced",
                            report.ProjectId);
                }
                catch (Exception exception)
                {
                    // A failed report goes to the retry logic rather than the outer catch.
                    AfterReportFailed(report, exception);
                }
            }

            Document? authorization;
            lock (_gate)
            {
                authorization = _pendingAuthorizationDocument;
                _pendingAuthorizationDocument = null;
            }
            // Authorization is passed on only for the current session document.
            if (authorization is not null && MatchesSessionDocument(authorization))
                App.RequestPaneWriteAuthority?.Invoke(authorization);

            ServiceBindingRequests(app);
        }
        catch (Exception exception)
        {
            // Logged and not rethrown; the finally still ends the guard operation.
            _log.Error(exception, "project-attach Execute failed");
        }
        finally
        {
            guard?.EndOperation();
        }
    }

    /// <summary>
    /// The widget's report of the session it opened. Carried to the API thread and serviced
    /// there by <see cref="Execute"/>.
    /// </summary>
    public void ReportWidgetSession(string projectId, string sessionToken, Document? expectedDocument)
    {
        // An empty id or token is ignored: nothing is recorded and nothing is raised.
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(sessionToken)) return;
        lock (_gate)
        {
            // A new report replaces any unserviced one, and clearing the retry state starts it
            // from Fresh.
            _pendingReport = (projectId, sessionToken, expectedDocument, _sessionRevision);
            // A new report supersedes one waiting for authorization and its retry state.
            _reportAwaitingWriteAuthority = null;
            _connection = null;
        }
        _event?.Raise();
        App.WakeRevitMessageLoop();
    }

    public void RetireWidgetSession()
    {
        lock (_gate)
        {
            // Bumping the revision retires every report stamped with the old value, whether
            // pending, parked or on a retry timer. Execute and Requeue both drop a report whose
            // revision no longer matches.
            _sessionRevision++;
            _pendingReport = null;
            _reportAwaitingWriteAuthority = null;
            _connection = null;
            _pendingAuthorizationDocument = null;
            _pendingUnbind = false;
            _pendingReconnect = default;
            _pendingOpenProject = default;
            _pendingBindingResync = false;
        }
    }

    public void AuthorizeNewChanges(Document document, string historyToken)
    {
        // The guard is authorized before the request moves to the API thread, and the forward
        // apply is asked for last.
        RevitDocumentWriteGuard.AuthorizeNewChanges(document, historyToken);
        RequestNativeWriteAuthority(document);
        App.RequestForwardApplyIfPending?.Invoke();
    }

    public void RequestNativeWriteAuthority(Document document)
    {
        // Only the last document asked for is kept.
        lock (_gate) _pendingAuthorizationDocument = document;
        RaiseOnApiContext();
    }

    /// Another document's session report must not authorize this one, just as
    /// another document's claim must not bind it.
    private static bool MatchesSessionDocument(Document? document)
        => document is { IsValidObject: true } && App.CurrentDocument is { IsValidObject: true } current
           && document.Equals(current);

    /// <summary>
    /// Holds the report rather than proceeding when the document is stampable but cannot be
    /// stamped yet. The report waits and is serviced on the next authorization.
    /// </summary>
    private bool AwaitsWriteAuthority(
        Document? document, ProjectAttachAction action, string? stored, string projectId, string sessionToken)
    {
        var hold = StampHold(document);
        // False lets the report proceed normally.
        if (!PaneAttachPolicy.ReportAwaitsWriteAuthority(action, stored, IsStampable(document), hold)) return false;
        // Falls back to the hold's name when the guard gives no refusal text.
        var reason = RevitDocumentWriteGuard.Refusal(hold) ?? hold.ToString();
        _log.Warning("project-attach: '{Title}' cannot take the project stamp for {Project} yet ({Hold}): {Reason} "
                     + "— the session report waits and is serviced on the next authorization (Continue changes, "
                     + "a sent request, an edit in Revit)",
            document!.Title, projectId, hold, reason);
        // Parks the report under the current revision, replacing any already parked.
        lock (_gate) _reportAwaitingWriteAuthority = (projectId, sessionToken, document, _sessionRevision);
        RevitDocumentWriteGuard.ReportNativeOperationHold(document, new NativeOperationHoldNotice(
            NativeOperationHoldReason.IdentityProofRequired,
            "The model is not connected to its Lanlafen AI project yet: " + reason,
            null));
        App.RequestPaneWriteAuthority?.Invoke(document);
        return true;
    }

    private static bool IsStampable(Document? document)
        => document is not null && !document.IsFamilyDocument;

    /// <summary>
    /// A null or family document reports no hold.
    /// </summary>
    private static DocumentWriteHold StampHold(Document? document)
        => !IsStampable(document) ? DocumentWriteHold.None : RevitDocumentWriteGuard.Hold(document!);

    /// <summary>
    /// Both must still be valid, so a closed document never matches.
    /// </summary>
    private static bool SameLiveDocument(Document? kept, Document document)
        => kept is { IsValidObject: true } && document.IsValidObject && kept.Equals(document);

    /// <summary>
    /// Waits after a claim the server did not answer, then services the report again.
    /// </summary>
    static readonly TimeSpan ClaimRetryDelay = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Also bounds the claim post in FileClaim.
    /// </summary>
    static readonly TimeSpan BindingsFetchTimeout = TimeSpan.FromSeconds(10);

    public System.EventHandler<DocumentOpenedEventArgs> Subscribe(IRevitEvents events)
    {
        ArgumentNullException.ThrowIfNull(events);
        events.DocumentOpened += OnDocumentOpenedEvent;
        // A Save As passes the path from before the save, while a plain save passes the current
        // path.
        events.DocumentSaved += (_, e) =>
            OnDocumentSaved(e.Document, e.Document?.PathName, e.Status);
        // Save As is a save to another location: the path the event names is the original.
        events.DocumentSavedAs += (_, e) =>
            OnDocumentSaved(e.Document, e.OriginalPath, e.Status);
        _log.Information("Subscribed to DocumentOpened for project binding (#2)");
        // Only the opened handler is returned; the two save handlers are anonymous.
        return OnDocumentOpenedEvent;
    }

    private void OnDocumentOpenedEvent(object? sender, DocumentOpenedEventArgs e)
        => OnDocumentOpened(e.Document);

    /// <summary>
    /// Hands back the claims a person's save just voided. Saving a NEW file pulls the
    /// document's identity to that file: every record naming the old identity is moved
    /// to the new one, and a session over this document re-claims under it.
    /// </summary>
    private void OnDocumentSaved(Document? document, string? originalPath, RevitAPIEventStatus status)
    {
        if (document is null || document.IsFamilyDocument || status != RevitAPIEventStatus.Succeeded)
            return;
        // keyBefore is read from the document after the save, so it is the key of the new
        // location; keyAfterOriginal is built from the path the document had before the save, so
        // it is the old key. RenameRecords takes them as old then new, and ReclaimAfterSave takes
        // keyBefore as the new key.
        var keyBefore = RevitDocumentKeys.KeyFor(document, _log);
        var keyAfterOriginal = PaneAttachPolicy.DocumentKey(
            originalPath, RevitDocumentKeys.StableDocumentId(document, _log),
            RevitDocumentKeys.CreationGuid(document, _log));
        // Every save of a file connected to central hands back what the save voids.
        var wasConnected = RevitCentralConnection.IsConnected(document);
        // An ordinal comparison; a save to the same path leaves both keys equal and skips the
        // rename.
        var renamed = !string.Equals(keyAfterOriginal, keyBefore, StringComparison.Ordinal);
        if (renamed) RenameRecords(document, keyAfterOriginal, keyBefore);
        // Connected documents release their claims and return; they never re-claim.
        if (wasConnected)
        {
            // True when there was no saved original path, meaning the save came from an unsaved
            // file.
            DropConnectedToCentral(document, originalPath,
                                   PaneAttachPolicy.SavedPath(originalPath) is null);
            return;
        }
        // A plain save to the same path changes no records and needs no claim.
        if (!renamed) return; // nothing about the record set changed
        ReclaimAfterSave(document, originalPath, keyBefore);
    }

    /// <summary>
    /// The connected finish of a save: give the claims back, and ask the pane
    /// to check the document's central connection again.
    /// </summary>
    internal void DropConnectedToCentral(
        Document document, string? originalPath, bool savedFromAnUnsavedFile = false)
    {
        ReleaseCentralClaims(document, originalPath, App.CurrentReverseSession?.SessionToken,
                             savedFromAnUnsavedFile);
        App.RequestPaneCentralRecheck?.Invoke(document);
    }

    private void RenameRecords(Document document, string oldKey, string newKey)
    {
        // If either key is empty, the rename and the switch-latch cleanup are both skipped.
        if (string.IsNullOrEmpty(oldKey) || string.IsNullOrEmpty(newKey))
        {
            // A rename that cannot happen must not vanish: every record keyed under the
            // old identity now reads as belonging to a document that is gone.
            _log.Warning("project-attach: '{Title}' was saved but its document key could not be "
                         + "derived (old={Old}, new={New}) — records made before this save cannot "
                         + "be moved and will read as belonging to a closed document",
                document.Title, oldKey ?? "(none)", newKey ?? "(none)");
            return;
        }
        App.RenameDocumentKey(oldKey, newKey);
        ForgetSwitchAskedFor(oldKey);
    }

    /// The session this process drives over THIS document re-claims under the new
    /// identity; a different project's session stays untouched.
    private void ReclaimAfterSave(Document document, string? originalPath, string newKey)
    {
        var session = App.CurrentReverseSession;
        var sessionDoc = session?.SessionDocument as Document;
        // Re-claims only when the live session's document is this one under its new key.
        if (sessionDoc is null
            || !string.Equals(newKey, RevitDocumentKeys.KeyFor(sessionDoc, _log), StringComparison.Ordinal)) return;
        var boundId = ProjectBinding.ReadForDisplay(document, _log)?.BoundProjectId;
        var token = session!.SessionToken;
        // Re-claims only when the stamp and the session name the same project; two nulls pass here
        // but fail the emptiness check below.
        if (!string.Equals(boundId, session.ProjectId, StringComparison.Ordinal)) return;
        if (!string.IsNullOrEmpty(boundId) && !string.IsNullOrEmpty(token))
        {
            // The pre-save path goes up as previousPath so the claim is the sequel of the old
            // file; it is null when saving from an unsaved file.
            ClaimHostDocument(document, boundId, token,
                              PaneAttachPolicy.SavedPath(originalPath), out var lifted);
            // Sync resumes only when the claim lifted a hold.
            if (lifted) App.ResumeSyncAfterClaim(document, boundId);
        }
    }

    private void ForgetSwitchAskedFor(string oldKey)
    {
        // The switch latch names a document before saving; save-as must not leave it behind,
        // so the give-up arm stays reachable.
        if (PaneAttachPolicy.SwitchRequestKeyNames(_switchAskedFor, oldKey))
        {
            _log.Information("project-attach: the document behind the pending switch request was "
                             + "saved — dropping the latch so its give-up arm stays reachable");
            _switchAskedFor = null;
        }
    }

    internal void OnDocumentOpened(Document? document)
    {
        // Family documents are ignored, and a second open before Execute replaces the first.
        if (document is null || document.IsFamilyDocument) return;
        _pendingOpen = document;
        _event?.Raise();
        App.WakeRevitMessageLoop();
    }

    /// <summary>
    /// Files the document's claim and stops syncing until the server has confirmed it. Every
    /// place this process adopts a project files the claim first and binds only on what the
    /// server says.
    /// </summary>
    /// <param name="document">The document being claimed.</param>
    /// <param name="previousPath">
    /// The same file's path BEFORE the Save As this claim is the sequel of. Null for every
    /// claim that is not a sequel.
    /// </param>
    private HostDocumentClaimVerdict ClaimHostDocument(
        Document? document, string projectId, string sessionToken, string? previousPath,
        out bool lifted, Action? writeBinding = null)
    {
        lifted = false;
        // Family and missing documents report Accepted without a claim, and lifted stays false.
        if (document is null || document.IsFamilyDocument) return HostDocumentClaimVerdict.Accepted;
        // Connected-to-central documents are never claimed, whoever the caller is.
        if (RevitCentralConnection.IsConnected(document))
            throw new InvalidOperationException(
                "Lanlafen AI never claims a model connected to central ('" + document.Title
                + "'): Lanlafen AI does not work on a model connected to central, because its changes could"
                + " sync to your team. To use Lanlafen AI, open the model with File > Open >"
                + " Detach from Central, choose Detach and discard worksets, and save it as a"
                + " new file. A copy that keeps its worksets becomes a new central model when you"
                + " save it, and Lanlafen AI stops again.");
        var key = RevitDocumentKeys.KeyFor(document, _log);
        // Await runs before the post only when a binding write is supplied. Settle always gets the
        // verdict and that write, so the stamp is written only on the server's answer.
        if (writeBinding is not null) ProjectBinding.Claims.Await(key);
        var settled = FileClaim(document, projectId, sessionToken, previousPath);
        var owned = ProjectBinding.Claims.Settle(key, projectId, settled, writeBinding);
        // Lifted is true only when the server accepted and Settle reported something other than
        // Accepted. For example, Accepted from the server with Refused or Undecided from Settle
        // gives true, and the caller resumes sync. Accepted from both gives false.
        lifted = settled == HostDocumentClaimVerdict.Accepted && owned != HostDocumentClaimVerdict.Accepted;
        // Every verdict other than Accepted republishes the existing stamp. Undecided also
        // schedules a retry after ClaimRetryDelay (15 s). Refused is never retried here.
        if (settled != HostDocumentClaimVerdict.Accepted)
        {
            App.PublishProjectStamp(document);
            if (settled == HostDocumentClaimVerdict.Undecided) RetryReportLater(projectId, sessionToken, document);
        }
        return settled;
    }

    /// <summary>
    /// Files the claim and reports what answered: a claim the server refused must not write
    /// the identity it refused, and one it did not answer holds sync until a retry.
    /// </summary>
    private HostDocumentClaimVerdict FileClaim(
        Document document, string projectId, string sessionToken, string? previousPath)
    {
        // No readable key means no claim at all: a claim with a hole in it would match
        // the next document that cannot identify itself.
        var docKey = RevitDocumentKeys.SaveInvariantKeyFor(document, _log);
        // An empty key returns Accepted, so the document syncs with no claim filed and no release
        // owed.
        if (string.IsNullOrEmpty(docKey))
        {
            _log.Warning("project-claim: '{Title}' has no readable document identity, so no claim is "
                         + "filed — a claim with a hole in it would match the next document that cannot "
                         + "identify itself. Nothing can tell this file from a copy; it syncs unclaimed",
                         document.Title);
            return HostDocumentClaimVerdict.Accepted;
        }
        var client = _serviceClient.Invoke();
        // With no client the verdict is Undecided, and the report is retried after 15 s.
        if (client is null)
        {
            // Holding sync: the resume waits for a client that can post the claim.
            _log.Warning("project-claim: no service client, so the claim for {Project} cannot be filed "
                         + "— holding sync", projectId);
            return HostDocumentClaimVerdict.Undecided;
        }
        var savedPath = PaneAttachPolicy.SavedPath(document.PathName);
        try
        {
            // The 10-second budget covers only the post. Reading a 409 body has no token.
            using var budget = new CancellationTokenSource(BindingsFetchTimeout);
            using var response = client.PostHostDocumentAsync(projectId, sessionToken, "revit", docKey,
                                                              savedPath, previousPath, budget.Token)
                                       .GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                _log.Information("project-claim: {Project} claimed for this document ({Status})",
                    projectId, (int)response.StatusCode);
                // Filed from the payload actually posted.
                Releaser.Owed.Claimed(client.ServiceKey, projectId, docKey, savedPath);
                return HostDocumentClaimVerdict.Accepted;
            }
            // Every non-success answer other than a conflict holds: treating "unreadable"
            // as "accepted" would sync a file the server has not confirmed.
            if (response.StatusCode != HttpStatusCode.Conflict)
            {
                _log.Warning("project-claim: the claim for {Project} was REJECTED ({Status}) — the server "
                             + "has not shown this file to hold the design, so nothing syncs until a retry is held",
                    projectId, (int)response.StatusCode);
                return HostDocumentClaimVerdict.Undecided;
            }
            // Another file holds this design.
            string? claimedAt;
            try
            {
                claimedAt = ProblemDetailsResponse.ClaimedPathOf(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (Exception exception) when (
                exception is JsonException or HttpRequestException or TaskCanceledException)
            {
                _log.Warning(exception, "project-claim: the refusal did not name a holding file");
                claimedAt = null;
            }
            _log.Warning("project-claim: project {Project} already belongs to another file ({Claimed}) "
                         + "— this file is not its design's: nothing is written into it or posted from "
                         + "it, and it is offered a fresh design", projectId,
                claimedAt ?? "path unknown");
            App.RequestPaneClaimConflict?.Invoke(claimedAt);
            return HostDocumentClaimVerdict.Refused;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _log.Warning(exception, "project-claim: could not file the claim for {Project} — holding "
                                    + "sync until a retry is held", projectId);
            return HostDocumentClaimVerdict.Undecided;
        }
    }

    private void SeedTrackedSet(string projectId, string sessionToken)
    {
        var client = _serviceClient.Invoke();
        if (client is null)
        {
            _log.Information("project-attach: no ServiceClient yet; skipping tracked-set seed for {Project}", projectId);
            return;
        }
        try
        {
            // Linked to the current guard's lifetime when there is one; the timeout alone
            // bounds the wait otherwise.
            using var whole = App.CurrentGuard?.LinkedTimeout(BindingsFetchTimeout)
                              ?? new CancellationTokenSource(BindingsFetchTimeout);
            var body = client.GetBindingsAsync(projectId, sessionToken, whole.Token).GetAwaiter().GetResult();
            var set = BindingLedger.TrackedKeysFrom(body);
            _ledger.SetTracked(set);
            _log.Information("project-attach: seeded tracked-key set ({Count}) from project bindings", set.Count);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "project-attach: seeding tracked-key set failed (non-fatal)");
        }
    }

    private void ServiceWidgetReport(
        string projectId, string sessionToken, Document? document)
    {
        if (ServiceStoredProjectRecovery(document, projectId, sessionToken)) return;
        var documentPresent = document is not null && !document.IsFamilyDocument;
        // Read before decided: a missing or unreadable marker binds exactly as an
        // absent one did, and a Disconnected marker is reported as such.
        var documentStamp = documentPresent ? ProjectBinding.ReadStamp(document) : ProjectStampReading.Unstamped;
        var stamped = documentStamp.Stamp;
        var storedProjectId = stamped?.BoundProjectId;   // null, or the document's project to honor
        var disconnected = stamped is { State: ProjectBindingState.Unbound };
        var documentKey = document is null ? null : RevitDocumentKeys.KeyFor(document, _log);
        // Only a reconnect request that names this document counts for this report.
        var pendingReconnect = App.ReconnectRequested?.Names(documentKey) == true;
        var pendingReconnectCoversReport = App.ReconnectRequested?.Admits(documentKey, projectId) == true;

        // A different project's marker stays authoritative: binding the widget's answer on top
        // of it stamps elements of one project with another project's id.
        SendOwedReleasesBeforeClaiming(sessionToken);
        var switchKey = SwitchKey(document, storedProjectId);
        var action = PaneAttachPolicy.DecideProjectAttach(
            storedProjectId, projectId, _switchAskedFor == switchKey, disconnected,
            pendingReconnectCoversReport,
            ProjectBinding.Claims.RefusedProjectFor(documentKey),
            // A connected model must not have another project stamped onto it.
            documentPresent && RevitCentralConnection.IsConnected(document));
        // A connected model binds nothing. Its claims are released, the remembered session is
        // forgotten, and the pane closes that project.
        if (action == ProjectAttachAction.RequireWithoutProject)
        {
            _log.Warning("project-attach: '{Title}' is connected to its central model, but the "
                         + "widget reported a session on project {Reported} — binding nothing, "
                         + "releasing its claims and ending that session", document!.Title, projectId);
            ReleaseCentralClaims(document, null, sessionToken);
            App.ProjectMemory.Forget(documentKey);
            App.CurrentBinding = null;
            App.RequestPaneCloseProject?.Invoke(projectId);
            App.RequestPaneSwitchProject?.Invoke(document);
            return;
        }
        // While the report is parked, the binding reflects only the stored stamp, never the
        // widget's project.
        if (AwaitsWriteAuthority(document, action, storedProjectId, projectId, sessionToken))
        {
            App.CurrentBinding = string.IsNullOrWhiteSpace(storedProjectId)
                ? null
                : BindingForProject(storedProjectId, _serviceBaseUrl.Invoke());
            return;
        }
        var reconnect = ReconnectBind.Of(App.ReconnectRequested, documentKey, action, disconnected, projectId);
        // Only the arm that actually writes below writes the stamp.
        var writesStamp = documentPresent && PaneAttachPolicy.ReportWritesStamp(action, storedProjectId);
        var lifted = false;
        ProjectBindingData? data = null;
        // The arms that take the widget's project file the claim first; the stamp is written
        // only once the server has accepted it.
        if ((action is ProjectAttachAction.Bind or ProjectAttachAction.GiveUpSwitch
                   or ProjectAttachAction.OpenClaimed) && ClaimHostDocument(
                document, projectId, sessionToken, null, out lifted,
                writesStamp
                    ? () =>
                    {
                        data = BindingForProject(projectId, _serviceBaseUrl.Invoke());
                        ProjectBinding.WritePreserved(document!, data, FennoRaTransactionName.BindProject, null, false);
                    }
                    : null) != HostDocumentClaimVerdict.Accepted)
        {
            App.CurrentBinding = string.IsNullOrWhiteSpace(storedProjectId)
                ? null
                : BindingForProject(storedProjectId, _serviceBaseUrl.Invoke());
            return;
        }
        App.ReconnectRequested = ReconnectRequest.SettledBy(App.ReconnectRequested, documentKey, action);
        if (action == ProjectAttachAction.ReconnectDisconnected)
        {
            // Stamping onto a Disconnected marker would silently re-attach the document
            // and revive every blocked guard. The document stays disconnected.
            _log.Warning("project-attach: '{Title}' was disconnected from its Lanlafen AI project, but the widget reported "
                         + "a session on project {Reported} — NOT re-stamping it; ending that session and {Next}",
                document!.Title, projectId, pendingReconnect ? "asking the widget for a new project again" : "showing the Reconnect card again");
            // The remembered session is ended, not just unbound.
            App.ProjectMemory.Forget(documentKey);
            App.RequestPaneCloseProject?.Invoke(projectId);
            // The page is told to ask again for THIS document.
            App.RequestPaneSwitchProject?.Invoke(document);
            return;
        }
        if (action == ProjectAttachAction.AskWidgetToSwitch)
        {
            // Binding the widget's project here puts a SECOND copy of every element the design
            // already has into the model. The stamp stays, so when the widget answers with
            // the stored project the document connects for real.
            _switchAskedFor = switchKey;
            App.CurrentBinding = BindingForProject(storedProjectId!, _serviceBaseUrl.Invoke());
            _log.Warning("project-attach: this document is stamped for project {Stamped} but the widget "
                         + "reported {Reported} — binding NOTHING and asking the widget to switch to the "
                         + "stamped project. Binding the widget's project here would create a second copy "
                         + "of every element it already holds.", storedProjectId, projectId);
            App.RequestPaneSwitchProject?.Invoke(document);
            return;
        }
        if (action == ProjectAttachAction.GiveUpSwitch)
        {
            _log.Error("project-attach: asked the widget to switch to the stamped project {Stamped} and it "
                       + "reported {Reported} again — treating the stamp as unusable and RE-STAMPING to the "
                       + "reported project. Elements this document already holds under {Stamped} are NOT owned "
                       + "by {Reported}, so re-applying the design will create them a second time.",
                storedProjectId, projectId, storedProjectId, projectId);
        }
        if (action == ProjectAttachAction.OpenClaimed)
        {
            _log.Information("project-attach: '{Title}' is a copy of the file that holds project {Stamped}; the "
                             + "person connected it to a new Lanlafen AI project {Reported}, whose claim is held — "
                             + "re-stamping it. The import of this model fills the new design; {Stamped} is left to its own file",
                document!.Title, storedProjectId, projectId, storedProjectId);
        }
        // Every arm that gets this far clears the latch.
        _switchAskedFor = null;
        if (reconnect.DiscardsHeldCaptures || action == ProjectAttachAction.OpenClaimed)
            // The pending list was collected for a design that is being replaced —
            // posting it afterwards would import a model nobody asked for.
            App.CurrentReverseListener?.DiscardHeldCapturesForANewProject(document, projectId);
        // Reuses the binding the claim callback wrote; otherwise a fresh one is built, which is
        // not written to the model here.
        data ??= BindingForProject(projectId, _serviceBaseUrl.Invoke());
        if (!documentPresent)
        {
            _log.Information("project-attach: no project document to stamp for project {Project}", projectId);
        }
        else if (writesStamp)
        {
            // The stamp was written inside the claim callback. This branch publishes it and ends
            // the retry state.
            App.PublishProjectStamp(document!);
            AfterStampWritten(document!);
            _log.Information("project-attach: stamped binding project_id={Project}{Reconnected}", projectId,
                disconnected ? " (reconnected a disconnected document)" : string.Empty);
            App.RefreshDisconnectButton(data);
        }
        App.CurrentBinding = data;
        // Seeding blocks on the API thread for up to 10 s; a failure leaves the ledger as it was.
        SeedTrackedSet(projectId, sessionToken);
        if (documentPresent) App.CurrentLinkedContext?.Attach(document!, sessionToken);
        // Offer to fill the picked design from the model now open.
        if (document is not null)
        {
            App.PublishImportOffer(document, projectId);
            App.RequestPaneImportOffer?.Invoke();
        }
        // Sync resumes only after the binding, the seed and the import offer are in place.
        if (reconnect.ResumesSync) App.ResumeSyncAfterReconnect(document!.Title, projectId);
        if (lifted) App.ResumeSyncAfterClaim(document!, projectId);
    }

    /// <summary>
    /// The binding written for a project, under the dev owner identity.
    /// </summary>
    internal static ProjectBindingData BindingForProject(string projectId, string? serviceBaseUrl)
        => new()
        {
            OwnerType = DevOwnerType,
            OwnerId = DevOwnerId,
            ProjectId = projectId,
            ServiceBaseUrl = serviceBaseUrl
        };

    private string SwitchKey(Document? document, string? stampedProjectId)
        => PaneAttachPolicy.SwitchRequestKey(
            document is null ? null : RevitDocumentKeys.KeyFor(document, _log), stampedProjectId);

    private bool ServiceStoredProjectRecovery(Document? document, string projectId, string sessionToken)
        => App.ServiceStoredProjectSession(document, projectId,
            () => ClaimHostDocument(document, projectId, sessionToken, null, out _),
            () => BindingForProject(projectId, _serviceBaseUrl.Invoke()),
            _log);

    internal void RetryReportAwaitingWriteAuthority(Document document)
    {
        (string ProjectId, string SessionToken, Document Session, long Revision) report;
        lock (_gate)
        {
            // The parked report is taken only for the same live document and keeps its original
            // revision, so Requeue drops it if that session has retired.
            if (_reportAwaitingWriteAuthority is not (var waiting, var token, var held, var revision)
                || !SameLiveDocument(held, document)) return;
            report = (waiting, token, held, revision);
            _reportAwaitingWriteAuthority = null;
        }
        Requeue(report);
    }

    /// <summary>
    /// Retries after 15 s under the current revision.
    /// </summary>
    private void RetryReportLater(string projectId, string sessionToken, Document document)
        => RetryReportAfter((projectId, sessionToken, document, _sessionRevision), ClaimRetryDelay);

    private void RetryReportAfter(
        (string ProjectId, string SessionToken, Document Session, long Revision) report,
        TimeSpan delay)
    {
        // Nothing cancels the timer. The revision check in Requeue is what stops a retry that
        // outlives its session. The continuation runs on the thread pool, so Requeue takes _gate
        // before touching state.
        Task.Delay(delay).ContinueWith(_ => Requeue(report), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
    }

    private void Requeue((string ProjectId, string SessionToken, Document Session, long Revision) report)
    {
        lock (_gate)
        {   // A newer report already waiting owns the slot; this one is superseded, not lost.
            if (report.Revision != _sessionRevision || _pendingReport is not null) return;
            _pendingReport = report;
        }
        RaiseOnApiContext();
    }

    /// <summary>
    /// A written stamp ends the connection retry and clears an identity hold on the
    /// document, then lets a pending forward apply run.
    /// </summary>
    private void AfterStampWritten(Document document)
    {
        lock (_gate) _connection = null;
        // Only an identity hold is cleared; holds for other reasons stay on the document.
        if (RevitDocumentWriteGuard.OperationHoldOf(document) is { Reason: NativeOperationHoldReason.IdentityProofRequired })
            RevitDocumentWriteGuard.ReportNativeOperationHold(document, null);
        App.RequestForwardApplyIfPending?.Invoke();
    }
}
