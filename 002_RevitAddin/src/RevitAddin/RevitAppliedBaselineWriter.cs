/*
 * Ends one apply pass and records what it applied. CompletePass merges the pass's fingerprints
 * with the baseline already stored in the document, then reads back every element the pass wrote,
 * plus any newly recorded element whose wall-opening frame needs refreshing. It throws if those
 * reads give a rollback reason, then reads the still-open deferrals unless the pass was canceled.
 * It writes pending stamps only when something was written or recorded anew, and then calls
 * Persist. Both methods share _readBaseline, keyed by documentKey, for deferred reads and pending
 * stamps.
 */
using System.Collections.Generic;
using Serilog;

namespace RevitAddin;
using global::RevitAddin.Core;

/// <summary>Seals one pass, inside the pass's own group: the reads of what
/// it wrote, the open deferrals, and the stamps they name. The record opens its
/// own transaction, suppresses the failures that transaction raises, and reads
/// its payload back to confirm what was stored.</summary>
internal sealed class RevitAppliedBaselineWriter
{
    /// <summary>
    /// Shared per-document state: CompletePass defers reads into it and Persist asks it which
    /// stamps are still pending.
    /// </summary>
    private readonly ReverseReadBaseline _readBaseline;
    private readonly ILogger _log;
    /// <summary>
    /// Both factories are invoked only when a pass writes stamps; when a factory is null, null is
    /// passed on to WritePendingStamps.
    /// </summary>
    private readonly System.Func<RevitNativePreservation>? _preservation;
    private readonly System.Func<System.Func<long, bool>>? _owned;

    public RevitAppliedBaselineWriter(
        ReverseReadBaseline readBaseline,
        ILogger log,
        System.Func<RevitNativePreservation>? preservation = null,
        System.Func<System.Func<long, bool>>? owned = null)
    {
        _readBaseline = readBaseline;
        _log = log;
        _preservation = preservation;
        _owned = owned;
    }

    /// <summary>One pass's ending: the written elements read, every still-open
    /// deferral read, the pending stamps written, then the record.</summary>
    public PassEvidence CompletePass(
        Autodesk.Revit.DB.Document document,
        string documentKey,
        IReadOnlyDictionary<string, AppliedBaselineRecord> fingerprints,
        int appliedThisPass,
        ForwardPassEchoes echoes,
        RevitTrackedFieldReader reader,
        IClock clock,
        PassDeadline readDeadline,
        PassDeadline stampDeadline,
        bool canceled,
        IReadOnlyDictionary<long, IReadOnlySet<string>> heldFields,
        IReadOnlySet<string>? selectedNames = null)
    {
        // Taken before any read below runs, and passed to both the rollback verdict and the
        // returned evidence.
        var undrained = _readBaseline.Undrained(documentKey);
        // The element ids of the selected fingerprints; null when there is no selection, and
        // handed to ReadWritten as the carried set.
        var carried = selectedNames is null
            ? null
            : fingerprints.Where(pair => selectedNames.Contains(pair.Key)).Select(pair => pair.Value.ElementId).ToHashSet();
        var existing = AppliedBaselineStorage.Read(document);
        fingerprints = AppliedBaselineWrite.ForSelectedChanges(existing, fingerprints, selectedNames);
        // Compared against the baseline stored before the merge, so only elements whose records
        // are new to the document appear here.
        var recorded = AppliedBaselineWrite.ElementsRecordedAnew(existing, fingerprints);
        // A set, so an element that was both written and recorded anew is read only once.
        var reads = new HashSet<long>(echoes.WrittenElementIds);
        foreach (var id in recorded)
        {
            // The read is deferred in the baseline as well as added to this pass's reads.
            if (reader.WallOpeningFrameNeedsRefresh(_readBaseline, documentKey, id))
            {
                _readBaseline.DeferRead(documentKey, id);
                reads.Add(id);
            }
        }

        var mandatory = RevitReverseReadBaselines.ReadWritten(
            document, _readBaseline, documentKey, reader, reads, _log, heldFields, carried);
        // A non-null reason ends the pass here, before deferred reads, stamps or Persist, so
        // nothing of this pass is recorded.
        var rollback = MandatoryReadVerdict.RollbackReason(mandatory.Refusals, undrained);
        if (rollback is not null)
        {
            // When the verdict can name one refused element, the exception carries that element's
            // hold.
            if (MandatoryReadVerdict.RolledBackElementId(mandatory.Refusals) is { } held)
                throw new NativeElementRefusedException(
                    rollback,
                    RevitNativeHoldElement.Of(document, held));
            throw new InvalidOperationException(rollback);
        }

        // A canceled pass skips the deferred reads, and clean is then true.
        var clean = canceled || RevitReverseReadBaselines.ReadDeferred(
            document, _readBaseline, documentKey, reader, readDeadline, clock, _log, heldFields);

        // Without a write in the group or a new record, no stamps are written, and Persist
        // receives false for groupHoldsAWrite.
        var stamping = echoes.GroupHoldsAWrite || recorded.Count > 0;
        var stamps = stamping
            ? RevitReverseReadBaselines.WritePendingStamps(
                document, _readBaseline, documentKey, stampDeadline, clock, _log,
                mandatory.ElementIds.Concat(recorded).ToHashSet(),
                _preservation?.Invoke(), _owned?.Invoke())
            : System.Array.Empty<ReverseReadStampWrite>();
        Persist(document, documentKey, fingerprints, appliedThisPass, stamps, stamping, selectedNames);
        return new PassEvidence(
            stamps, clean, mandatory.ReadCount, mandatory.Refusals.Count, undrained);
    }

