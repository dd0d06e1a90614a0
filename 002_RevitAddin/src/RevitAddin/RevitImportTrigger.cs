using System.Globalization;
using System.Runtime.InteropServices;
using RevitAddin.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Raises the Revit ExternalEvent that carries the Import → Send pipeline.
///
/// Revit's ExternalEvent.Raise is "possible at any time", and Execute finally runs on Revit's
/// main thread (Revit API Developers Guide): Raise may therefore be called from a background
/// thread. The import itself MUST run inside Execute: only Revit's API-callback mode
/// permits document access.
/// </summary>
public sealed partial class RevitImportTrigger : IExternalEventHandler
{
  /// <summary>
  /// The pre-export validation's wait for the service's answers.
  /// </summary>
  private static readonly TimeSpan ImportPreflightTimeout = TimeSpan.FromSeconds(60);

  /// <summary>
  /// Read fresh on every use. A client that changed since binding fails the reference checks, which
  /// then retire the import.
  /// </summary>
  private readonly Func<ServiceClient?> _serviceClient;
  private readonly Func<Document?> _activeDocument;
  private readonly RevitImportPreBinder _preBinder;
  private readonly ILogger _log;
  private readonly ForwardApplyCoordinator? _coordinator;
  private readonly Action<string, string>? _reportFailure;
  private ExternalEvent? _event;

  /// <summary>
  /// One pending import: both halves of a project's sync state (the resolved service client and
  /// the WebView session that names its import) plus the document those writes go to. Swapped
  /// wholesale under <see cref="_contextGate"/>; only <see cref="Attempt"/> changes in place, under
  /// the same lock — a retained ExternalEvent instance could otherwise carry project A's session
  /// into project B's document+client.
  /// </summary>
  private sealed record ImportContext(
    string SessionId,
    string SessionToken,
    Document Document,
    ServiceClient Client)
  {
    internal ImportAttempt? Attempt { get; set; }
  }

  /// <summary>
  /// One attempt's direct-upload state. The network half runs detached
  /// (<b>never awaited or waited on from Execute</b>); <c>Running</c>/<c>Failure</c> move under the
  /// context lock, read in phase two under the same lock.
  /// </summary>
  private sealed class DirectUpload
  {
    /// <summary>
    /// Starts true because the upload object is created only when its run is about to start.
    /// </summary>
    internal bool Running { get; set; } = true;

    /// <param name="tempDir">the throwaway export directory, removed ONLY by this upload's own outcome
    /// path</param>
    /// <param name="cancellation">cancelled on retirement — a superseded or switched attempt's detached
    /// upload stops instead of running unobserved</param>
    internal DirectUpload(string tempDir, CancellationTokenSource cancellation)
    {
      TempDir = tempDir;
      Cancellation = cancellation;
    }

    internal string TempDir { get; }
    internal CancellationTokenSource Cancellation { get; }
    internal Exception? Failure { get; set; }

    /// <summary>
    /// Set once the outcome path's first retirement gesture was sent.
    /// </summary>
    internal bool IntakeSent { get; set; }
  }

  private RevitImportTrigger.ImportContext? _context;

  // 1-deep conveyor: the latest pending context, swapped wholesale under _contextGate by Raise.
  // An ExternalEvent's Raise signals once, so the backlog is bounded to one.
  private RevitImportTrigger.ImportContext? _pending;

  private readonly object _contextGate = new();

  public RevitImportTrigger(
    Func<ServiceClient?> serviceClient,
    Func<Document?> activeDocument,
    RevitImportPreBinder preBinder,
    ILogger log,
    ForwardApplyCoordinator? coordinator = null,
    Action<string, string>? reportFailure = null)
  {
    _serviceClient = serviceClient ?? throw new ArgumentNullException(nameof(serviceClient));
    _activeDocument = activeDocument ?? throw new ArgumentNullException(nameof(activeDocument));
    _preBinder = preBinder ?? throw new ArgumentNullException(nameof(preBinder));
    _log = log ?? throw new ArgumentNullException(nameof(log));
    _coordinator = coordinator;
    _reportFailure = reportFailure;
  }

  public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

  /// <summary>
  /// Bind the import to the WebView2 session that tagged the request and the Revit document
  /// open then. Called when a session becomes ready, and again when a model is opened
  /// or activated — the binding follows the active document.
  /// </summary>
  public void SetSession(string sessionId, string sessionToken, Document? document)
  {
    lock (_contextGate)
    {
      var current = _context;

      // An identical re-bind (the WebView can re-announce a session on navigation) is a no-op:
      // clearing an in-flight import's context would strand it at phase two.
      if (current is { } bound
        && bound.SessionId == sessionId && bound.SessionToken == sessionToken
        && ReferenceEquals(bound.Document, document)
        && ReferenceEquals(bound.Client, _serviceClient()))
        return;

      // A pending import is dropped and its upload cancelled: phase two must not ingest the OLD
      // import's outcome under the next binding.
      _pending = null;
      // Cancel before the swap: once _context changes, the old upload can no longer identify
      // itself as current, and EndDirectUpload will then decline to re-queue it.
      CancelUpload(current);
      // With no document or no resolved client there is no binding, and Raise will then ignore
      // requests.
      _context = document is not null && _serviceClient() is { } client
        ? new ImportContext(sessionId, sessionToken, document, client)
        : null;
    }
  }

