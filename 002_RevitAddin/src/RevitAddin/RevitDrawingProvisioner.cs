/*
 * Keeps an in-memory index of native drawing receipts read from DataStorage elements, and uses it
 * to create or reuse native drawings. RevitDrawingReceiptIndex scans the document lazily on first
 * lookup, then folds in the DataStorage changes that Observe queued, turning any change to an
 * already indexed receipt into a failure that every later read throws. RevitDrawingProvisioner
 * validates a permit, checks the accepted checkpoint and looks up a receipt by project, branch,
 * source and purpose; it reuses a found receipt or creates the drawing and its receipt in one
 * transaction inside a preservation context. The index takes in a written receipt through Accepted
 * only when the write reports "created", and exceptions become refusals.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;
using DB = Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Observe ignores changes until Load has run, because Load's full scan already covers whatever
/// existed before it; every lookup therefore calls Load before Refresh.
/// </summary>
internal sealed class RevitDrawingReceiptIndex
{
    private readonly DB.Document _document;
    /// <summary>
    /// Add throws when two receipts with different StorageUniqueId claim one project, branch,
    /// source and purpose key.
    /// </summary>
    private readonly Dictionary<(string Project, string Branch, string Source, string Purpose), NativeDrawingReceipt> _byPurpose = new();
    /// <summary>
    /// A null value marks a native UID claimed by more than one storage, so FindByNativeUniqueId
    /// answers null for it; once null, a later Add keeps it null.
    /// </summary>
    private readonly Dictionary<string, NativeDrawingReceipt> _byNativeUid = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by storage element id; its count is the receipt count held against MaximumReceipts.
    /// </summary>
    private readonly Dictionary<long, NativeDrawingReceipt> _byElement = new();
    /// <summary>
    /// Storage ids queued by Observe and not yet reread; Refresh empties it on every call.
    /// </summary>
    private readonly HashSet<long> _changed = new();
    private bool _loaded;
    /// <summary>
    /// Nothing clears this once set: Observe stops queuing, and every later Find,
    /// FindByNativeUniqueId or DemandCapacity throws it from Refresh.
    /// </summary>
    private string? _failure;

    internal RevitDrawingReceiptIndex(DB.Document document) => _document = document;
    /// <summary>
    /// Rises once per full scan; a Load that throws leaves _loaded false, so the next lookup scans
    /// again and counts again.
    /// </summary>
    internal int ScanCount { get; private set; }
    internal int PendingChangeCount => _changed.Count;
    internal int ReceiptCount => _byElement.Count;

    internal NativeDrawingReceipt? Find(string project, string branch, string source, string purpose)
    {
        Load();
        Refresh();
        return _byPurpose.GetValueOrDefault((project, branch, source, purpose));
    }

    internal NativeDrawingReceipt? FindByNativeUniqueId(string nativeUniqueId)
    {
        Load();
        Refresh();
        return _byNativeUid.GetValueOrDefault(nativeUniqueId);
    }

    internal void DemandCapacity()
    {
        Load();
        Refresh();
        DemandNewReceiptCapacity();
    }

    /// <summary>
    /// Added and modified ids are filtered to DataStorage. The deleted-id call here takes no
    /// filter, so deletions are narrowed to ids already indexed.
    /// </summary>
    internal void Observe(DocumentChangedEventArgs change)
    {
        if (!_loaded || _failure is not null ||
            !RevitDocumentKeys.IsSameDocument(_document, change.GetDocument(), Log.Logger)) return;
        try
        {
            using var filter = new ElementClassFilter(typeof(DataStorage));
            var ids = change.GetAddedElementIds(filter)
                .Concat(change.GetModifiedElementIds(filter))
                .Concat(change.GetDeletedElementIds().Where(id => _byElement.ContainsKey(id.Value)));
            foreach (var id in ids)
            {
                if (_changed.Contains(id.Value))
                    continue;
                // Past 4096 distinct pending ids the index fails instead of dropping changes, so
                // the next read refuses rather than trusting an incomplete picture.
                if (_changed.Count >= 4096)
                {
                    _failure = "Too many drawing receipts changed before their next read.";
                    break;
                }
                _changed.Add(id.Value);
            }
        }
        catch (Exception ex)
        {
            // A failure to read the change event is treated like an overflow: the index cannot
            // know what changed, so it stops answering.
            _failure = $"Native drawing receipt changes could not be observed: {ex.Message}";
        }
    }

    /// <summary>
    /// Dropping the id from the pending set means Refresh will not reread a storage that Observe
    /// may have queued during the same write; the written receipt is indexed directly.
    /// </summary>
    internal void Accepted(DataStorage storage, NativeDrawingReceipt receipt)
    {
        _changed.Remove(storage.Id.Value);
        Add(storage.Id.Value, receipt);
    }

    /// <summary>
    /// Without the receipt schema no storage can carry a receipt, so the index is marked loaded and
    /// left empty. Only storages passing the schema filter that also read to a receipt are added.
    /// </summary>
    private void Load()
    {
        if (_loaded) return;
        ScanCount++;
        if (Schema.Lookup(RevitDrawingReceipts.ReceiptSchema) is null)
        {
            _loaded = true;
            return;
        }
        using var filter = new ExtensibleStorageFilter(RevitDrawingReceipts.ReceiptSchema);
        using var collector = new FilteredElementCollector(_document);
        foreach (DataStorage storage in collector.OfClass(typeof(DataStorage)).WherePasses(filter))
        {
            var receipt = RevitDrawingReceipts.Read(storage);
            if (receipt is not null) Add(storage.Id.Value, receipt);
        }
        _loaded = true;
    }

    /// <summary>
    /// An indexed id must reread to a receipt whose JSON serialization equals the indexed one. A
    /// deleted storage reads as null and sets the failure too. New ids that read to a receipt are
    /// added, and unreadable new ids are ignored.
    /// </summary>
    private void Refresh()
    {
        if (_failure is not null) throw new InvalidOperationException(_failure);
        foreach (var id in _changed)
        {
            var storage = _document.GetElement(new ElementId(id)) as DataStorage;
            var receipt = storage is null ? null : RevitDrawingReceipts.Read(storage);
            if (_byElement.TryGetValue(id, out var existing))
            {
                if (receipt is not null && JsonSerializer.Serialize(receipt)
                    == JsonSerializer.Serialize(existing)) continue;
                _failure = "An accepted drawing receipt was changed or deleted; its ownership must be reviewed.";
                break;
            }
            if (receipt is not null) Add(id, receipt);
        }
        // Cleared even after the loop breaks on a failure, since that failure now blocks all
        // further reads anyway.
        _changed.Clear();
        if (_failure is not null) throw new InvalidOperationException(_failure);
    }

    /// <summary>
    /// Capacity is demanded only for ids not yet indexed, so re-adding an indexed receipt never
    /// trips the limit. With MaximumReceipts receipts already held, a new id throws before any
    /// dictionary changes.
    /// </summary>
    private void Add(long id, NativeDrawingReceipt receipt)
    {
        if (!_byElement.ContainsKey(id)) DemandNewReceiptCapacity();
        var key = (receipt.ProjectId, receipt.Publication.BranchId, receipt.SourceId, receipt.Purpose);
        if (_byPurpose.TryGetValue(key, out var prior) && prior.StorageUniqueId != receipt.StorageUniqueId)
            throw new InvalidOperationException("Several native drawing receipts claim the same source and purpose.");
        _byPurpose[key] = receipt;
        _byNativeUid[receipt.NativeUniqueId] = _byNativeUid.TryGetValue(receipt.NativeUniqueId, out var conflictingNative)
            && (conflictingNative is null || conflictingNative.StorageUniqueId != receipt.StorageUniqueId)
                ? null!
                : receipt;
        _byElement[id] = receipt;
    }

    private void DemandNewReceiptCapacity()
    {
        if (_byElement.Count >= RevitDrawingReceipts.MaximumReceipts)
            throw new InvalidOperationException(
                "The document reached its native drawing receipt limit.");
    }
}

/// <summary>
/// Owns one receipt index and a lazily created acceptance reader for one document. Dispose marks it
/// retired, so later Provision calls refuse and report that nothing was written.
/// </summary>
internal sealed class RevitDrawingProvisioner : IDisposable
{
    private readonly DB.Document _document;
    private readonly RevitDrawingReceiptIndex _receipts;
    private RevitDrawingAcceptance? _acceptance;
    private bool _disposed;

    public RevitDrawingProvisioner(DB.Document document)
    {
        _document = document;
        _receipts = new RevitDrawingReceiptIndex(_document);
    }

    internal DB.Document Document => _document;
    internal int ReceiptScanCount => _receipts.ScanCount;

    public void Dispose()
    {
        _disposed = true;
        _acceptance?.Dispose();
    }

    /// <summary>
    /// The order matters: policy validation, the acceptance check, receipt reuse and the
    /// prior-attempt refusal all run before anything can dirty the document.
    /// </summary>
    internal NativeDrawingResult Provision(
        NativeDrawingPermit permit, NativeDrawingActivity activity)
    {
        var request = new NativeDrawingRequest(permit.Publication, permit.Drawing);
        if (_disposed) return NativeDrawingResult.Refused(
            "The native drawing document was retired.", request.Drawing)
            with { DefinitiveNoEffect = true };
        // This refusal carries no drawing and is not flagged DefinitiveNoEffect.
        if (request.Drawing is null || request.Publication is null)
            return NativeDrawingResult.Refused("A drawing and publication are required.");
        var drawing = request.Drawing;
        var writeEntered = false;
        try
        {
            var error = NativeDrawingPolicy.Validate(drawing);
            if (error is not null) return NoEffect(error, drawing);
            var refusal = CheckAcceptance(request, activity);
            if (refusal is not null) return refusal;
            // A receipt for the same project, branch, source and purpose always wins over creating
            // a new drawing.
            var existing = _receipts.Find(request.Publication.ProjectId,
                request.Publication.BranchId, drawing.SourceId, drawing.Purpose);
            if (existing is not null) return Reuse(
                request, permit.ExpectedNativeUniqueId, existing);
            // Only proof from an ACCEPTED checkpoint may turn a missing owned
            // receipt into a retry target; an indexed but unaccepted UID is
            // in-process evidence of a possibly committed action, not proof.
            if (permit.PriorAttempt || permit.ExpectedNativeUniqueId is not null)
                return NativeDrawingResult.Refused("A previous drawing attempt has no " +
                    "surviving native receipt; review the missing or undone drawing " +
                    "before creating another.", drawing);
            // Commandability (bounded receipt census) before dirtying the
            // document; transaction-exact receipt capacity is demanded again
            // after the transaction.
            _receipts.DemandCapacity();
            RevitDocumentWriteGuard.Demand(_document);
            var preservation = new RevitNativePreservation(_document, false);
            // Registered elements must be selected in THIS preservation
            // context, never inherited from another admitted operation.
            var held = CaptureHeldObservations(preservation, request);
            // writeEntered is passed by ref so the catch below knows whether the write callback
            // began.
            var result = ExecuteDrawingWrite(
                preservation, request, held, ref writeEntered,
                out var storage, out var receipt);
            // Only a "created" result hands the written storage and receipt to the index.
            if (result.Status == "created")
                _receipts.Accepted(storage!, receipt!);
            return result;
        }
        catch (Exception ex)
        {
            // DefinitiveNoEffect holds only when the write callback never ran. An exception from
            // DemandCapacity leaves writeEntered false; a failed commit or verify leaves it true.
            return NativeDrawingResult.Refused(ex.Message, drawing)
                with { DefinitiveNoEffect = !writeEntered };
        }
    }

    private NativeDrawingResult? CheckAcceptance(
        NativeDrawingRequest request, NativeDrawingActivity activity)
    {
        // The acceptance reader is built on first use with the index's Observe as its callback,
        // and is then reused until Dispose.
        var checkpoint = (_acceptance ??= new RevitDrawingAcceptance(_document, _receipts.Observe)).Read();
        var accepted = PublicationOf(checkpoint?.Snapshot);
        var complete = IsCheckpointComplete(
            checkpoint, accepted, request.Publication.ProjectId);
        var refusal = NativeDrawingPolicy.Refusal(
            request.Publication, accepted, activity, complete);
        return refusal is null ? null : NoEffect(refusal, request.Drawing);
    }

    /// <summary>
    /// Complete means the checkpoint is present with no full read owed, no pending changes or
    /// deletions, a matching base hash and operation id, a matching document key and the request's
    /// bound project. When accepted is null, the hash and operation tests pass only if the
    /// outcome's own values are null too.
    /// </summary>
    private bool IsCheckpointComplete(
        AcceptedCheckpoint? checkpoint, NativeDrawingPublication? accepted, string projectId) =>
        checkpoint is not null && !checkpoint.FullReadOwed
        && checkpoint.Outcome.PendingChangeCount == 0
        && checkpoint.PendingDeletions.Count == 0
        && checkpoint.Outcome.AcceptedBaseHash == accepted?.BaseHash
        && checkpoint.Outcome.OperationId == accepted?.OperationId
        && checkpoint.DocumentKey == RevitDocumentKeys.SaveInvariantKeyFor(
            _document, Log.Logger)
        && ProjectBinding.ReadBoundProjectId(_document) == projectId;

    /// <summary>
    /// One observation is captured per referenced element, plus the elevation marker placement when
    /// the viewport's view is a non-template elevation with a verified parent marker. The receipt
    /// passed for the host may be null when it has none or its UID is claimed twice.
    /// </summary>
    private List<RevitNativePreservation.Observation> CaptureHeldObservations(
        RevitNativePreservation preservation, NativeDrawingRequest request)
    {
        var drawing = request.Drawing!;
        var held = RevitDrawingCreator.References(_document, drawing)
            .Select(element => preservation.CaptureDrawingReference(element, drawing))
            .ToList();
        // An existing elevation host is a pre-existing referenced native
        // element; its later creation-time placement link is one more native
        // reference that must be held and re-verified. A placement owned for
        // another project/branch is no reference: the retry gets its own.
        if (drawing.Kind == "viewport" &&
            _document.GetElement(drawing.ViewUniqueId) is DB.ViewSection host
            && host.ViewType == ViewType.Elevation && !host.IsTemplate
            && RevitDrawingCreator.FindVerifiedParentMarker(_document,
                _receipts.FindByNativeUniqueId(host.UniqueId), host,
                request.Publication.ProjectId, request.Publication.BranchId)
                is { } marker)
            held.Add(preservation.CaptureElevationMarkerPlacementReference(
                marker, host));
        return held;
    }

    /// <summary>
    /// The callback sets entered as its first step, and the finally copies it out even when
    /// ExecuteDrawing throws; the storage and receipt outputs are set only on a normal return.
    /// </summary>
    private NativeDrawingResult ExecuteDrawingWrite(
        RevitNativePreservation preservation, NativeDrawingRequest request,
        IReadOnlyList<RevitNativePreservation.Observation> held,
        ref bool writeEntered, out DataStorage? storage,
        out NativeDrawingReceipt? receipt)
    {
        DataStorage? writtenStorage = null;
        NativeDrawingReceipt? writtenReceipt = null;
        var entered = false;
        NativeDrawingResult result;
        try
        {
            result = preservation.ExecuteDrawing(request, () =>
            {
                entered = true;
                Element primary; Element[] placements;
                using (var tx = RevitDocumentWriteGuard.NewTransaction(
                        _document, FennoRaTransactionName.For(
                            TransactionOp.Draw, "Create Drawing")))
                {
                    if (tx.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException(
                            "The native drawing transaction did not start.");
                    (primary, placements) = RevitDrawingCreator.Create(
                        _document, request.Drawing!);
                    // Drawing creation and the receipt write share one transaction, so the receipt
                    // is committed with the elements it names.
                    writtenReceipt = RevitDrawingReceipts.Write(
                        _document, request, primary, placements, out writtenStorage);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "The native drawing transaction did not commit.");
                }
                // Verification, enlisting the held observations and recording run after the
                // commit, so a failure here comes after the document has changed.
                RevitDrawingCreator.Verify(primary, request.Drawing!);
                foreach (var observation in held) preservation.Enlist(observation);
                preservation.RecordCreatedDrawing(
                    primary, placements, writtenStorage, writtenReceipt);
                return ResultWithBounds("created", null, writtenReceipt, primary);
            });
        }
        finally
        {
            writeEntered = entered;
        }
        storage = writtenStorage;
        receipt = writtenReceipt;
        return result;
    }

    private static NativeDrawingResult NoEffect(string reason, NativeDrawingSpec drawing) =>
        NativeDrawingResult.Refused(reason, drawing) with { DefinitiveNoEffect = true };

    /// <summary>
    /// Reuse never recreates anything. A fingerprint that differs from the stored RequestHash, or
    /// an expected native UID naming another element, is a conflict; otherwise the receipt's status
    /// chooses deleted, conflict or, for any other value, reused.
    /// </summary>
    private NativeDrawingResult Reuse(
        NativeDrawingRequest request, string? expectedNativeUniqueId, NativeDrawingReceipt prior)
    {
        if (prior.RequestHash != RevitDrawingReceipts.Fingerprint(request.Drawing!) ||
            (expectedNativeUniqueId is not null && expectedNativeUniqueId != prior.NativeUniqueId))
            return Result("conflict", "This source and purpose already name a different native drawing request.", prior);
        var status = RevitDrawingReceipts.Status(_document, prior);
        if (status == "deleted") return Result("deleted", "The owned drawing was deleted and will not be recreated.", prior);
        if (status == "conflict") return Result("conflict", "The drawing ownership or supporting native elements changed; the drawing is preserved.", prior);
        return Result("reused", "The existing drawing is preserved, including any human edits.", prior);
    }

    /// <summary>
    /// Only viewports get paper bounds. OutOfSheetBounds stays null when the sheet cannot be found
    /// or its bounds are unavailable.
    /// </summary>
    private NativeDrawingResult ResultWithBounds(
        string status, string? reason, NativeDrawingReceipt receipt, DB.Element target)
    {
        var result = Result(status, reason, receipt);
        if (target is not DB.Viewport viewport) return result;
        var bounds = RevitDrawingCreatorAnnotations.ViewportBoundsOf(viewport);
        var outside = _document.GetElement(viewport.SheetId) is DB.ViewSheet sheet
            && RevitDrawingCreatorAnnotations.SheetBoundsOf(_document, sheet) is { } sheetBounds
            ? RevitDrawingCreatorAnnotations.IsOutOfBounds(bounds, sheetBounds)
            : (bool?)null;
        return result with
        {
            PaperBounds = bounds,
            OutOfSheetBounds = outside
        };
    }

    /// <summary>
    /// Reports identity taken from the receipt rather than the request, so reuse and conflict
    /// answers name what the document actually holds.
    /// </summary>
    private static NativeDrawingResult Result(string status, string? reason, NativeDrawingReceipt receipt) =>
        new(status, reason, receipt.NativeUniqueId, receipt.SourceId, receipt.Purpose,
            receipt.Kind, receipt.RelatedUniqueIds);

    /// <summary>
    /// Returns null unless all four strings are non-empty and ContentRevision has a value; a
    /// snapshot whose BaseHash is "" yields null, and the checkpoint can then never match a
    /// request.
    /// </summary>
    internal static NativeDrawingPublication? PublicationOf(ModelSnapshot? snapshot) =>
        snapshot is null || snapshot.ProjectId is not { Length: > 0 }
        || snapshot.BranchId is not { Length: > 0 }
        || snapshot.BaseHash is not { Length: > 0 }
        || snapshot.OperationId is not { Length: > 0 }
        || snapshot.ContentRevision is null
            ? null
            : new(snapshot.ProjectId, snapshot.BranchId,
                snapshot.BaseHash, snapshot.OperationId, snapshot.ContentRevision.Value);
}
