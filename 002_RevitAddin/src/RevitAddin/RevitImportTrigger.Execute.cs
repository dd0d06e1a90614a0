using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;

namespace RevitAddin;

public sealed partial class RevitImportTrigger
{
  /// <summary>
  /// Runs the pending import context inside Revit's API callback. Phase one (no attempt yet):
  /// export the document to IFC, gzip it, accept the attempt under the evidence fence and hand the
  /// file to the detached direct upload. Phase two (re-raised when the upload ends): once the upload
  /// finished without failure, read the service's model and pre-bind the imported entities.
  /// </summary>
  public void Execute(UIApplication app)
  {
    ImportContext? context;
    lock (_contextGate)
    {
      context = _pending;
      _pending = null;
    }

    if (context is null || !IsCurrent(context))
      return;

    try
    {
      if (context.Attempt is not { } attempt)
        StartAttempt(context);
      else if (DirectUploadFinished(context, attempt))
        FinishAttempt(context, attempt);
    }
    catch (Exception ex)
    {
      _log.Warning(ex, "[import] import for session {Session} failed", context.SessionId);
      _reportFailure?.Invoke(context.SessionId, ex.Message);
      ClearSession();
    }
  }

  private void StartAttempt(ImportContext context)
  {
    var document = context.Document;
    RevitDocumentWriteGuard.Demand(document);
    var tempDir = ImportTempDirectory.CreateNew();
    var recovery = App.ReconnectRequested;
    var documentKey = RevitDocumentKeys.KeyFor(document, _log);
    var ifcPath = RevitIfcExportPipeline.ExportWithFennoRaPsets(document, tempDir, _log,
      out var exportedElementIds, out _,
      ownsElement: id => _coordinator?.OwnsLiveElement(documentKey, id) == true,
      recovery: recovery);
    if (ifcPath is null)
    {
      DeleteImportTempDir(tempDir);
      throw new InvalidOperationException("The IFC export produced no file.");
    }

    var rawSize = new FileInfo(ifcPath).Length;
    var file = GzippedIfc.Create(ifcPath, ifcPath + ".gz");
    var revision = RevitDocumentWriteGuard.NativeRevision(document);
    using var preflight = new CancellationTokenSource(ImportPreflightTimeout);
    var served = context.Client.GetModelAsync(context.SessionId, context.SessionToken, preflight.Token).GetAwaiter().GetResult();
    var identity = new ModelIdentity(context.Client.ServiceKey, served.OrgId ?? string.Empty, served.ActorId ?? string.Empty,
      served.ProjectId ?? string.Empty, context.SessionId, served.BranchId ?? string.Empty, served.ContentRevision ?? 0);
    // The inline plan carries the gzipped export as base64 inside the request, declared as the
    // artifact's upload registration declares it (sizes, sha256, crc32c).
    var payload = JsonSerializer.SerializeToNode(new UploadIn
      { Crc32c = file.GzipCrc32c, RawSize = rawSize, Sha256 = file.GzipSha256, Size = file.GzipSize })!.AsObject();
    payload["transport"] = JsonSerializer.SerializeToNode(ImportUploadPlan.Inline.Transport);
    payload["gzip_base64"] = Convert.ToBase64String(File.ReadAllBytes(file.GzipPath));
    var intent = new ModelMutationIntent(Guid.NewGuid().ToString("N"), identity,
      $"sessions/{context.SessionId}/import", "POST", payload.ToJsonString());
    var upload = new DirectUpload(tempDir, new CancellationTokenSource());
    var attempt = new ImportAttempt(intent, exportedElementIds, revision,
      RevitDocumentWriteGuard.NativeEvidenceIncarnation(document), file.GzipSha256,
      ObjectRef: false, rawSize, upload, recovery);

    AcceptCurrent(context, attempt, upload.Cancellation.Token, () => context.Attempt = attempt);
    StartDirectUpload(context, attempt, upload, ImportUploadPlan.Inline, file);
  }

  private void FinishAttempt(ImportContext context, ImportAttempt attempt)
  {
    using var timeout = new CancellationTokenSource(ImportPreflightTimeout);
    var model = context.Client.GetModelAsync(context.SessionId, context.SessionToken, timeout.Token)
      .GetAwaiter().GetResult();
    if (!IsCurrent(context))
      return;

    _preBinder.PreBind(context.Document, model, BuildTagMap(null), attempt.ExportedElementIds,
      acceptCurrent: accept => AcceptCurrent(context, attempt, timeout.Token, accept),
      cancellationToken: timeout.Token, recovery: attempt.Recovery,
      recoveryBinding: App.CurrentBinding);
    // The pre-bound import carries the person's edits still unsent: sent now they would re-apply values read before it.
    App.CurrentSender?.DiscardHumanEditsAnImportCarries();

    lock (_contextGate)
    {
      if (ReferenceEquals(context.Attempt, attempt)) context.Attempt = null;
    }
    _log.Information("[import] import for session {Session} pre-bound", context.SessionId);
  }
}