  /// <summary>Clear the binding (phase one or two failed, or the session went away): a stale
  /// session id must not be replayed against a later project's WebView.</summary>
  public void ClearSession()
  {
    lock (_contextGate)
    {
      CancelUpload(_context);
      _context = null;

      // A retired session's queued import is retired too.
      _pending = null;
    }
  }

  public void Raise()
  {
    // Bind must have been called first; until then, requests are logged and dropped.
    if (_event is null)
    {
      _log.Warning("[import] no ExternalEvent bound; ignoring import request");
      return;
    }

    // 1-deep conveyor: the latest context wins.
    lock (_contextGate)
    {
      if (_context is null)
      {
        _log.Warning("[import] no bound document and session; ignoring import request");
        return;
      }

      // The pending slot is filled before the event is raised. Execute may run as soon as Raise is
      // called, and it must find the context already there.
      _pending = _context;
    }

    // Raised outside the lock so the gate is not held across the host call.
    _event.Raise();
    App.WakeRevitMessageLoop();
  }

  public string GetName() => "Lanlafen AI Revit import";

  private void AcceptCurrent(ImportContext context, ImportAttempt attempt,
    CancellationToken token, Action accept)
  {
    lock (_contextGate)
    {
      // The token is checked under the same gate that CancelUpload runs under, so a retirement
      // either lands before this check and throws, or waits until accept() has returned.
      token.ThrowIfCancellationRequested();
      // The evidence fence: SAME context and attempt, SAME requested reconnect, SAME valid active
      // document, SAME connection and the SAME native evidence incarnation.
      var activeDocument = !context.Document.IsValidObject ? null : _activeDocument();
      if (!ReferenceEquals(_context, context) || !ReferenceEquals(context.Attempt ?? attempt, attempt)
        || (attempt.Recovery is { } baselineRequest && App.ReconnectRequested != baselineRequest)
        || activeDocument is null || !activeDocument.IsValidObject
        || !context.Document.Equals(activeDocument)
        || !ReferenceEquals(context.Client, _serviceClient())
        || (attempt.EvidenceIncarnation
          != RevitDocumentWriteGuard.NativeEvidenceIncarnation(context.Document)))
      {
        throw new InvalidOperationException(
          "The import session was retired before native acceptance.");
      }

      // accept() runs inside the lock, so no rebind can slip in between the fence and the
      // acceptance.
      RevitDocumentWriteGuard.Demand(context.Document);
      accept();
    }
  }

  /// <summary>Reference-identity freshness under the gate — a callback that found the
  /// context swapped must not resume the old import against the new project.</summary>
  private bool IsCurrent(ImportContext context)
  {
    lock (_contextGate)
    {
      return ReferenceEquals(_context, context);
    }
  }

