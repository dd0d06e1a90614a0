/*
 * Routes messages from the hosted widget page to Revit-side handlers and pushes host state back to
 * that page. An incoming message first passes an origin admission check. It is then tried against
 * the session, recovery and accept-saved-changes control messages, then decoded into an envelope
 * and matched by Kind. Unmatched kinds fall to the generic bridge dispatch and finally to the
 * family query queue. Outgoing JSON in this file goes through PostToTrustedWidget, and many posts
 * and reports are gated on _projectContextActivation's document incarnation so that a previous
 * document's traffic is dropped.
 */
using System.Text.Json;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Microsoft.Web.WebView2.Core;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Loader;
using RevitAddin.Update;

namespace RevitAddin;

public sealed partial class WidgetDockablePane
{
    /// <summary>
    /// Handlers are tried in a fixed order and the first match returns. Any exception from any step
    /// is logged and swallowed, so one malformed message cannot escape the WebView event.
    /// </summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The message text is obtained only when WebViewBridgeOrigin.TryRead admits it. It
            // compares the configured base URL, the HTTP client's base address, the widget frame's
            // current source and the message's own source; a refusal drops the message with only a
            // warning.
            if (!WebViewBridgeOrigin.TryRead(
                    _config?.BaseUrl,
                    _http.BaseAddress,
                    _core?.Source,
                    e.Source,
                    e.TryGetWebMessageAsString,
                    out var raw))
            {
                _log.Warning("Ignored a WebView message without trusted top-level service origin admission");
                return;
            }

            // These checks work on the raw text before any envelope decode, so a session or
            // recovery report never reaches HostBridge.Decode.
            if (TryHandleWidgetControlMessage(raw))
                return;

