using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Builds the host-config injection script for the WebView2 chat pane widget
/// (spec §8 / §9.1). This is the single source of truth for the JavaScript
/// the host injects BEFORE loading the widget bundle.
///
/// Two responsibilities, both in this one script:
///
/// 1. Seam contract: sets <c>window.__DSL_AUTHORING_CONFIG__.baseUrl</c>.
///    When <c>service-url</c> is absent the widget falls back to this value
///    (spec §8). The host no longer owns the session token — the widget
///    reports <c>session_token</c> + <c>project_id</c> back on its own login.
///
/// 2. Bridge-shim contract: wires the widget's public DOM CustomEvents
///    (<c>host-query</c>, <c>pick-request</c>) to the host channel
///    (<c>chrome.webview</c> plain JS per spec §6) via plain message JSON
///    {id, kind, payload}. Listens for <c>host_result</c> frames and resolves
///    the widget's waiters via its public methods <c>resolveHostQuery</c> /
///    <c>resolvePick</c>. No postMessage wire-shape change.
///
/// SECURITY (spec §9.1): the message relay here is the REQUEST-KIND
/// ingress only — it forwards host-originated kinds from C# to the widget.
/// Origin validation for incoming FRAME messages lives in the host.
/// </summary>
public static class HostConfigScript
{
    /// <summary>
    /// Produces the injection script the host loads into each navigated page
    /// (spec §8), so the widget gets the seam on every page the host shows.
    /// </summary>
    /// <param name="baseUrlJson">
    /// JSON string literal for the service base URL, produced by the caller via
    /// <c>JsonSerializer.Serialize(url)</c> — e.g. <c>"\"https://api.example.com\""</c>.
    /// </param>
    /// <param name="projectIdJson">
    /// JSON string literal, or the literal token <c>null</c>, for the host's
    /// already-known project id (spec §8 + the WidgetProject seam). Used for BOTH
    /// bootstrap paths — cold fetch-first AND warm-cache-first — so either way the
    /// widget's own project switch wins over whatever its localStorage last held.
    /// </param>
    /// <param name="projectNameJson">
    /// JSON string literal, or <c>null</c>, for the Revit document's title —
    /// becomes the widget's <c>_lastProjectName</c> (its panel header). The widget
    /// treats a null/empty value as "no document" and uses its generic fallback.
    /// </param>
    /// <param name="importOfferJson">
    /// JSON object literal, or the token <c>null</c>, for the "open-model import"
    /// capability — <c>{{ "available": bool, "docTitle": string }}</c> when a Revit
    /// document is open and importable, else null. Seeds
    /// <c>window.__DSL_AUTHORING_CONFIG__.importOffer</c>; the widget shows the
    /// import card only when it is available AND the design is logically empty
    /// (the server genesis guard is authoritative).
    /// </param>
    /// <param name="devSecretJson">
    /// JSON string literal (or "null") for the dev-only local login secret (spec §10).
    /// Non-null => the widget renders its "Developer login" row; null hides it.
    /// </param>
    /// <param name="autoDevLoginEmailJson">
    /// JSON string literal (or "null") for the headless-verifier auto sign-in email.
    /// The widget's login screen dev-logs-in with this email + devSecret automatically.
    /// Non-null ONLY under the contained verifier seam (RevitVerifierSeam.IsVerifierRun);
    /// the widget is verifier-neutral, so this is the single place the seam shapes the
    /// config. Backend dev-login is itself fail-closed (development + matching secret).
    /// </param>
    /// <param name="savedStateJson">
    /// JSON object literal, or the token <c>null</c>, for the attached document's
    /// <c>DocumentSavedStateMessage</c> payload — <c>{{ "state", "sequence",
    /// "host", "fennoRaAppliedSinceSave", "settledAfterSave" }}</c> — so the pane's save marker is
    /// right before the first push frame lands. Always a value, never withdrawn:
    /// the saved state is state, not an offer, so it is carried across every
    /// navigation like the project. The widget republishes the host label on
    /// intrinsic change, not merely when a new config replaces the object.
    /// </param>
    /// <param name="documentIdJson">
    /// JSON string literal, or the token <c>null</c>, for the attached Revit
    /// document's Unique ID. A local-only design is selected from this scope before
    /// the first project-membership request, so a prior document's local DSL is
    /// never previewed against a newly activated host context.
    /// </param>
    /// <param name="disconnectedProjectJson">
    /// JSON object literal, or the token <c>null</c>, for the disconnected-project
    /// state: <c>{{ "projectId": string, "docTitle": string, "disconnectedAt": string }}</c>.
    /// Non-null when the user just disconnected this document from its Lanlafen AI project
    /// (spec §6.1–§6.2): the widget shows the Reconnect card and creates no session.
    /// </param>
    /// <param name="documentIncarnationJson">
    /// JSON literal, or the token <c>null</c>, for the attached document's incarnation;
    /// host results are only delivered for requests made under the same incarnation.
    /// </param>
    /// <param name="currentServiceOrigin">
    /// The service origin passed to the injection guard together with the base URL.
    /// </param>
    public static string Build(
        string baseUrlJson,
        string projectIdJson = "null",
        string projectNameJson = "null",
        string importOfferJson = "null",
        string devSecretJson = "null",
        string autoDevLoginEmailJson = "null",
        string savedStateJson = "null",
        string documentIdJson = "null",
        string disconnectedProjectJson = "null",
        string documentIncarnationJson = "null",
        Uri? currentServiceOrigin = null) => $$"""
(function () {
  {{WebViewBridgeOrigin.InjectionGuard(
      JsonSerializer.Deserialize<string>(baseUrlJson), currentServiceOrigin)}}
  // 1) Host-config seam the widget reads (parity with the playground page).
  //    projectId is the Revit document's ES-stamped project (or null for an
  //    unstamped/new document): the widget ATTACHES its session to it so
  //    reopening restores the model + prior chat, then reports the resolved
  //    project_id back so the host can stamp a freshly-created one. projectName
  //    is the document title shown as the panel header.
  window.__DSL_AUTHORING_CONFIG__ = {
    baseUrl: {{baseUrlJson}},
    projectId: {{projectIdJson}},
    projectName: {{projectNameJson}},
    // hostManagesProject: this host owns the durable, per-document project
    // binding (the unique ES-stamp project_id). The widget reads it to SKIP
    // its document-blind localStorage session resume — under §8 the host no
    // longer pre-owns a session, so the old "host owns session" guard stopped
    // firing and a freshly opened document would resume the last stored session
    // and load another project's DSL. Always true here; the playground never
    // sets it, so its own resume is unaffected.
    hostManagesProject: true,
    // host: which application embeds the widget, for features that speak Revit (the
    // product tour, the sample building card). DECLARED, because the chrome.webview
    // bridge cannot say: the ArchiCAD palette polyfills it. The same spelling the
    // saved-state payload carries.
    host: "revit",
    projectContextReadinessRequired: true,
    documentId: {{documentIdJson}},
    documentIncarnation: {{documentIncarnationJson}},
    // sceneNavigationProfile: which drag rules the 3D preview obeys, so a user who
    // orbits a building in Revit does not change hands to orbit it here. DECLARED,
    // because the widget's fallback sniffs `chrome.webview` and the ArchiCAD add-on
    // polyfills that very object to reuse this bridge — the sniff cannot tell the two
    // hosts apart, and ArchiCAD was silently getting Revit's rules. Named for the
    // profile rather than the host: it selects drag rules and nothing else.
    sceneNavigationProfile: "revit",
    // opensBuyCreditsPage: this host hands the grants frame's buy_credits_url to the
    // system browser when the widget opens it (BillingLinkPolicy), so the usage
    // dialog may link to it. A host that cannot (ArchiCAD's palette) declares nothing
    // and the sentence stays text: a link there would be a click that does nothing.
    opensBuyCreditsPage: true,
    opensBillingHistoryPage: true,
    opensSystemBrowserForSignIn: true,
    // opensDraftPreviewTab: this host answers the Draft Preview's window.open with a tab
    // next to Revit's views, so the approval card's "Open preview" opens that tab rather
    // than the small panel in this pane.
    opensDraftPreviewTab: true,
    // devSecret: dev-only local login secret (spec §10). Non-null => the widget
    // renders its "Developer login" row; null (default) hides it. Set only when
    // config.json carries devLoginSecret. Parity with the playground page (the
    // widget never hard-codes the secret — the embedding host supplies it).
    devSecret: {{devSecretJson}},
    // autoDevLoginEmail: HEADLESS verifier sign-in. Non-null => the widget's login
    // screen dev-logs-in with this email + devSecret automatically (no human click),
    // so `just run-revit-verifier` reaches the signed-in-pane regime after a server
    // restart. The Revit host sets it ONLY under its verifier seam (shipping builds
    // compile the seam out, so this stays null by construction); the backend's `dev`
    // method is itself fail-closed (development env + matching secret).
    autoDevLoginEmail: {{autoDevLoginEmailJson}},
    // importOffer: { available: bool, docTitle: string } when a Revit document
    // is open and importable (flag-off path); null otherwise. The widget shows
    // the "open-model import" card only when this is available AND the
    // design is logically empty (the server genesis guard is authoritative).
    importOffer: {{importOfferJson}},
    // savedState: the attached document's DocumentSavedStateMessage payload
    // ({ state, sequence, documentIncarnation, host, fennoRaAppliedSinceSave, settledAfterSave }),
    // seeding the pane's save marker before the first push. Always a value, never
    // withdrawn: it is state, not an offer. Null only before any document is attached.
    savedState: {{savedStateJson}},
    // disconnectedProject: { projectId, docTitle, disconnectedAt } when the user
    // disconnected this document from its Lanlafen AI project; null otherwise. Non-null =>
    // the widget shows the Reconnect card and creates no session.
    disconnectedProject: {{disconnectedProjectJson}}
  };

  var KIND_HOST_QUERY = "host_query";
  var KIND_PICK_REQUEST = "pick_request";
  var KIND_PICK_CLOSED = "pick_closed";
  var KIND_HOST_RESULT = "host_result";
  var KIND_IMPORT_REQUEST = "import_request";
  var KIND_UNBIND_REQUEST = "unbind_request";
  var KIND_RECONNECT_REQUEST = "reconnect_request";
  var KIND_FEEDBACK_REQUEST = "feedback_request";
  var KIND_OPEN_PROJECT_REQUEST = "open_project_request";

  function uid() {
    return "h-" + Date.now().toString(36) + "-" + Math.random().toString(36).slice(2, 8);
  }

  // Pending host requests, keyed by frame id, so a host_result resolves
  // the right widget waiter (id-correlation, mirrors the C# HostBridge).
  var pending = Object.create(null);

  function postToHost(kind, requestId, detail) {
    var id = requestId || uid();
    detail = Object.assign({}, detail, {
      documentIncarnation: window.__DSL_AUTHORING_CONFIG__.documentIncarnation
    });
    pending[id] = { kind: kind, detail: detail };
    chrome.webview.postMessage(JSON.stringify({ id: id, kind: kind, payload: detail }));
    return id;
  }

  function wireWidget(widget) {
    if (!widget || widget.__fennoRaHostWired) return;
    widget.__fennoRaHostWired = true;
    var cfg = window.__DSL_AUTHORING_CONFIG__;
    // Widget owns auth (mandatory): service-url triggers login, reporting
    // session_token/project_id back (spec §8). Preferring window.location.origin
    // over cfg.baseUrl enables delegated sign-in (#1491): the browser is handed
    // off from the entry host to the org's own host, so the widget must talk to
    // whichever host actually served this page, not the configured entry host.
    var origin = window.location.origin;
    var served = (window.location.protocol === "https:" || window.location.protocol === "http:");
    widget.setAttribute("service-url", served && origin ? origin : cfg.baseUrl);

    // host-query: pure system-to-system bridge (e.g. get_host_info).
    widget.addEventListener("host-query", function (ev) {
      var d = ev.detail || {};
      if (!d.request_id) return;
      postToHost(KIND_HOST_QUERY, d.request_id, d);
    });

    // pick-request: user picks from a list / from Revit.
    widget.addEventListener("pick-request", function (ev) {
      var d = ev.detail || {};
      if (!d.prompt_id) return;
      postToHost(KIND_PICK_REQUEST, d.prompt_id, d);
    });

    // pick-closed: the server closed a pick another way (another client answered it, it
    // timed out, its turn ended). The host closes its picker window; dropping the pending
    // entry keeps that window's late host_result from answering the pick a second time.
    widget.addEventListener("pick-closed", function (ev) {
      var d = ev.detail || {};
      var req = d.prompt_id ? pending[d.prompt_id] : null;
      if (!req || req.kind !== KIND_PICK_REQUEST) return;
      delete pending[d.prompt_id];
      chrome.webview.postMessage(JSON.stringify({ id: d.prompt_id, kind: KIND_PICK_CLOSED, payload: {} }));
    });

    // import-request: the "open-model import" card / /import. A
    // FIRE-AND-FORGET command — C# exports the IFC, POSTs the import endpoint,
    // and the result flows back as the normal model_updated SSE frame (no
    // host_result correlation). Post directly so it does not pollute `pending`.
    widget.addEventListener("import-request", function (ev) {
      var d = ev.detail || {};
      chrome.webview.postMessage(
        JSON.stringify({ id: uid(), kind: KIND_IMPORT_REQUEST, payload: d }));
    });

    // unbind-request (the "Disconnect Project" menu item) and
    // reconnect-request (the Reconnect card, target "previous" | "new"): fire-and-forget
    // asks, like import-request. The host decides; its answer arrives as switch_project.
    widget.addEventListener("unbind-request", function () {
      chrome.webview.postMessage(
        JSON.stringify({ id: uid(), kind: KIND_UNBIND_REQUEST, payload: {} }));
    });
    widget.addEventListener("reconnect-request", function (ev) {
      var d = ev.detail || {};
      chrome.webview.postMessage(
        JSON.stringify({ id: uid(), kind: KIND_RECONNECT_REQUEST, payload: { target: d.target } }));
    });

    // open-project-request (an empty model's "Open" on a cloud-only project): fire-and-forget,
    // like reconnect-request. The host opens a new Revit document bound to that project.
    widget.addEventListener("open-project-request", function (ev) {
      var d = ev.detail || {};
      chrome.webview.postMessage(
        JSON.stringify({ id: uid(), kind: KIND_OPEN_PROJECT_REQUEST, payload: { projectId: d.projectId, projectName: d.projectName } }));
    });

    // feedback-request (/feedback [text]): fire-and-forget, like import-request. The host
    // opens its consent window with the text pre-filled; nothing returns to the widget.
    widget.addEventListener("feedback-request", function (ev) {
      var d = ev.detail || {};
      chrome.webview.postMessage(
        JSON.stringify({ id: uid(), kind: KIND_FEEDBACK_REQUEST, payload: { message: d.message } }));
    });
  }

  function findWidget() {
    return document.querySelector("dsl-authoring-chat");
  }

  // Wire now if present; otherwise observe until the element mounts.
  var existing = findWidget();
  if (existing) {
    wireWidget(existing);
  } else {
    var obs = new MutationObserver(function () {
      var w = findWidget();
      if (w) { wireWidget(w); obs.disconnect(); }
    });
    // This script is injected via AddScriptToExecuteOnDocumentCreatedAsync, which runs
    // BEFORE the DOM is built — document.documentElement is often null here, and
    // observe(null) throws "parameter 1 is not of type 'Node'", aborting the rest of
    // this IIFE (so the chrome.webview message listener below never registers and the
    // host->widget bridge — set_import_offer / set_host_context / host_result — silently
    // breaks). Observe the Document node (always present); subtree:true still catches the
    // widget mounting under <html>.
    obs.observe(document.documentElement || document, { childList: true, subtree: true });
  }

  // C# -> JS: host_result frames carrying the matching id. Resolve the
  // widget's waiter via its public resolve methods.
  window.chrome.webview.addEventListener("message", function (ev) {
    var frame = ev.data;
    if (typeof frame === "string") { try { frame = JSON.parse(frame); } catch (e) { return; } }
    if (!frame) return;
    // Host -> widget push: feed the Revit selection to the agent as context
    // (parity with the playground's editor-selection context). No id-correlation.
    if (frame.kind === "set_host_context") {
      var sw = findWidget();
      if (sw && typeof sw.setHostContext === "function") { sw.setHostContext(frame.payload || null); }
      return;
    }
    // Host -> widget push: refresh the import-availability signal (the import
    // card) at runtime without re-navigating. Matches `type` OR `kind` to be robust.
    if (frame.kind === "native_write_authority") {
      var aw = findWidget();
      if (aw && typeof aw.reportNativeWriteAuthority === "function") { aw.reportNativeWriteAuthority(frame); }
      return;
    }
    if (frame.kind === "native_import_issue") {
      var iw = findWidget();
      if (iw && typeof iw.reportNativeImportIssue === "function") { iw.reportNativeImportIssue(frame); }
      return;
    }
    if (frame.kind === "native_operation_hold") {
      var hw = findWidget();
      if (hw && typeof hw.reportNativeOperationHold === "function") { hw.reportNativeOperationHold(frame); }
      return;
    }
    if (frame.kind === "revit_dialog_block") {
      var dw = findWidget();
      if (dw && typeof dw.reportRevitDialogBlock === "function") { dw.reportRevitDialogBlock(frame); }
      return;
    }
    if (frame.kind === "host_document_release_notice") {
      var nw = findWidget();
      if (nw && typeof nw.reportHostDocumentReleaseNotice === "function") { nw.reportHostDocumentReleaseNotice(frame); }
      return;
    }
    if (frame.kind === "native_edit_notice") {
      var ew = findWidget();
      if (ew && typeof ew.reportNativeEditNotice === "function") { ew.reportNativeEditNotice(frame); }
      return;
    }
    if (frame.kind === "set_import_offer" || frame.type === "set_import_offer") {
      var rw = findWidget();
      if (rw && typeof rw.setImportOffer === "function") { rw.setImportOffer(frame.payload || null); }
      return;
    }
    // Host -> widget push: Revit document activated — tell the widget to switch
    // to the given project (spec §6.3). The full frame is passed so the widget
    // can extract projectId, projectName, and any other fields it needs.
    if (frame.kind === "switch_project" || frame.type === "switch_project") {
      var sw2 = findWidget();
      if (sw2 && typeof sw2.switchProject === "function") { sw2.switchProject(frame); }
      return;
    }
    // Host -> widget push: Revit document closed — tell the widget to park the
    // session (spec §6.4). Passes the projectId so the widget can target the
    // correct session when multiple documents are warm-cached.
    if (frame.kind === "close_project" || frame.type === "close_project") {
      var cw = findWidget();
      if (cw && typeof cw.closeProject === "function") { cw.closeProject(frame.projectId); }
      return;
    }
    // Host -> widget push: the attached document's saved state changed (a first
    // save, or a switch to another document). Always carries a value — the marker
    // is state, so there is no "withdrawn", only the other value.
    if (frame.kind === "set_document_saved_state" || frame.type === "set_document_saved_state") {
      var ss = findWidget();
      if (ss && typeof ss.setDocumentSavedState === "function") { ss.setDocumentSavedState(frame.payload || null); }
      return;
    }
    if (frame.kind === "project_context_ready" || frame.type === "project_context_ready") {
      var readyWidget = findWidget();
      if (readyWidget && typeof readyWidget.acknowledgeHostReadiness === "function") {
        readyWidget.acknowledgeHostReadiness(frame);
      }
      return;
    }
    if (frame.kind === "project_context_error" || frame.type === "project_context_error") {
      var errorWidget = findWidget();
      if (errorWidget && typeof errorWidget.reportHostReadinessError === "function") {
        errorWidget.reportHostReadinessError(frame);
      }
      return;
    }
    // Host -> widget push: this design already belongs to ANOTHER file. The widget
    // raises the offer it already has ("Connect to a new Lanlafen AI project"), which
    // mints a fresh design for this file and lets the import card fill it from the
    // open model. Carries claimedPath so the offer can name the file that holds it.
    if (frame.kind === "project_claim_conflict" || frame.type === "project_claim_conflict") {
      var cc = findWidget();
      if (cc && typeof cc.reportClaimConflict === "function") {
        cc.reportClaimConflict((frame.payload || {}).claimedPath || null);
      }
      return;
    }
    if (frame.kind !== KIND_HOST_RESULT || !frame.id) return;
    var req = pending[frame.id];
    delete pending[frame.id];
    var widget = findWidget();
    if (!widget || !req || !req.detail.session_id || req.detail.session_id !== widget.sessionId
        || !req.detail.documentIncarnation
        || req.detail.documentIncarnation !== window.__DSL_AUTHORING_CONFIG__.documentIncarnation) return;
    if (req.kind === KIND_HOST_QUERY && typeof widget.resolveHostQuery === "function") {
      widget.resolveHostQuery(frame.id, frame.payload);
    } else if (req.kind === KIND_PICK_REQUEST && typeof widget.resolvePick === "function") {
      widget.resolvePick(frame.id, frame.payload);
    }
  });
})();
""";
}