    /// <summary>Records the fingerprints the applies just stamped, so the next
    /// pass draws only what the document shows changed since, and confirms the
    /// stored payload by reading it back.</summary>
    /// <param name="stampsWrittenThisPass">This pass's stamps; their elements
    /// no longer count as pending (empty when nothing was stamped).</param>
    public void Persist(
        Autodesk.Revit.DB.Document document,
        string documentKey,
        IReadOnlyDictionary<string, AppliedBaselineRecord> fingerprints,
        int appliedThisPass,
        IReadOnlyCollection<ReverseReadStampWrite> stampsWrittenThisPass,
        bool groupHoldsAWrite,
        IReadOnlySet<string>? selectedNames = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(fingerprints);
        ArgumentNullException.ThrowIfNull(stampsWrittenThisPass);
        // Returns before storage is read or any transaction is opened.
        if (fingerprints.Count == 0 && appliedThisPass == 0)
            return;
        var stamped = stampsWrittenThisPass
            .Select(static stamp => stamp.ElementId)
            .ToHashSet();

        // An element stays marked pending only if the baseline still holds its stamp pending and
        // this pass did not stamp it. For example, a pending element 7 that appears in this pass's
        // stamps is stored as no longer pending. A null documentKey marks nothing pending.
        var toStore = AppliedBaselineWrite.WithStampsPending(
            fingerprints,
            elementId => documentKey is not null
                         && _readBaseline.StampPending(documentKey, elementId)
                         && !stamped.Contains(elementId));
        // Reread here so that ShouldWrite compares against what the document stores right now.
        var current = AppliedBaselineStorage.Read(document);
        toStore = AppliedBaselineWrite.ForSelectedChanges(current, toStore, selectedNames);
        if (!AppliedBaselineWrite.ShouldWrite(
                current,
                toStore,
                groupHoldsAWrite))
            return;

        // Serialized once, before the transaction, so the same text can be compared after the
        // commit.
        var payload = AppliedBaselineCodec.Serialize(toStore);
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            document,
            FennoRaTransactionName.RecordAppliedBaselines);
        // Any status other than Started throws, and the using declaration disposes the
        // transaction.
        if (transaction.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
            throw new InvalidOperationException("The required native baseline transaction did not start.");
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        AppliedBaselineStorage.WritePayload(document, payload);
        // A commit that ends in any status other than Committed throws with that status.
        var commitStatus = transaction.Commit();
        if (commitStatus != Autodesk.Revit.DB.TransactionStatus.Committed)
            throw new InvalidOperationException(
                $"The required native baseline transaction did not commit ({commitStatus}).");
        // Any warning raised while reading the stored payload back aborts with that warning as the
        // message.
        var readBack = AppliedBaselineStorage.Read(document, out var canonical, warning =>
        {
            throw new InvalidOperationException(warning);
        });
        // The readback must match on three counts: the canonical text equals the payload
        // ordinally, the entry counts are equal, and every stored key is present with an equal
        // value.
        if (!string.Equals(canonical, payload, System.StringComparison.Ordinal)
            || readBack.Count != toStore.Count
            || toStore.Any(pair => !readBack.TryGetValue(pair.Key, out var value) || pair.Value != value))
            throw new InvalidOperationException("The accepted native baseline changed during metadata commit.");
    }

    /// <summary>One pass's evidence, for the apply-result diagnostics.</summary>
    internal sealed record PassEvidence(
        IReadOnlyList<ReverseReadStampWrite> CommittedStamps,
        bool ReadAll,
        int MandatoryReads,
        int RefusedReads,
        bool HumanChangesUndrained);
}