            var envelope = HostBridge.Decode(raw);
            // External sign-in gets the first look at every decoded envelope, with the sender's
            // source passed so the controller can compare it against the frame's.
            if (TryHandleExternalSignIn(envelope, e.Source)) return;
            if (envelope.Kind == "import_request")
            {
                // Nothing is posted back here; the trigger owns whatever answer the widget later
                // sees.
                _importTrigger.Raise();
                return;
            }
            if (envelope.Kind == "feedback_request")
            {
                App.OpenFeedback(
                    FeedbackClientDiagnosticsOrigin.Chat,
                    FeedbackForm.PrefillFrom(envelope.Payload));
                return;
            }
            // `unbind_request` (Logic v25 A4/A5) — unstamped CLIENT-side, no relaunch. The handler owns the
            // dirty guard (saved/discard-standing, snapshot taken only on a genuine save path) and the four-step
            // teardown order (clear → standing event → stop SSE → post ProjectUnbound).
            if (envelope.Kind == "unbind_request")
            {
                _attacher.RequestUnbind();
                return;
            }
            // Ruling 5: attempt-scoped — only the display-FAILURE card's explicit retry (and the center-missing
            // restore) reaches here, so no path can disarm a request made elsewhere.
            if (envelope.Kind == "reconnect_request")
            {
                // A missing or non-string target leaves null, which RequestReconnect receives as
                // is.
                string? reconnectTarget = null;
                if (envelope.Payload.TryGetProperty("target", out var reconnectTargetEl)
                    && reconnectTargetEl.ValueKind == JsonValueKind.String)
                    reconnectTarget = reconnectTargetEl.GetString();
                _attacher.RequestReconnect(reconnectTarget);
                return;
            }
            // The empty-document card's explicit resume (ADR-037). THE ONLY place a document Lanlafen AI never claimed
            // is relinked — consent here is the whole purpose of the card, and the attacher revalidates the project
            // server-side before the one bind entry writes the stamp. Display names ride along for the echoed
            // attention event (ADR-038).
            if (envelope.Kind == "open_project_request")
            {
                _attacher.RequestOpenProject(
                    OpenProjectRequest.ProjectIdWire(envelope.Payload),
                    OpenProjectRequest.ProjectNameWire(envelope.Payload));
                return;
            }
            // Mode confirmation travels the wire only after the applier has
            // drawn it or declared it held (edge-gated — no periodic restatement).
            if (envelope.Kind == "highlight_request")
            {
                string? mode = null;
                if (envelope.Payload.TryGetProperty("mode", out var modeProp)) mode = modeProp.GetString();
                // The request reaches the applier only when the mode parses and an applier exists;
                // either failure logs the same warning.
                if (HighlightModes.TryParse(mode, out var parsed) && App.HighlightApplier is { } applier)
                    applier.RequestMode(parsed);
                else
                    _log.Warning("highlight_request with unknown mode {Mode} ignored", mode);
                return;
            }
            // Model groups — the second invariant-1 material. Same edge-
            // gated confirmation shape as highlight_request; an absent payload means "on".
            if (envelope.Kind == "model_groups_request")
            {
                // Only a literal false switches groups off: {} gives on, {"on":false} gives off,
                // and {"on":null} or {"on":"no"} both give on.
                var on = !envelope.Payload.TryGetProperty("on", out var onProp)
                         || onProp.ValueKind != JsonValueKind.False;
                App.HighlightApplier?.RequestModelGroups(on);
                return;
            }
            // Import findings — the third guided-Revit overlay: coordinate-keyed, the
            // applier resolves id-backed keys at draw time. The parser owns the contract —
            // an oversized or unkeyed finding is a visible refusal, never a silent truncation.
            if (envelope.Kind == "import_findings_request")
            {
                // On refusal the widget receives a state frame carrying the applier's current
                // counts plus the error text, so the overlay it shows stays consistent with what
                // was drawn.
                if (ImportFindingsDirectiveMessage.TryParse(envelope.Payload, out var request, out var error))
                {
                    App.HighlightApplier?.RequestImportFindings(request.On, request.Points);
                }
                else
                {
                    _log.Warning("import_findings_request refused: {Error}", error);
                    PostImportFindingsRefusal(error!);
                }
                return;
            }
            // Source fidelity overlay — May 2026 addendum. The parser owns the explicit payload contract here too.
            if (envelope.Kind == "source_fidelity_overlay_request")
            {
                // Same refuse-and-echo shape as the import findings branch, using the fidelity
                // overlay's missing and extra counts.
                if (SourceFidelityOverlayDirectiveMessage.TryParse(envelope.Payload, out var request, out var error))
                {
                    App.HighlightApplier?.RequestSourceFidelityOverlay(
                        request.On, request.Strokes);
                }
                else
                {
                    _log.Warning("source_fidelity_overlay_request refused: {Error}", error);
                    PostSourceFidelityOverlayRefusal(error!);
                }
                return;
            }
            // Inferred overlay refresh.
            if (envelope.Kind == "inferred_connections_request")
            {
                string? overlayDirection = null;
                if (envelope.Payload.TryGetProperty("direction", out var directionProp)) overlayDirection = directionProp.GetString();
                if (InferredConnectionsDirections.TryParse(overlayDirection, out var direction)
                    && App.InferredConnections is { } overlayController)
                {
                    // The toggle's resulting state is posted to the widget first, then the applier
                    // redraws the overlay.
                    PostToTrustedWidget(_webView.CoreWebView2,
                        InferredConnectionsRequests.Click(overlayController, direction).InferredConnectionsStateJson);
                    App.InferredConnectionsApplier?.Refresh();
                }
                else
                {
                    _log.Warning("inferred_connections_request with unknown direction {Direction} ignored", overlayDirection);
                }
                return;
            }
            // Click-to-select (S7 v28 f30.1/.12): the applier resolves mapped keys on the main thread —
            // this dispatch IS the main thread — and the counts resolved/unresolved answer the component.
            if (envelope.Kind == "select_request")
            {
                // Both a successful parse and a non-null key list are needed before the applier is
                // asked to select.
                if (SelectByKeysMessage.TryParse(envelope.Payload, out var selectKeys, out var selectError)
                    && selectKeys is not null)
                    App.SelectByKeysApplier?.RequestSelect(selectKeys);
                else
                    _log.Warning("select_request ignored: {Error}", selectError);
                return;
            }
            // Host-injected "Add Revit family folder" button: the host (this pane) runs the picker. Results
            // post via the post-to-widget callback registered in InitializeAsync.
            if (envelope.Kind == "library_folder_request")
            {
                App.AddFamilyLibraryFolder(null);
                return;
            }