  private static IReadOnlyDictionary<string, long>? BuildTagMap(
    IReadOnlyDictionary<string, string>? elementTags)
  {
    if (elementTags is not { Count: > 0 })
      return null;
    var map = new Dictionary<string, long>(elementTags.Count);
    // Values that do not parse are dropped, not rejected. For example, {"a":"42","b":"x"} gives
    // {"a":42}.
    foreach (var pair in elementTags)
      if (long.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
        map[pair.Key] = uid;
    // An empty result is reported as null, the same as having no tags at all.
    return map.Count > 0 ? map : null;
  }

  // ── Direct upload ──────────────────────────────────────────────────────────────────────────

  /// <summary>
  /// Hand the gzipped native export to the detached <see cref="DirectImportUploadRun"/>. The run is
  /// started on the threadpool; it removes the temp directory, records its outcome, abandons the
  /// intent when it gives up, and re-raises the import when it ends. Phase two reads
  /// <c>Failure</c> only after the upload ended.
  /// </summary>
  private void StartDirectUpload(ImportContext context, ImportAttempt attempt,
    DirectUpload upload, ImportUploadPlan plan, GzippedIfc file)
  {
    _log.Information("[import] uploading {Bytes} gzipped bytes to cloud storage for session {Session}",
      file.GzipSize, context.SessionId);

    var run = new DirectImportUploadRun(
      message => _log.Information("{Message}", message),
      (ex, message) => _log.Warning(ex, "{Message}", message));

    // The task is discarded on purpose: the run reports back only through these callbacks, and
    // Execute never blocks on it.
    _ = Task.Run(() => run.ExecuteAsync(
      DirectImportUploadRun.Upload(context.Client, attempt.Intent, plan, file, context.SessionToken),
      upload.Cancellation,
      () => DeleteImportTempDir(upload.TempDir),
      failure => EndDirectUpload(context, upload, failure),
      () => context.Client.ModelIntents.Abandon(attempt.Intent),
      RaiseImportAgain
    ));
  }

  /// <summary>
  /// Set <c>Running=false</c> AND record the Failure in ONE critical section, atomic w.r.t.
  /// <b>any context swap</b> — <c>true</c> ⇔ re-enter phase two, <b>re-checked here at completion,
  /// not judged at the call</b>.
  /// </summary>
  private bool EndDirectUpload(ImportContext context, DirectUpload upload, Exception? failure)
  {
    lock (_contextGate)
    {
      upload.Running = false;
      upload.Failure = failure;

      // Both conditions are read under the gate that SetSession and ClearSession hold, so an
      // upload that a rebind retired never queues its outcome into the next binding's pending
      // slot.
      var current = ReferenceEquals(_context, context) && IsAttemptUpload(context, upload);
      // Phase two is queued only for the context and attempt that own this upload; a false result
      // leaves any newer pending import in place.
      if (current) _pending = context;
      return current;
    }
  }

  private static bool IsAttemptUpload(ImportContext context, DirectUpload upload) =>
    ReferenceEquals(context.Attempt?.Upload, upload);

  private void RaiseImportAgain()
  {
    // A local copy keeps the null check and the call on the same instance.
    if (_event is { } event_)
    {
      event_.Raise();
      App.WakeRevitMessageLoop();
    }
  }

  /// <summary>
  /// Has the upload ended? Read under the lock. A running upload is reported as still uploading;
  /// a failed one forgets the attempt.
  /// </summary>
  private bool DirectUploadFinished(ImportContext context, ImportAttempt attempt)
  {
    var direct = attempt.Upload;
    // An attempt without a direct upload has nothing to wait for.
    if (direct is null) return true;

    bool running;
    Exception? failure;
    // Both fields are copied in one critical section because EndDirectUpload writes them together;
    // reading them apart could pair Running=true with a later failure.
    lock (_contextGate)
    {
      running = direct.Running;
      failure = direct.Failure;
    }

    return DirectImportUpload.MayContinue(running, failure,
      () => ReportStillUploading(context),
      () => ForgetAttempt(context, attempt));
  }

  private void ReportStillUploading(ImportContext context)
  {
    _log.Information("[import] the direct upload is still running; the import continues when " +
      "it ends");
    App.ReportNativeImportIssue?.Invoke(context.Document, context.SessionId,
      "The import is still uploading.", false);
  }

  /// <summary>
  /// Undo <see cref="AcceptCurrent"/> with the same attempt fence, then abandon the intent. A reference
  /// identity comparison is sufficient; no copied attempt record can satisfy it.
  /// </summary>
  private void ForgetAttempt(ImportContext context, ImportAttempt attempt)
  {
    lock (_contextGate)
    {
      // A newer attempt that already replaced this one is left alone; only the matching reference
      // is cleared.
      if (ReferenceEquals(context.Attempt, attempt)) context.Attempt = null;
    }

    // Called outside the lock so the gate is not held across the client call.
    context.Client.ModelIntents.Abandon(attempt.Intent);
  }

  /// <summary>Retire the context's running upload.</summary>
  private static void CancelUpload(ImportContext? retiring)
  {
    var direct = retiring?.Attempt?.Upload;
    // Only a running upload is cancelled. Running is cleared under the same gate in
    // EndDirectUpload, so a finished upload's token is never touched here.
    if (direct is { Running: true }) direct.Cancellation.Cancel();
  }

  /// <summary>
  /// Remove an import's throwaway temp export directory. A cleanup failure is logged as a
  /// warning rather than swallowed.
  /// </summary>
  private void DeleteImportTempDir(string? tempDir)
  {
    try
    {
      ImportTempDirectory.Delete(tempDir);
    }
    catch (Exception ex)
    {
      // The failure is logged and not rethrown, so a cleanup problem does not change the upload's
      // recorded outcome.
      _log.Warning(ex, "[import] temp export dir {Dir} not cleaned up — it is leaked on disk", tempDir);
    }
  }

  // ── Explicit per-pipeline-attempt broker ─────────────────────────────────────────────────────

  /// <summary>
  /// One command's own transient state: the durable intent, which exported ids its validation saw,
  /// and a reference-identity upload owner.
  /// </summary>
  private sealed record ImportAttempt(
    ModelMutationIntent Intent,
    IReadOnlyDictionary<string, long>? ExportedElementIds,
    long NativeRevision,
    string EvidenceIncarnation,
    string IntentDigest,
    bool ObjectRef,
    long RawSize,
    DirectUpload? Upload,
    ReconnectRequest? Recovery);
}