            if (envelope.Kind == "family_type_preview_request")
            {
                _familyTypePreviewHandler.Previews.Handle(envelope.Payload);
                return;
            }
            // Composer pre-send hook: the widget tells us a deliberate new chat request is starting.
            if (envelope.Kind == "chat_input_marker")
            {
                // Chat authorization needs an object payload whose documentIncarnation is the
                // current one and a string historyToken. OnUserChatInput runs for every marker,
                // matched or not.
                if (envelope.Payload.ValueKind == JsonValueKind.Object
                    && _projectContextActivation.IsCurrentDocument(GetStringProp(envelope.Payload, "documentIncarnation")))
                {
                    var historyToken = GetStringProp(envelope.Payload, "historyToken");
                    if (historyToken is not null) _attacher.AuthorizeNewChanges(_attachedDocument, historyToken);
                }
                App.HighlightApplier?.OnUserChatInput();
                return;
            }
            // Stage-2 pick: the user finished interacting (or cancelled) with the Select tool, whose
            // pick_closed has NO result — dequeue its ticket so the queue can advance.
            if (envelope.Kind == "pick_closed")
            {
                // The envelope Id is the ticket that the pick queue dequeues.
                _familyHandler.Picks.Close(envelope.Id);
                return;
            }

            // A null response means the bridge does not answer this kind. The message then goes,
            // still as raw text, to the family handler's queue.
            var response = _bridge.Dispatch(envelope);
            if (response is not null)
            {
                PostToTrustedWidget(_webView.CoreWebView2!, HostBridge.Encode(response));
                return;
            }

            _familyHandler.Enqueue(raw);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to handle bridge message from widget");
        }
    }

    /// <summary>
    /// Cancelling the previous activation token ends any awaiting OnWidgetSessionEstablished
    /// through its stale-activation catch. Passing the current document id, as RetireNativeSession
    /// does, keeps the document but drops only the session activation.
    /// </summary>
    private void ResetProjectContextActivation(
        string? documentId)
    {
        _projectContextCts?.Cancel();
        _projectContextCts?.Dispose();
        _projectContextCts = null;
        _projectContextDocumentId = documentId;
        _projectContextActivation.Invalidate();
    }
    /// <summary>
    /// Tears down everything tied to the current widget session. It stops the SSE peer and
    /// catch-up, clears the reverse session, holds, import and sweep sessions, and retires the
    /// attacher's session. The guard is put back to awaiting grants last, so the next stream's
    /// grants frame is required before forward sync resumes.
    /// </summary>
    private void RetireNativeSession()
    {
        App.RetireVerifierWidgetSession();
        ResetProjectContextActivation(_projectContextDocumentId);
        StopSsePeer();
        _resumeCatchUp = null;
        App.CurrentReverseSession = null;
        ForgetNativeHold();
        _importTrigger.ClearSession();
        _familyLibrarySweep.ClearSession();
        _attacher.RetireWidgetSession();
        App.CurrentGuard?.AwaitGrants();
    }

    /// <summary>
    /// Acts only for the attached, still-valid document that has an incarnation. The token and hold
    /// are captured on the calling thread and recorded in the native hold state at once. The post
    /// is dispatched, and the incarnation is re-checked there so a document switched away in
    /// between never receives it.
    /// </summary>
    private void PublishNativeWriteAuthority(Document document)
    {
        string? incarnation;
        if (_attachedDocument is not { IsValidObject: true } attached
            || !document.Equals(attached)
            || (incarnation = _projectContextActivation.DocumentIncarnation) is null)
            return;
        var token = RevitDocumentWriteGuard.CaptureAuthorization(document);
        var hold = RevitDocumentWriteGuard.Hold(document);
        ObserveNativeHold(document, state => state with { WriteHold = hold });
        _ = _root.Dispatcher.InvokeAsync(() =>
        {
            if (_projectContextActivation.IsCurrentDocument(incarnation))
                PostToTrustedWidget(_core!, JsonSerializer.Serialize(new
                {
                    type = "native_write_authority",
                    documentIncarnation = incarnation,
                    token,
                    hold = hold.ToString(),
                }));
        });
    }

    /// <summary>
    /// A units read error takes precedence over a service refusal for the session; when neither is
    /// present nothing is posted.
    /// </summary>
    private void PostProjectContextWait(string sessionId, string documentId)
    {
        if (_projectUnitsPublisher.CurrentReadError is { } error)
            PostProjectContextError(sessionId, documentId, error);
        else if (_projectUnitsPublisher.RefusalForSession(sessionId) is { } refusal)
            PostProjectContextRefused(sessionId, documentId, refusal);
    }

    /// <summary>
    /// Shares the project_context_error type with PostProjectContextError; only the message text
    /// tells a refusal from an unsupported-units read error.
    /// </summary>
    private void PostProjectContextRefused(string sessionId, string documentId, string detail) =>
        PostToTrustedWidget(_core!, JsonSerializer.Serialize(new
        {
            type = "project_context_error",
            sessionId,
            documentId,
            message = "Lanlafen AI could not record this document's Revit Project Units: " + detail,
        }));

    private void PostProjectContextError(string sessionId, string documentId, string detail) =>
        PostToTrustedWidget(_core!, JsonSerializer.Serialize(new
        {
            type = "project_context_error",
            sessionId,
            documentId,
            message = "Update Revit Project Units Format Options to supported units: Length (meters, millimeters, " +
                      "centimeters, feet, or inches), Area (square meters, square millimeters, square centimeters, " +
                      "square feet, or square inches), and Volume (cubic meters, cubic millimeters, cubic centimeters, " +
                      "cubic feet, or cubic inches). " + detail,
        }));

    private void PostProjectContextReady(string sessionId, string documentId) =>
        PostToTrustedWidget(_core!, JsonSerializer.Serialize(new
        {
            type = "project_context_ready",
            sessionId,
            documentId,
        }));

    private string DocKey(Document? doc) => RevitDocumentKeys.KeyFor(doc, _log);

    /// <summary>
    /// Rebuilds the offer from App's import state and reinstalls the host config script with it, so
    /// a page reload reads the same offer. The post is abandoned if the install fails or another
    /// call replaced ImportOfferJson meanwhile, so the newest offer wins. With no host config yet,
    /// the offer is posted directly.
    /// </summary>
    private async void PostImportOffer()
    {
        if (_core is null) return;
        try
        {
            var available = App.ImportDocAvailable;
            var title = App.ImportDocTitle;
            var docIsEmpty = App.ImportDocIsEmpty;
            var importOfferJson = ImportOfferMessage.BuildPayload(available, title, docIsEmpty);
            var current = _hostDocumentConfig;
            if (current is not null &&
                (!await InstallHostConfigAsync(current with { ImportOfferJson = importOfferJson }).ConfigureAwait(true) ||
                 _hostDocumentConfig!.ImportOfferJson != importOfferJson))
                return;
            PostToTrustedWidget(_core, ImportOfferMessage.Build(available, title, docIsEmpty));
            _log.Information("Revit import-availability pushed: available={Available} title={Title}", available, title);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Revit import-availability push failed");
        }
    }

    /// <summary>
    /// Resends all four overlay state frames from the applier's last counts, in one pass, so a
    /// freshly established session sees the current overlays. Groups and findings are logged as 0
    /// while they are off.
    /// </summary>
    private void PostHighlightState()
    {
        if (_core is null || App.Highlight is not { } highlight || App.HighlightApplier is not { } applier)
            return;
        try
        {
            PostToTrustedWidget(_core, HighlightStateJson(highlight.Mode, applier.LastHighlightedCount));
            PostToTrustedWidget(_core, ModelGroupsStateJson(
                applier.ModelGroupsOn, applier.LastModelGroupCount, applier.LastModelGroupMemberCount));
            PostToTrustedWidget(_core, ImportFindingsDirectiveMessage.StateJson(
                applier.ImportFindingsOn, applier.LastImportFindingsShown, applier.LastImportFindingsUnplaceable));
            PostToTrustedWidget(_core, SourceFidelityOverlayDirectiveMessage.StateJson(
                applier.SourceFidelityOverlayOn, applier.LastSourceFidelityMissing, applier.LastSourceFidelityExtra));
            _log.Information("Highlight state resynced: mode={Mode} count={Count} groups={Groups} findings={Findings}",
                highlight.Mode,
                applier.LastHighlightedCount,
                applier.ModelGroupsOn ? applier.LastModelGroupCount : 0,
                applier.ImportFindingsOn ? applier.LastImportFindingsShown : 0);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Highlight state resync push failed");
        }
    }

    private void PostInferredConnectionsState()
    {
        if (_core is null || App.InferredConnections is not { } connections)
            return;
        try
        {
            var render = connections.Current();
            PostToTrustedWidget(_core, InferredConnectionsStateMessage.Build(render.Precedents, render.Dependents, null));
            _log.Information("InferredConnections state resynced: precedents={Precedents} dependents={Dependents}",
                render.Precedents, render.Dependents);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "InferredConnections state resync push failed");
        }
    }

    private static string ModelGroupsStateJson(bool on, int groups, int members) =>
        JsonSerializer.Serialize(new
        {
            type = "model_groups_state",
            on,
            groups,
            members,
        });

    /// <summary>
    /// With no applier, the refusal reports the overlay as off with zero counts alongside the
    /// refused text.
    /// </summary>
    private void PostImportFindingsRefusal(string refused)
    {
        var applier = App.HighlightApplier;
        PostToTrustedWidget(_webView.CoreWebView2, ImportFindingsDirectiveMessage.StateJson(
            applier?.ImportFindingsOn ?? false,
            applier?.LastImportFindingsShown ?? 0,
            applier?.LastImportFindingsUnplaceable ?? 0,
            refused));
    }

    private void PostSourceFidelityOverlayRefusal(string refused)
    {
        var applier = App.HighlightApplier;
        PostToTrustedWidget(_webView.CoreWebView2, SourceFidelityOverlayDirectiveMessage.StateJson(
            applier?.SourceFidelityOverlayOn ?? false,
            applier?.LastSourceFidelityMissing ?? 0,
            applier?.LastSourceFidelityExtra ?? 0,
            refused));
    }

    private static string HighlightStateJson(HighlightMode mode, int count)
    {
        // Any mode other than Managed or LatestChanges is reported to the widget as "off".
        var wireMode = mode switch
        {
            HighlightMode.Managed => "managed",
            HighlightMode.LatestChanges => "latest_changes",
            _ => "off",
        };
        return JsonSerializer.Serialize(new
        {
            type = "highlight_state",
            mode = wireMode,
            count,
        });
    }

    /// <summary>
    /// Short-circuits in order: session reports first, then model recovery, then
    /// accept-saved-changes.
    /// </summary>
    private bool TryHandleWidgetControlMessage(string raw) =>
        TryHandleSessionEstablished(raw) || TryHandleModelRecovery(raw) || TryHandleAcceptSavedChanges(raw);

    /// <summary>
    /// The page's own session report: <c>session_established</c> wires the add-in to the reported session,
    /// <c>session_retired</c> retires it. Reports from a retired document incarnation are refused. Returns
    /// <c>false</c> (falls through to the bridge) on a non-JSON / non-matching message.
    /// </summary>
    private bool TryHandleSessionEstablished(string raw)
    {
        try
        {
            // The using disposes the parsed document; only string values copied out by
            // GetStringProp outlive it.
            using var message = JsonDocument.Parse(raw);
            var value = message.RootElement;
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("type", out var typeProp))
                return false;
            var type = typeProp.GetString();
            if (type != "session_established" && type != "session_retired")
                return false;

            var retired = type == "session_retired";
            var documentIncarnation = GetStringProp(value, "documentIncarnation");
            var sessionId = GetStringProp(value, "sessionId");
            // A report from another incarnation is still consumed (returns true) rather than
            // passed to the bridge. Stale retirements log at Debug, stale establishments at
            // Warning.
            if (!_projectContextActivation.IsCurrentDocument(documentIncarnation))
            {
                _log.Write(
                    retired ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Warning,
                    "Refused a {Type} report from a retired document incarnation: reported {Reported}, current {Current}, session {Session}",
                    type, documentIncarnation, _projectContextActivation.DocumentIncarnation, sessionId);
                return true;
            }

            if (retired)
            {
                // The native session is retired only when the activation accepts this session id.
                // A missing id, or one Retire rejects, is consumed with no effect.
                if (sessionId is not null && _projectContextActivation.Retire(sessionId))
                    RetireNativeSession();
                return true;
            }

            OnWidgetSessionEstablished(
                sessionId,
                GetStringProp(value, "sessionToken"),
                GetStringProp(value, "projectId"),
                GetStringProp(value, "serviceUrl"),
                documentIncarnation);
            // The product tour is posted only when WidgetListening returns true for this
            // establishment.
            if (App.ProductTourPush.WidgetListening())
                PostProductTour();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private void PostProductTour() =>
        PostToTrustedWidget(_core, "{\"type\":\"product_tour_request\"}");

    /// <summary>
    /// Missing properties and non-string values, such as a number or null, both yield null instead
    /// of throwing.
    /// </summary>
    private static string? GetStringProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;
        return prop.GetString();
    }

    private void OnSelectionChanged(object? sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
    {
        try
        {
            var uiDoc = App.CurrentUiApp?.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (uiDoc is null || doc is null)
                return;

            var items = new List<HostSelectionItem>();
            string? category = null;
            var sameCategory = true;
            // Only the first 200 selected ids feed the label and items; ids whose element no
            // longer resolves are skipped, so the count can be smaller.
            foreach (var id in uiDoc.Selection.GetElementIds().Take(200))
            {
                var element = doc.GetElement(id);
                if (element is null) continue;
                var categoryName = element.Category?.Name ?? string.Empty;
                items.Add(RevitSelectionContextReader.Build(doc, element, categoryName));
                // The label tracks whether every item shares one category. Two walls give "2 Walls
                // selected", a wall and a door give "2 elements selected", and no items give
                // "selection". An empty category name also falls back to the elements wording.
                if (category is null)
                    category = categoryName;
                else if (category != categoryName)
                    sameCategory = false;
            }

            var label = items.Count == 0
                ? "selection"
                : sameCategory && !string.IsNullOrEmpty(category)
                    ? $"{items.Count} {category} selected"
                    : $"{items.Count} elements selected";
            PostToTrustedWidget(_webView.CoreWebView2, HostSelectionMessage.Build(label, items));
            // The inferred-connections update re-reads the full selection, without the 200 cap
            // used for the label.
            UpdateInferredConnectionsSelection(uiDoc, doc);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Revit selection-context push failed");
        }
    }

    private void UpdateInferredConnectionsSelection(Autodesk.Revit.UI.UIDocument uiDoc, Document doc)
    {
        var connections = App.InferredConnections;
        if (connections is null)
            return;

        var selected = uiDoc.Selection.GetElementIds();
        var keys = new List<string>(selected.Count);
        foreach (var id in selected)
        {
            // The ledger resolves each id. Its fallback computes an IFC GUID from the element's
            // export id and returns null on any failure, and such ids are left out of keys.
            var key = _ledger.Resolve(id.Value, raw =>
            {
                try
                {
                    return IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(doc, new ElementId(raw)));
                }
                catch (Exception)
                {
                    return null;
                }
            });
            if (key is not null)
                keys.Add(key);
        }

        // The total selected count is passed alongside the resolved keys, so the controller can
        // tell how many could not be keyed.
        connections.SetSelection(keys, selected.Count);
        var render = connections.Current();
        // The overlay is redrawn only while at least one direction is switched on.
        if (render.Precedents.On || render.Dependents.On)
            App.InferredConnectionsApplier?.Refresh();
    }

    /// <summary>
    /// A null target is skipped silently, while a post that WebViewBridgeOrigin.TryPost refuses for
    /// the target's current source is withheld and logged.
    /// </summary>
    private void PostToTrustedWidget(CoreWebView2? target, string json)
    {
        if (target is null)
            return;
        if (!WebViewBridgeOrigin.TryPost(_config?.BaseUrl, _http.BaseAddress, target.Source, json, target.PostWebMessageAsJson))
            _log.Warning("Withheld a native WebView message from an untrusted top-level service origin");
    }

    private void OnWidgetNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs navigation)
    {
        // Every navigation start clears the product tour listener before the page bookkeeping
        // records the navigation id.
        App.ProductTourPush.WidgetNotListening();
        _widgetPage.NavigationStarting(navigation.NavigationId);
    }

    private void OnWidgetNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs navigation)
    {
        // Page admission is judged from the widget frame's source after the load; a cancelled
        // navigation is passed as such, and a warning is logged only when NavigationCompleted
        // returns true.
        var trustedPage = WebViewBridgeOrigin.IsTrustedPage(_config?.BaseUrl, _http.BaseAddress, _core?.Source);
        var cancelled = navigation.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled;
        if (_widgetPage.NavigationCompleted(navigation.NavigationId, navigation.IsSuccess, cancelled, trustedPage))
            _log.Warning("The widget page did not load ({Status}); the next document change reloads it",
                navigation.WebErrorStatus);
    }
}
