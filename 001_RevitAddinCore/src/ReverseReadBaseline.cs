using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The DB fingerprint of the last state Privelia AI gave Revit, per document and element.
/// A named type, so the store is a batch concept rather than a per-element one.
/// </summary>
public sealed class ReverseReadBaseline
{
    /// <summary>
    /// Thread-static, so each thread reads its own count of StampOf calls.
    /// </summary>
    internal static long StampProjectionsOnThisThread => t_stampProjections;

    /// <summary>
    /// This is the shared empty set used when a carry has dropped baselines but no held fields, so
    /// KeepHeldFields changes nothing.
    /// </summary>
    private static readonly IReadOnlySet<string> NoHeldFields = new HashSet<string>(StringComparer.Ordinal);

    [ThreadStatic]
    private static long t_stampProjections;

    /// <summary>
    /// These counters only ever grow and are shared by every document. _lastSequence orders reads
    /// against writes: a baseline's ReadAt is compared with the sequence taken when a source write
    /// began. Example: a source write at 7 keeps a dependent baseline read at 9 and requeues one
    /// read at 5.
    /// </summary>
    private long _lastDocumentStateId;
    private long _lastTicketId;
    private long _lastSweepEpoch;
    private long _lastStampGeneration;
    private long _lastSequence;

    private readonly Dictionary<string, DocumentBaselines> _documents = new(StringComparer.Ordinal);
    /// <summary>
    /// Tickets carry the StateId, not the identity, so they still resolve after a rename. After a
    /// clear or close the lookup fails and the ticket is a no-op. A reopened document gets a new
    /// StateId, so an old ticket never settles its keys.
    /// </summary>
    private readonly Dictionary<long, DocumentBaselines> _documentsByStateId = new();
    private readonly Dictionary<string, Dictionary<long, StaleStamp>> _staleStampsOfClearedDocuments = new(StringComparer.Ordinal);
    private readonly Dictionary<int, string> _closingDocuments = new();

    /// <summary>
    /// Records what was read from Revit's database for one element. Converts the
    /// read's caller-shaped values to canonical JSON once; they are compared as JSON
    /// everywhere else, which is the only comparison that survives a DB round trip.
    ///
    /// Returns false when any element of the read was refused. A read group that
    /// carries no element id throws: a later write is located by that element id,
    /// so a baseline under no id could never be invalidated.
    /// </summary>
    public bool Record(string documentIdentity, long sourceElementId, IReadOnlyList<ChangedField> read)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(read);
        var document = DocumentFor(documentIdentity);
        // This sequence is taken before any group is recorded, so every baseline recorded by this
        // call gets a ReadAt greater than it.
        long sourceWrittenAt = ++_lastSequence;
        return Record(document, sourceElementId, read, sourceWrittenAt).Count == 0;
    }

    private List<ReverseReadRefusal> Record(
        DocumentBaselines document,
        long sourceElementId,
        IReadOnlyList<ChangedField> read,
        long sourceWrittenAt,
        (IReadOnlySet<string> Held, IReadOnlyDictionary<string, ElementBaseline> Dropped)? held = null)
    {
        var groups = ReverseTranslator.PartitionByElement(read, sourceElementId);
        // This branch refuses every group, dependents included. It also drops the source element's
        // baselines and pending mark, so the refused read leaves nothing recorded for them.
        if (document.HumanChangeUndrained)
        {
            // The document changed under us and nothing has been compared with what
            // Revit now shows. Recording this read would freeze Revit's own state as
            // the latest user intent, and then a later host read would compare equal
            // to the baseline and be resolved as unchanged and dropped — forever,
            // even after the changes are drained.
            document.RemoveReadFrom(sourceElementId);
            document.Pending.Remove(sourceElementId);
            var refusals = new List<ReverseReadRefusal>();
            foreach (var group in groups)
            {
                document.Remove(group[0].ElementGuid);
                document.RemoveReadFrom(group[0].ElementId);
                refusals.Add(new ReverseReadRefusal(
                    group[0].ElementId,
                    group[0].ElementGuid,
                    ReverseReadRefusal.FieldsOf(group),
                    ReverseReadRefusalReason.DocumentUndrained));
            }
            return refusals;
        }

        var recorded = new List<ReverseReadRefusal>();
        foreach (var group in groups)
        {
            long elementId = group[0].ElementId;
            string key = group[0].ElementGuid;
            // The check runs per group. Groups recorded earlier in the loop stay recorded when a
            // later group throws.
            if (elementId == 0)
                throw new ArgumentException(
                    $"A baseline needs the Revit element id it was read from; '{key}' has none, so a later write to it could not invalidate the baseline.",
                    nameof(sourceElementId));

            // Dependent elements are never recorded from the source's read. They are queued for a
            // read of their own.
            if (elementId != sourceElementId)
            {
                QueueTheDependentsOwnRead(document, key, elementId, sourceWrittenAt);
                continue;
            }

            // Any earlier asynchronous observation of this element is superseded by a
            // committed synchronous write from the same worker.
            document.Pending.Remove(elementId);
            // Privelia AI wrote an edit for this element the host had not delivered. A
            // request landing before the host reports that edit would freeze Revit's
            // not-yet-current state as latest intent; the report then matches its
            // baseline and is resolved away. Refuse the whole key while a host edit is
            // still in flight, naming the fields we did read: they are evidence, but a
            // baseline must not be stored under them.
            if (document.Unsettled.ContainsKey(key))
            {
                recorded.Add(new ReverseReadRefusal(
                    elementId,
                    key,
                    ReverseReadRefusal.FieldsOf(group),
                    ReverseReadRefusalReason.PersonsEditInFlight));
                continue;
            }
            bool mayReplaceLastWriteEvidence = document.ReadMayReplaceTheKeptRecord(elementId, key);
            // A kept record that was compared and did not show the last write is refused with a
            // different reason from one not yet compared.
            if (!mayReplaceLastWriteEvidence && document.KeptRecordJudged(elementId))
            {
                recorded.Add(new ReverseReadRefusal(
                    elementId,
                    key,
                    ReverseReadRefusal.FieldsOf(group),
                    ReverseReadRefusalReason.KeptRecordIsNewerEvenWhenUnchanged));
                continue;
            }
            if (!mayReplaceLastWriteEvidence)
            {
                recorded.Add(new ReverseReadRefusal(
                    elementId,
                    key,
                    ReverseReadRefusal.FieldsOf(group),
                    ReverseReadRefusalReason.KeptRecordMayBeNewerThanTheRead));
                continue;
            }
            // A baseline a write dropped, else the one already loaded, carries the
            // evidence a frame element's captured planar origin is preserved from
            // (RecordDeferredReadRefusals is the caller that holds the write; the
            // synchronous worker falls back to what was loaded).
            var baseline = held?.Dropped.GetValueOrDefault(key)
                ?? document.Elements.GetValueOrDefault(key);
            // Origin evidence is taken only from a baseline read from this same element. A
            // baseline under the key for another element carries none.
            var recorded_ = RecordedFieldsOf(
                group,
                baseline?.ElementId == elementId ? baseline.Fields : null);
            if (held is { } carry)
                // Held fields keep what the dropped baseline had for them, or are
                // left out when it had nothing.
                KeepHeldFields(recorded_, carry.Held, carry.Dropped.GetValueOrDefault(key));
            // Replace marks the stamp stale and drops the kept record unless a room number proof
            // is still owed.
            document.Replace(key, new(elementId, recorded_, ReadAt: ++_lastSequence));
        }
        return recorded;
    }

    private static Dictionary<string, JsonElement> RecordedFieldsOf(
        IEnumerable<ChangedField> element,
        IReadOnlyDictionary<string, JsonElement>? preservedEvidence = null,
        bool acceptFrame = true)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var fieldRead in element)
        {
            // A value that cannot be made canonical gets no baseline, so later comparisons report
            // the field as changed.
            if (!ReverseReadValue.TryCanonical(fieldRead.Value, out var value))
                continue;

            fields[fieldRead.Field] = fieldRead.Field == "origin"
                && fieldRead.WallOpeningFrame is { } frame
                    ? RecordedWallOpeningOrigin(frame, value, preservedEvidence, acceptFrame)
                    : value;
        }
        return fields;
    }

    /// <summary>
    /// Defers this element's read: what a write drops from its baselines is kept,
    /// its baselines are removed, and the element waits in the pending list for
    /// <see cref="RecordDeferredRead"/>.
    /// </summary>
    public void DeferRead(string documentIdentity, long elementId)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        var document = DocumentFor(documentIdentity);
        // KeepWhatAWriteDrops must run before RemoveReadFrom, because it snapshots the baselines
        // that RemoveReadFrom is about to delete.
        document.KeepWhatAWriteDrops(elementId);
        document.RetrimmedByAnotherWrite(elementId);
        document.RemoveReadFrom(elementId);
        document.FennoRaWroteTo(elementId);
        // Queuing an element that is already pending keeps its place in the order and only
        // refreshes its sequence.
        document.Pending.Add(elementId, ++_lastSequence);
    }

    /// <summary>
    /// The host fired a document-changed event: everything not yet compared with it —
    /// deferred elements and baselines alike — is now suspect. The pending list is
    /// cleared in the same step; returns how many elements it held.
    /// </summary>
    public int HumanChangeCaptured(
        string documentIdentity,
        IReadOnlyCollection<long> deletedElementIds,
        IReadOnlyCollection<long> undoRedoElementIds)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(deletedElementIds);
        ArgumentNullException.ThrowIfNull(undoRedoElementIds);
        var document = DocumentFor(documentIdentity);
        // The ids are copied before the change closure, so a rollback replay sees the same ids
        // even if the caller's collections change.
        long[] deleted = [.. deletedElementIds];
        long[] undoneOrRedone = [.. undoRedoElementIds];

        // The count is read before the change clears the pending list.
        int pending = document.Pending.Count;
        document.Change(baselines =>
        {
            baselines.HumanChangeUndrained = true;
            // Each capture bumps this count. Records tied to an earlier count, such as
            // ReadIsTheRecordFromCapture and CapturedChangesAtNewestEnqueue, then no longer match.
            baselines.CapturedChanges++;
            // A deleted element loses its baselines; an undone or redone one keeps
            // them but its stamp is stale.
            foreach (long elementId in deleted)
                baselines.RemoveReadFrom(elementId);
            foreach (long elementId in undoneOrRedone)
                baselines.MarkStampStale(elementId);
            baselines.Pending.Clear();
        });
        return pending;
    }

    /// <summary>
    /// Every captured change has been compared with what Revit shows, so reads may be
    /// recorded again — unless a sweep is still outstanding.
    /// </summary>
    public void HumanChangesDrained(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        DocumentFor(documentIdentity).Change(baselines =>
        {
            // An epoch sweep owns this flag until it completes its full lap.
            if (!baselines.SweepOutstanding)
            {
                baselines.HumanChangeUndrained = false;
                baselines.SweepAwaitsDrain = false;
            }
        });
    }

    /// <summary>
    /// Whether an armed full-model sweep still waits for the document's changes to be
    /// drained.
    /// </summary>
    public bool SweepPending(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        return _documents.TryGetValue(documentIdentity, out var document) && document.SweepAwaitsDrain;
    }

    public long SweepArmed(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        var document = DocumentFor(documentIdentity);
        // Epochs are global and only grow. A completion reported for a lap that began before this
        // arm leaves the sweep outstanding. Example: armed at 3 and completed with 2 keeps 2 < 3
        // outstanding.
        long epoch = ++_lastSweepEpoch;
        document.Change(baselines =>
        {
            // Arming marks the document undrained, so reads are refused until a drain arrives
            // after the lap completes.
            baselines.HumanChangeUndrained = true;
            baselines.SweepAwaitsDrain = true;
            baselines.ArmedSweepEpoch = epoch;
        });
        return epoch;
    }

    public void SweepCompleted(string documentIdentity, long latestEpochWhenTheLapBegan)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        DocumentFor(documentIdentity).Change(baselines =>
            baselines.CompletedSweepEpoch = Math.Max(
                baselines.CompletedSweepEpoch,
                latestEpochWhenTheLapBegan));
    }

    public long LatestSweepArm(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        // Zero means never armed, because epochs start at 1.
        return _documents.TryGetValue(documentIdentity, out var document)
            ? document.ArmedSweepEpoch
            : 0;
    }

    public bool HasCompletedASweep(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        return _documents.TryGetValue(documentIdentity, out var document)
            && document.CompletedSweepEpoch > 0;
    }

    /// <summary>The elements recorded against this document with no read since.</summary>
    public IReadOnlyList<long> PendingReads(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        if (!_documents.TryGetValue(documentIdentity, out var document))
            return [];
        return document.Pending.ToArray();
    }

    public bool IsReadPending(string documentIdentity, long elementId)
        => _documents.TryGetValue(documentIdentity, out var document) && document.Pending.Contains(elementId);

    /// <summary>
    /// Records the deferred read of a pending element; true only when nothing was
    /// refused. An unknown document or an element with no pending mark is a no-op
    /// false.
    /// </summary>
    public bool RecordDeferredRead(
        string documentIdentity,
        long elementId,
        IReadOnlyList<ChangedField> read,
        IReadOnlySet<string>? heldFields = null)
    {
        var refusals = RecordDeferredReadRefusals(
            documentIdentity,
            elementId,
            read,
            heldFields);
        return refusals is { Count: 0 };
    }

    public IReadOnlyList<ReverseReadRefusal>? RecordDeferredReadRefusals(
        string documentIdentity,
        long elementId,
        IReadOnlyList<ChangedField> read,
        IReadOnlySet<string>? heldFields = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(read);
        // The pending mark is consumed here, before any refusal. Its queued sequence becomes the
        // source write sequence, so dependents read after the deferral keep their baselines.
        if (!_documents.TryGetValue(documentIdentity, out var document)
            || !document.Pending.Remove(elementId, out long queuedAt))
            return null;
        // Both the dropped baselines and the no-land mark are taken on every deferred read, even
        // when the record is then refused.
        var dropped = document.TakeWhatAWriteDropped(elementId);
        var unlanded = document.TakeUnlandedFields(elementId, read, heldFields);
        return Record(
            document,
            elementId,
            read,
            queuedAt,
            dropped.Count > 0 || unlanded is not null ? (unlanded ?? NoHeldFields, dropped) : null);
    }

    /// <summary>
    /// The write did not land the listed <paramref name="fields"/> on this element
    /// (every field when null). Those fields are held over the element's next
    /// deferred read. A whole-element mark is taken only for a pending element.
    /// </summary>
    public void WriteDidNotLand(
        string documentIdentity,
        long elementId,
        IReadOnlySet<string>? fields,
        bool retrimmedBefore = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        var document = DocumentFor(documentIdentity);
        // A whole-element mark is dropped unless the element is pending. A named-field mark is
        // kept for any element.
        if (fields is null && !document.Pending.Contains(elementId))
            return;
        document.MarkUnlanded(elementId, fields);
        // Retrimming applies only to a whole mark, which MarkUnlanded has already set when fields
        // is null.
        if (retrimmedBefore)
            document.RetrimmedByAnotherWrite(elementId);
    }

    /// <summary>
    /// Every recorded baseline whose stamp has not yet been written to Revit,
    /// with the exact value each holds.
    /// </summary>
    public IEnumerable<ReverseReadStampWrite> PendingStampWrites(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        if (!_documents.TryGetValue(documentIdentity, out var document))
            return [];

        return document.PendingStampWrites();
    }

    /// <summary>
    /// Stamps for only the requested elements, sorted by Revit element id.
    /// </summary>
    public IEnumerable<ReverseReadStampWrite> PendingStampWrites(
        string documentIdentity,
        IReadOnlyCollection<long> elementIds)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(elementIds);
        if (!_documents.TryGetValue(documentIdentity, out var document))
            return [];

        return document.PendingStampWrites(elementIds);
    }

    public void StampsWritten(
        string documentIdentity,
        IReadOnlyCollection<ReverseReadStampWrite> written)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(written);
        if (!_documents.TryGetValue(documentIdentity, out var document))
            return;

        foreach (var stamp in written)
            document.StampWritten(stamp.ElementId, stamp.Generation);
    }

    /// <summary>
    /// These stamps were built and could not be written. They are offered again
    /// after every other pending stamp, in the order they were held.
    /// </summary>
    public void StampsHeld(
        string documentIdentity,
        IReadOnlyCollection<ReverseReadStampWrite> held)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(held);
        if (held.Count > 0 && _documents.TryGetValue(documentIdentity, out var document))
            document.StampsHeld(held.Select(stamp => stamp.ElementId));
    }

    public PersistedBaselineLoad LoadPersisted(
        string documentIdentity,
        long elementId,
        IReadOnlyCollection<string> boundKeys,
        string? stamp,
        bool stampLeftPending = false,
        bool acceptAlreadyLoaded = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(boundKeys);
        if (elementId == 0)
            throw new ArgumentException(
                "A persisted baseline needs the Revit element id it was stamped on.",
                nameof(elementId));

        var document = DocumentFor(documentIdentity);
        // The proven baselines saved at clear are removed on this first load, whether or not any
        // bound key is loaded, so they can be used only once.
        if (document.StaleStamps.ContainsKey(elementId))
        {
            // The stamp on disk is older than this session's state. Only what was
            // proven when the document was last cleared may be loaded back.
            if (!document.LoadProvenWhenCleared(elementId, boundKeys))
                return PersistedBaselineLoad.StaleOnDisk;
            return PersistedBaselineLoad.Loaded;
        }

        // A stamp left pending is reported as stale and marked to be rewritten. Its contents are
        // not decoded.
        if (stampLeftPending)
        {
            // The stored stamp was left pending, so it is not trusted; its stamp is
            // rewritten at the next checkpoint.
            document.MarkStampStale(elementId);
            return PersistedBaselineLoad.StaleOnDisk;
        }

        if (string.IsNullOrEmpty(stamp))
            return PersistedBaselineLoad.NothingToLoad;
        if (!ReverseReadBaselineStamp.TryDecode(stamp, out var elements))
        {
            // Unreadable stamp means unknown history, not an empty baseline.
            document.KeepAsLastWriteEvidence(elementId, stampLags: true);
            return PersistedBaselineLoad.Unreadable;
        }

        // Keys that already have a baseline are not overwritten. When every bound key already had
        // one, the result is NothingToLoad unless an identical baseline is accepted.
        if (!document.LoadBound(elementId, boundKeys, elements, acceptAlreadyLoaded))
            return PersistedBaselineLoad.NothingToLoad;

        return PersistedBaselineLoad.Loaded;
    }

    /// <summary>
    /// The persisted baseline of this element is not trusted: it is kept only as
    /// last-write evidence and its stamp is marked stale.
    /// </summary>
    public void DistrustPersisted(string documentIdentity, long elementId, bool stampLags = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        if (elementId == 0)
            throw new ArgumentException(
                "A persisted baseline needs the Revit element id it was stamped on.",
                nameof(elementId));
        DocumentFor(documentIdentity).KeepAsLastWriteEvidence(elementId, stampLags);
    }

    /// <summary>
    /// Whether this element's stamp is still owed to Revit.
    /// </summary>
    public bool StampPending(string documentIdentity, long elementId)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        return _documents.TryGetValue(documentIdentity, out var document) && document.StampLags(elementId);
    }

    public bool Undrained(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        // An unknown document counts as undrained. New documents also start undrained.
        return !_documents.TryGetValue(documentIdentity, out var document) || document.HumanChangeUndrained;
    }

    /// <summary>
    /// Whether a project information write (`Model[root]`) is unsettled and not known
    /// to have failed.
    /// </summary>
    public bool ProjectInformationPostInFlight(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        return _documents.TryGetValue(documentIdentity, out var document)
            && document.Unsettled.TryGetValue("Model[root]", out var unsettled)
            && !unsettled.NewestPostDidNotLand;
    }

    /// <summary>
    /// The one representative <see cref="FieldOverridesHumanEdit"/> per element key: the
    /// key's last one in array order (a later instruction overwrites an earlier
    /// overlapping one, so the last is the one in force), with that one carrying the
    /// union of every instruction's overrides for the key — nothing one of them
    /// clears can go missing for want of being unioned into the rest.
    /// </summary>
    private static Dictionary<string, FieldOverridesHumanEdit> FieldItemsByKey(IReadOnlyList<IHumanEdit> items)
    {
        var byKey = new Dictionary<string, FieldOverridesHumanEdit>(StringComparer.Ordinal);
        foreach (var fieldItem in items.OfType<FieldOverridesHumanEdit>())
        {
            // Earlier overrides come first in the union. The element id falls back to an earlier
            // item's when the later one names none. Example: items for K touching a and then b
            // become one item carrying a and b.
            byKey[fieldItem.ElementGuid] = byKey.TryGetValue(fieldItem.ElementGuid, out var previous)
                ? (fieldItem with
                {
                    Overrides = [.. previous.Overrides, .. fieldItem.Overrides],
                    ElementId = fieldItem.ElementId ?? previous.ElementId
                })
                : fieldItem;
        }
        return byKey;
    }

    private DocumentBaselines DocumentFor(string documentIdentity)
    {
        if (!_documents.TryGetValue(documentIdentity, out var document))
        {
            _staleStampsOfClearedDocuments.Remove(documentIdentity, out var staleStamps);
            // The generation counter is shared by every document, so each stamp generation is
            // unique across the whole store. A new document takes over the stale stamps saved by
            // Clear, and they are removed from the holding map so they are handed over only once.
            document = new DocumentBaselines(++_lastDocumentStateId, () => ++_lastStampGeneration, staleStamps);
            _documents[documentIdentity] = document;
            _documentsByStateId[document.StateId] = document;
        }
        return document;
    }

    /// <summary>
    /// Held fields take the dropped baseline's value when it had one; otherwise they
    /// are not recorded at all.
    /// </summary>
    private static void KeepHeldFields(
        Dictionary<string, JsonElement> fields,
        IReadOnlySet<string> heldFields,
        ElementBaseline? dropped)
    {
        foreach (string field in heldFields)
        {
            // A held field with no dropped value gets no baseline, so the next comparison reports
            // it as changed.
            if (dropped is not null && dropped.Fields.TryGetValue(field, out var value))
                fields[field] = value;
            else
                fields.Remove(field);
        }
    }

    /// <summary>
    /// A read of the source element also reported a dependent element. Unless the
    /// dependent is already pending or was read after the source write, its baseline
    /// is dropped and it is queued for its own read.
    /// </summary>
    private void QueueTheDependentsOwnRead(
        DocumentBaselines document,
        string key,
        long elementId,
        long sourceWrittenAt)
    {
        // && binds tighter than ||. The dependent is skipped when it is already pending, or when
        // its baseline is for the same element and was read after the source write.
        if (document.Pending.Contains(elementId)
            || document.Elements.TryGetValue(key, out var current)
            && current.ElementId == elementId
            && current.ReadAt > sourceWrittenAt)
            return;
        document.Remove(key);
        document.RemoveReadFrom(elementId);
        document.FennoRaWroteTo(elementId);
        document.Pending.Add(elementId, ++_lastSequence);
    }

    public HumanEditTicket HumanEditEnqueued(string documentIdentity, IReadOnlyList<IHumanEdit> items)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        // Keys with no field item are unsettled with nothing sent and no field in flight.
        var keys = ReverseTranslator.ElementKeysOf(items);
        var document = DocumentFor(documentIdentity);
        long ticketId = ++_lastTicketId;
        var fieldItems = FieldItemsByKey(items);
        document.Change(baselines =>
        {
            foreach (string key in keys)
                baselines.Unsettle(key, ticketId, fieldItems.GetValueOrDefault(key));
        });
        return new HumanEditTicket(document.StateId, ticketId, keys);
    }

    public void HumanEditDelivered(HumanEditTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        if (!_documentsByStateId.TryGetValue(ticket.DocumentStateId, out var document))
            return;
        document.Change(baselines =>
        {
            foreach (string key in ticket.ElementKeys)
            {
                // Only the newest ticket for a key settles it. Example: tickets 4 and 5 both touch
                // key K; delivery of 4 does nothing, and delivery of 5 folds 5's values into the
                // baseline.
                if (baselines.Unsettled.TryGetValue(key, out var unsettled) && unsettled.NewestTicket == ticket.Id)
                    baselines.Settle(key, unsettled);
            }
        });
    }

    public IReadOnlyList<string> HumanEditDidNotLand(HumanEditTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        if (!_documentsByStateId.TryGetValue(ticket.DocumentStateId, out var document))
            return [];
        var marked = new List<string>();
        document.Change(baselines =>
        {
            // Replayed onto a rollback copy, the marked keys are gathered afresh.
            marked.Clear();
            foreach (string key in ticket.ElementKeys)
            {
                if (baselines.Unsettled.TryGetValue(key, out var unsettled) && unsettled.NewestTicket == ticket.Id)
                {
                    // The key stays unsettled, so reads of it are still refused. Only the
                    // in-flight checks see it as failed.
                    unsettled.NewestPostDidNotLand = true;
                    marked.Add(key);
                }
            }
        });
        return marked.ToArray();
    }

    public bool HasRecordedField(string documentIdentity, string key, string field)
        => _documents.TryGetValue(documentIdentity, out var document)
        && (document.Elements.TryGetValue(key, out var baseline) && baseline.Fields.ContainsKey(field)
            || document.IsInFlight(key, field));

    public bool IsInFlight(string documentIdentity, string key, string field)
        => _documents.TryGetValue(documentIdentity, out var document) && document.IsInFlight(key, field);

    /// <summary>
    /// The fields of the read that differ from their recorded baseline, are in flight,
    /// or have no baseline at all.
    /// </summary>
    public IReadOnlyList<ChangedField> ChangedSince(string documentIdentity, IReadOnlyList<ChangedField> read)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentNullException.ThrowIfNull(read);
        if (!_documents.TryGetValue(documentIdentity, out var document))
            return [.. read];

        var changed = new List<ChangedField>(read.Count);
        foreach (var field in read)
        {
            if (!document.Elements.TryGetValue(field.ElementGuid, out var baseline)
                || document.Changed(baseline.ComparisonFor(field.Field), field))
                changed.Add(field);
        }
        return changed;
    }

    /// <summary>
    /// Judges a read of one element key against the last write: the in-memory
    /// baseline, or else the element's stamp when that stamp is current.
    /// </summary>
    public LastWriteEvidence JudgeAgainstLastWrite(
        string documentIdentity,
        long elementId,
        string key,
        string? stamp,
        IReadOnlyList<ChangedField> read,
        bool wholeRead = true,
        bool requireRoomNumber = false,
        RoomDesignFields? designRoomFields = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(read);
        if (elementId == 0)
            throw new ArgumentException(
                "Last-write evidence needs the Revit element id the stamp is on.",
                nameof(elementId));

        var document = DocumentFor(documentIdentity);
        // Fields named in PhasePlan.ReverseFieldNames are never judged here.
        ChangedField[] ofKey = read
            .Where(field => string.Equals(field.ElementGuid, key, StringComparison.Ordinal)
                && !PhasePlan.ReverseFieldNames.Contains(field.Field))
            .ToArray();
        bool hasBaseline = document.Elements.TryGetValue(key, out var baseline);
        // An in-memory baseline takes precedence. A stamp is used only when it does not lag;
        // otherwise there is no last write to judge against.
        IReadOnlyDictionary<string, JsonElement>? lastWrite = hasBaseline
            ? baseline!.Fields
            : document.StampLags(elementId) ? null : StampedFieldsOf(stamp, key);
        bool missingRoomNumber = requireRoomNumber && !RoomNumberReconcile.HasNumber(lastWrite);
        // The proof is required only of an existing kept record.
        if (missingRoomNumber)
            document.RequireRoomNumberProof(elementId);

        // A read is taken as the record only without a baseline, with no room number still owed,
        // and with the kept record tied to the current capture count.
        if (!hasBaseline && !missingRoomNumber && document.ReadIsTheRecord(elementId, key))
            return JudgeSettledRead(document, elementId, key, stamp, ofKey, wholeRead);

        if (lastWrite is null)
        {
            // The element is marked judged as not compared, so a later record is refused as
            // possibly older rather than as newer.
            document.Judged(elementId, false, wholeRead, false);
            return document.RecordLostBehindALivePost(key)
                ? LastWriteEvidence.NoLastWrite with { RecordLostBehindAPostInFlight = true }
                : LastWriteEvidence.NoLastWrite;
        }

        return JudgeRecordedFields(
            document,
            elementId,
            key,
            lastWrite,
            baseline,
            ofKey,
            wholeRead,
            missingRoomNumber,
            designRoomFields);
    }

    private LastWriteEvidence JudgeSettledRead(
        DocumentBaselines document,
        long elementId,
        string key,
        string? stamp,
        ChangedField[] ofKey,
        bool wholeRead)
    {
        var stamped = StampedFieldsOf(stamp, key);
        var changes = new List<string>();
        changes.AddRange(wholeRead ? FieldsNoLongerRead(stamped, ofKey) : []);
        changes.AddRange(DesignKeyedChanges(document, stamped, ofKey));
        string[] changedFields = changes.ToArray();
        if (changedFields.Length != 0)
        {
            document.ReadIsNoLongerTheRecord(elementId);
            return LastWriteEvidence.ChangedSince(Array.Empty<ChangedField>(), changedFields);
        }

        document.Judged(elementId, true, wholeRead, true);
        // The baseline is rebuilt only from a whole read while the document is drained.
        if (wholeRead && !document.HumanChangeUndrained)
        {
            var preserved = document.Elements.GetValueOrDefault(key)?.Fields
                ?? stamped
                ?? new Dictionary<string, JsonElement>();
            document.Replace(
                key,
                new(elementId, RecordedFieldsOf(ofKey, preserved, acceptFrame: false), ReadAt: ++_lastSequence));
        }
        return LastWriteEvidence.RevitShowsLastWrite;
    }

    private static IEnumerable<string> DesignKeyedChanges(
        DocumentBaselines document,
        IReadOnlyDictionary<string, JsonElement>? stamped,
        IEnumerable<ChangedField> ofKey)
    {
        if (stamped is null)
            return [];

        return ofKey
            .Where(field => LastWriteComparison.KeyedByTheDesign(field.Field)
                && document.ChangedSinceLastWrite(stamped, field))
            .Select(field => field.Field);
    }

    private static LastWriteEvidence JudgeRecordedFields(
        DocumentBaselines document,
        long elementId,
        string key,
        IReadOnlyDictionary<string, JsonElement> lastWrite,
        ElementBaseline? baseline,
        ChangedField[] ofKey,
        bool wholeRead,
        bool missingRoomNumber,
        RoomDesignFields? designRoomFields)
    {
        var changed = new List<ChangedField>();
        var designKeyed = new List<string>();
        // The record starts as the last write, so fields this read did not report keep their
        // written values.
        var recorded = new Dictionary<string, JsonElement>(lastWrite, StringComparer.Ordinal);
        Dictionary<string, JsonElement>? recoveredDesign = null;
        foreach (var field in ofKey)
        {
            // Without a room number only the fields the last write holds, other than
            // the number itself, are judged.
            if (missingRoomNumber && (field.Field == "number" || !lastWrite.ContainsKey(field.Field)))
                continue;

            // A room field Revit shows with a design value, when no number is known, is recorded
            // as recovered design rather than judged changed.
            if (missingRoomNumber
                && !document.IsInFlight(key, field.Field)
                && baseline is null
                && designRoomFields is not null
                && designRoomFields.Matches(field, out var designValue)
                && document.ChangedSinceLastWrite(lastWrite, field))
            {
                recoveredDesign ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                recoveredDesign[field.Field] = designValue;
            }
            else if (!document.ChangedSinceLastWrite(baseline?.ComparisonFor(field.Field) ?? lastWrite, field))
            {
                if (ReverseReadValue.TryCanonical(field.Value, out var value))
                    recorded[field.Field] = field.Field == "origin"
                        && lastWrite.TryGetValue("origin", out var previousOrigin)
                            ? WallOpeningOriginEvidence.Advance(previousOrigin, value)
                            : value;
            }
            else if (LastWriteComparison.KeyedByTheDesign(field.Field) && !document.IsInFlight(key, field.Field))
            {
                designKeyed.Add(field.Field);
            }
            else
            {
                changed.Add(field);
            }
        }

        string[] noLongerRead = wholeRead ? FieldsNoLongerRead(lastWrite, ofKey) : [];
        string[] changedFields = [.. noLongerRead, .. designKeyed];
        bool showsTheLastWrite = changed.Count == 0 && changedFields.Length == 0;
        // Without a room number, even a matching read yields NoLastWrite. A baseline is loaded
        // only when design values were recovered.
        if (missingRoomNumber && showsTheLastWrite)
        {
            if (recoveredDesign is not null)
                document.Load(key, new(elementId, recorded, RecoveredDesignFields: recoveredDesign));
            document.Judged(elementId, false, wholeRead, false);
            return LastWriteEvidence.NoLastWrite;
        }

        document.Judged(elementId, showsTheLastWrite, wholeRead, true);
        if (showsTheLastWrite)
            return LastWriteEvidence.RevitShowsLastWrite;

        // A baseline derived from the stamp becomes the in-memory one. Load, unlike Replace,
        // neither marks the stamp stale nor drops the kept record.
        if (baseline is null)
            document.Load(key, new(elementId, recorded, RecoveredDesignFields: recoveredDesign));
        return LastWriteEvidence.ChangedSince(changed, changedFields) with { PartialRoomRecord = missingRoomNumber };
    }

    private static string[] FieldsNoLongerRead(
        IReadOnlyDictionary<string, JsonElement>? lastWrite,
        IEnumerable<ChangedField> ofKey)
    {
        if (lastWrite is null)
            return [];

        var readFields = new HashSet<string>(ofKey.Select(field => field.Field), StringComparer.Ordinal);
        // Fields whose presence is the reader's own judgment are not reported as missing.
        return lastWrite.Keys
            .Where(field => !readFields.Contains(field) && !LastWriteComparison.PresenceIsTheReaders(field))
            .ToArray();
    }

    private static IReadOnlyDictionary<string, JsonElement>? StampedFieldsOf(string? stamp, string key)
    {
        if (string.IsNullOrEmpty(stamp)
            || !ReverseReadBaselineStamp.TryDecode(stamp, out var elements)
            || !elements.TryGetValue(key, out var fields))
            return null;
        return fields;
    }

    /// <summary>
    /// Forgets a document. Its stale stamps, with what they could still prove, are
    /// kept for the next time the document is opened.
    /// </summary>
    public void Clear(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        if (!_documents.Remove(documentIdentity, out var document))
            return;

        _documentsByStateId.Remove(document.StateId);
        // Stale stamps survive Clear, together with what each element could still prove, so a
        // reopened document treats its disk stamps as older.
        if (document.StaleStamps.Count > 0)
            _staleStampsOfClearedDocuments[documentIdentity] = document.StaleStamps.ToDictionary(
                stale => stale.Key,
                stale => new StaleStamp(stale.Value, document.ProvableBaselinesOf(stale.Key)));
    }

    /// <summary>
    /// A baseline read from one element.
    /// </summary>
    private sealed record ElementBaseline(
        long ElementId,
        IReadOnlyDictionary<string, JsonElement> Fields,
        long ReadAt = 0,
        // Design values recovered for fields Revit did not show; where present they
        // are what a field is compared against.
        IReadOnlyDictionary<string, JsonElement>? RecoveredDesignFields = null)
    {
        internal IReadOnlyDictionary<string, JsonElement> ComparisonFor(string field)
            => RecoveredDesignFields?.ContainsKey(field) == true ? RecoveredDesignFields : Fields;
    }

    private sealed record StaleStamp(
        long Generation,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> Proven);

    private sealed record KeptStamp(
        bool Lags,
        long? ReadIsTheRecordFromCapture = null,
        bool JudgedShowingTheLastWrite = false,
        bool NeedsRoomNumberProof = false,
        long? PartialDeliveryGeneration = null,
        bool Judged = false);

    /// <summary>
    /// A written value the host has not reported yet. <see cref="NewestTicket"/> names
    /// the newest write for the key.
    /// </summary>
    private sealed class UnsettledKey
    {
        public bool HadFrozenBaseline { get; init; }

        /// <summary>
        /// The document's CapturedChanges at the newest enqueue. While it still equals
        /// the current value, no change was captured after this write was recorded.
        /// </summary>
        public long CapturedChangesAtNewestEnqueue { get; set; }

        public long NewestTicket { get; set; }

        /// <summary>
        /// The newest write for this key is known not to have landed.
        /// </summary>
        public bool NewestPostDidNotLand { get; set; }

        /// <summary>
        /// Values Privelia AI wrote for this element with the newest write, held until the
        /// host reports them.
        /// </summary>
        public Dictionary<string, JsonElement> NewestSent { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The element the payload named for this key — not the one its baseline was
        /// read from. Zero when the payload named none.
        /// </summary>
        public long NewestSentElementId { get; set; }

        /// <summary>
        /// Every field a write for this key has touched since it became unsettled.
        /// </summary>
        public HashSet<string> FieldsInFlight { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The collections are copied so a rollback snapshot never shares mutable state with the
        /// live key.
        /// </summary>
        public UnsettledKey Copy()
        {
            var copy = new UnsettledKey
            {
                HadFrozenBaseline = HadFrozenBaseline,
                CapturedChangesAtNewestEnqueue = CapturedChangesAtNewestEnqueue,
                NewestTicket = NewestTicket,
                NewestPostDidNotLand = NewestPostDidNotLand,
                NewestSent = new(NewestSent, StringComparer.Ordinal),
                NewestSentElementId = NewestSentElementId
            };
            copy.FieldsInFlight.UnionWith(FieldsInFlight);
            return copy;
        }
    }

    /// <summary>
    /// The baselines, pending reads, unsettled writes and stamps of one document.
    /// </summary>
    private sealed class DocumentBaselines
    {
        public DocumentBaselines(
            long stateId,
            Func<long> nextStampGeneration,
            Dictionary<long, StaleStamp>? cleared)
        {
            _nextStampGeneration = nextStampGeneration;
            _keysReadFrom = new();
            _droppedByAWrite = new();
            _unlanded = new();
            // Copy the immutable proof-value aliases, not a second nested graph.
            _provenWhenCleared = cleared is null
                ? []
                : cleared.Where(stale => stale.Value.Proven.Count > 0)
                    .ToDictionary(
                        stale => stale.Key,
                        stale => stale.Value.Proven);
            StateId = stateId;
            // Nothing is recorded for a new document until its first drain.
            HumanChangeUndrained = true;
            Unsettled = new(StringComparer.Ordinal);
            Elements = new(StringComparer.Ordinal);
            Pending = new();
            // A SortedDictionary makes pending stamps walk in ascending element id.
            StaleStamps = cleared is null
                ? []
                : new SortedDictionary<long, long>(
                    cleared.ToDictionary(stale => stale.Key, stale => stale.Value.Generation));
            _heldStamps = new();
            _lastWriteEvidence = new();
        }

        public void KeepWhatAWriteDrops(long elementId)
        {
            // Frozen evidence is kept while the same pending mark is still open. Otherwise any
            // earlier evidence is dropped and taken again from the current baselines.
            if (Pending.Contains(elementId) && _droppedByAWrite.ContainsKey(elementId))
                // One result collection may reach the consumer before an earlier
                // read-only/refusal drain acknowledges it. That earlier collection
                // has already consumed this same frozen evidence once; preserving
                // it lets the later completion for the same Pending mark retire
                // the stack. Only replace evidence after this mark has completed.
                return;
            _droppedByAWrite.Remove(elementId);
            // An element with no baselines leaves no dropped evidence.
            if (!_keysReadFrom.TryGetValue(elementId, out var keys))
                return;
            _droppedByAWrite[elementId] = keys.Where(Elements.ContainsKey)
                .ToDictionary(key => key, key => Elements[key], StringComparer.Ordinal);
        }

        public void MarkUnlanded(long elementId, IReadOnlySet<string>? fields)
        {
            // A new mark starts not whole, with no fields and not retrimmed.
            var mark = _unlanded.TryGetValue(elementId, out var current)
                ? current
                : new(false, new HashSet<string>(StringComparer.Ordinal), false);
            if (fields is not null)
                mark.Fields.UnionWith(fields);
            // Whole is sticky once set. The fields set is shared through with, so the union above
            // changes the stored mark in place.
            _unlanded[elementId] = mark with { Whole = mark.Whole || fields is null };
        }

        public void RetrimmedByAnotherWrite(long elementId)
        {
            if (_unlanded.TryGetValue(elementId, out var current) && current.Whole)
                _unlanded[elementId] = current with { Retrimmed = true };
        }

        /// <summary>
        /// Takes the element's no-land mark and returns the fields held over its
        /// deferred read: the marked fields, every field the read reports when the
        /// whole element was marked, and the caller's <paramref name="heldFields"/>.
        /// With no mark the caller's held fields are returned as they are.
        /// </summary>
        public IReadOnlySet<string>? TakeUnlandedFields(
            long elementId,
            IReadOnlyList<ChangedField> read,
            IReadOnlySet<string>? heldFields)
        {
            if (!_unlanded.Remove(elementId, out var unlanded))
                return heldFields;
            var fields = new HashSet<string>(unlanded.Fields, StringComparer.Ordinal);
            // A whole-element mark that another write retrimmed does not hold the
            // retrimmed curve fields, unless they were marked by name.
            if (unlanded.Whole)
                fields.UnionWith(read.Select(field => field.Field)
                    .Where(field => !unlanded.Retrimmed
                        || !RetrimmedCurveFields.Contains(field)
                        || unlanded.Fields.Contains(field)));
            if (heldFields is not null)
                fields.UnionWith(heldFields);
            return fields;
        }

        public IReadOnlyDictionary<string, ElementBaseline> TakeWhatAWriteDropped(long elementId)
            => _droppedByAWrite.Remove(elementId, out var dropped)
                ? dropped
                : new Dictionary<string, ElementBaseline>(StringComparer.Ordinal);

        public long StateId { get; }

        public bool HumanChangeUndrained { get; set; }

        public long CapturedChanges { get; set; }

        public bool SweepAwaitsDrain { get; set; }

        public long ArmedSweepEpoch { get; set; }

        public long CompletedSweepEpoch { get; set; }

        public bool SweepOutstanding => ArmedSweepEpoch > CompletedSweepEpoch;

        public Dictionary<string, UnsettledKey> Unsettled { get; }

        public Dictionary<string, ElementBaseline> Elements { get; }

        public OrderedIdSet Pending { get; }

        public SortedDictionary<long, long> StaleStamps { get; }

        private readonly Func<long> _nextStampGeneration;

        private readonly Dictionary<long, HashSet<string>> _keysReadFrom;

        private readonly Dictionary<long, Dictionary<string, ElementBaseline>> _droppedByAWrite;

        private readonly Dictionary<long, UnlandedMark> _unlanded;

        private readonly Dictionary<long, IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>> _provenWhenCleared;

        private readonly Dictionary<long, long> _heldStamps;

        private long _walksThatHeldStamps;

        private readonly Dictionary<long, KeptStamp> _lastWriteEvidence;

        private List<Action<DocumentBaselines>>? _rollbackJournal;

        // A wall's location curve is what an ordinary write to the wall retrims.
        private static readonly IReadOnlySet<string> RetrimmedCurveFields = HeldReadFields.Of(
            "wall",
            HeldFields.LocationCurve);

        private sealed record UnlandedMark(bool Whole, HashSet<string> Fields, bool Retrimmed);

        /// <summary>
        /// Applies a change and, while a rollback journal is open, records it so it
        /// can be replayed onto the snapshot.
        /// </summary>
        public void Change(Action<DocumentBaselines> change)
        {
            // Only changes made through this method are journaled and replayed by Restore. A
            // change must act on its parameter, never on a captured instance, or the replay would
            // touch the live document rather than the snapshot. Mutations made directly on the
            // document are not replayed.
            change(this);
            _rollbackJournal?.Add(change);
        }

        public DocumentBaselines BeginRollbackJournal()
        {
            // Beginning a journal replaces any journal already open.
            _rollbackJournal = [];
            return Copy();
        }

        public IReadOnlyList<Action<DocumentBaselines>> EndRollbackJournal()
        {
            var journal = _rollbackJournal ?? [];
            _rollbackJournal = null;
            return journal;
        }

        private DocumentBaselines Copy()
        {
            // The copy passes no cleared stamps; the fields below overwrite the constructor's
            // defaults, including HumanChangeUndrained.
            var copy = new DocumentBaselines(StateId, _nextStampGeneration, null)
            {
                HumanChangeUndrained = HumanChangeUndrained,
                CapturedChanges = CapturedChanges,
                SweepAwaitsDrain = SweepAwaitsDrain,
                ArmedSweepEpoch = ArmedSweepEpoch,
                CompletedSweepEpoch = CompletedSweepEpoch
            };
            foreach (var (elementId, keys) in _keysReadFrom)
                copy._keysReadFrom[elementId] = new HashSet<string>(keys, StringComparer.Ordinal);
            foreach (var (elementId, dropped) in _droppedByAWrite)
                copy._droppedByAWrite[elementId] = new Dictionary<string, ElementBaseline>(dropped, StringComparer.Ordinal);
            foreach (var (elementId, mark) in _unlanded)
                copy._unlanded[elementId] = mark with { Fields = new HashSet<string>(mark.Fields, StringComparer.Ordinal) };
            foreach (var (elementId, proven) in _provenWhenCleared)
                copy._provenWhenCleared[elementId] = proven;
            foreach (var (key, unsettled) in Unsettled)
                copy.Unsettled[key] = unsettled.Copy();
            // Baselines and proof values are immutable, so they are shared. Mutable sets and
            // dictionaries are copied, so replay on the snapshot cannot reach the live state.
            foreach (var (key, baseline) in Elements)
                copy.Elements[key] = baseline;
            copy.Pending.CopyFrom(Pending);
            foreach (var (elementId, generation) in StaleStamps)
                copy.StaleStamps[elementId] = generation;
            foreach (var (elementId, walk) in _heldStamps)
                copy._heldStamps[elementId] = walk;
            copy._walksThatHeldStamps = _walksThatHeldStamps;
            foreach (var (elementId, keep) in _lastWriteEvidence)
                copy._lastWriteEvidence[elementId] = keep;
            return copy;
        }

        public bool IsInFlight(string key, string field)
            => Unsettled.TryGetValue(key, out var unsettled) && unsettled.FieldsInFlight.Contains(field);

        /// <summary>
        /// A field counts as changed when it has no record, is in flight, cannot be made canonical,
        /// or differs.
        /// </summary>
        public bool Changed(IReadOnlyDictionary<string, JsonElement> recorded, ChangedField field)
            => !recorded.TryGetValue(field.Field, out var was)
            || IsInFlight(field.ElementGuid, field.Field)
            || !ReverseReadValue.TryCanonical(field.Value, out var now)
            || !ReverseReadValue.Equivalent(field.Field, was, now);

        public bool ChangedSinceLastWrite(IReadOnlyDictionary<string, JsonElement> lastWrite, ChangedField field)
        {
            if (IsInFlight(field.ElementGuid, field.Field))
                return true;
            // A field missing from the last write counts as changed unless its presence is the
            // reader's or it is keyed by the design.
            if (!lastWrite.TryGetValue(field.Field, out var written))
                return !LastWriteComparison.PresenceIsTheReaders(field.Field)
                    && !LastWriteComparison.KeyedByTheDesign(field.Field);
            return !ReverseReadValue.TryCanonical(field.Value, out var read)
                || !ReverseReadValue.Equivalent(
                    field.Field,
                    LastWriteComparison.WithoutTheReadersJudgment(field.Field, written),
                    LastWriteComparison.WithoutTheReadersJudgment(field.Field, read));
        }

        public void Unsettle(string key, long ticketId, FieldOverridesHumanEdit? sent)
        {
            if (!Unsettled.TryGetValue(key, out var unsettled))
            {
                // HadFrozenBaseline is fixed at the first enqueue and kept across later writes to
                // the key.
                unsettled = new UnsettledKey { HadFrozenBaseline = Elements.ContainsKey(key) };
                Unsettled[key] = unsettled;
            }
            unsettled.CapturedChangesAtNewestEnqueue = CapturedChanges;
            // Both the element the baseline was read from and the one the write names
            // owe a new stamp.
            if (Elements.TryGetValue(key, out var previous))
                MarkStampStale(previous.ElementId);
            // A write naming no element gives zero, which MarkStampStale ignores.
            MarkStampStale(sent?.ElementId ?? 0);

            // NewestSent is replaced whole because it holds what the LAST instruction
            // wrote; FieldsInFlight accumulates every field any write touched. Only
            // fields that carry a value are kept as sent values.
            unsettled.NewestTicket = ticketId;
            unsettled.NewestPostDidNotLand = false;
            unsettled.NewestSent = new(StringComparer.Ordinal);
            unsettled.NewestSentElementId = sent?.ElementId ?? 0;
            foreach (var field in sent?.Overrides ?? [])
            {
                unsettled.FieldsInFlight.Add(field.Field);
                if (field.Value is { } value)
                    unsettled.NewestSent[field.Field] = value;
            }
        }

        /// <summary>
        /// Folds a settled key into its baseline. Identity comes from the post: a
        /// payload can name an element other than the one its baseline was read
        /// from, and that element is the one the write's fields are now recorded over.
        /// </summary>
        public void Settle(string key, UnsettledKey unsettled)
        {
            Unsettled.Remove(key);
            Elements.TryGetValue(key, out var baseline);
            // A non-zero element named by the post wins; otherwise the baseline's own element is
            // used. Zero means neither exists.
            long sentElementId = unsettled.NewestSentElementId is not 0
                ? unsettled.NewestSentElementId
                : baseline?.ElementId ?? 0;
            if (baseline is null && unsettled.HadFrozenBaseline)
            {
                // The frozen baseline was dropped while the write was in flight; only
                // the kept record learns whether no change was captured since.
                if (_lastWriteEvidence.TryGetValue(sentElementId, out var keep))
                {
                    _lastWriteEvidence[sentElementId] = keep with
                    {
                        ReadIsTheRecordFromCapture = unsettled.CapturedChangesAtNewestEnqueue == CapturedChanges
                            ? CapturedChanges
                            : null
                    };
                }
                return;
            }
            // The baseline keeps its fields no write touched; the newest write's
            // values replace the rest.
            var recorded = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var (field, value) in baseline?.Fields ?? new Dictionary<string, JsonElement>())
            {
                if (!unsettled.FieldsInFlight.Contains(field))
                    recorded[field] = value;
            }
            foreach (var (field, value) in unsettled.NewestSent)
            {
                // A room number still owed its proof is not taken from the write.
                if (field == "number"
                    && _lastWriteEvidence.TryGetValue(sentElementId, out var keep)
                    && keep.NeedsRoomNumberProof)
                    continue;
                recorded[field] = field == "origin"
                    && baseline?.Fields.TryGetValue("origin", out var oldOrigin) == true
                        ? WallOpeningOriginEvidence.Advance(oldOrigin, value)
                        : value;
            }

            // A settle that leaves no fields, or no element to hold them, drops the baseline.
            // Remove also marks the old element's stamp stale.
            if (recorded.Count is 0 || sentElementId is 0)
            {
                Remove(key);
                return;
            }
            Replace(
                key,
                new(
                    sentElementId,
                    recorded,
                    RecoveredDesignFields: baseline?.RecoveredDesignFields is { } design
                        ? design
                            .Where(pair => !unsettled.FieldsInFlight.Contains(pair.Key))
                            .ToDictionary(
                                pair => pair.Key,
                                pair => pair.Value,
                                StringComparer.Ordinal)
                        : null));
        }

        public void Replace(string key, ElementBaseline baseline)
        {
            // Removing first keeps the key out of an earlier element's read-from set when the
            // baseline moves to another element id.
            Remove(key);
            Load(key, baseline);
            MarkStampStale(baseline.ElementId);
            if (_lastWriteEvidence.TryGetValue(baseline.ElementId, out var keep)
                && keep.NeedsRoomNumberProof
                && !RoomNumberReconcile.HasNumber(baseline.Fields))
            {
                _lastWriteEvidence[baseline.ElementId] = keep with
                {
                    Lags = true,
                    PartialDeliveryGeneration = StaleStamps[baseline.ElementId]
                };
            }
            else
            {
                // Fresh Revit readback/checkpoint value has replaced the keep record.
                _lastWriteEvidence.Remove(baseline.ElementId);
            }
        }

        public void Load(string key, ElementBaseline baseline)
        {
            Elements[key] = baseline;
            if (!_keysReadFrom.TryGetValue(baseline.ElementId, out var keys))
            {
                keys = new(StringComparer.Ordinal);
                _keysReadFrom[baseline.ElementId] = keys;
            }
            keys.Add(key);
        }

        public void Remove(string key)
        {
            if (!Elements.Remove(key, out var baseline))
                return;
            MarkStampStale(baseline.ElementId);
            // Every key in Elements is listed under exactly its baseline's element in
            // _keysReadFrom. Load, Replace and Remove keep the two in step, so writing to Elements
            // any other way would break this lookup.
            var keys = _keysReadFrom[baseline.ElementId];
            keys.Remove(key);
            if (keys.Count is 0)
                _keysReadFrom.Remove(baseline.ElementId);
        }

        /// <summary>
        /// Drops every baseline read from one element.
        /// </summary>
        public void RemoveReadFrom(long elementId)
        {
            MarkStampStale(elementId);
            if (!_keysReadFrom.Remove(elementId, out var keys))
                return;
            foreach (var key in keys)
                Elements.Remove(key);
        }

        public string? StampOf(long elementId)
        {
            // Counts stamp projections on this thread only.
            t_stampProjections++;
            var keys = ProvableBaselinesOf(elementId);
            // With nothing provable, the stamp is null.
            return keys.Count is 0 ? null : ReverseReadBaselineStamp.Encode(keys);
        }

        public IEnumerable<ReverseReadStampWrite> PendingStampWrites()
        {
            // The result is lazy. StampOf runs when each item is enumerated, and StaleStamps must
            // not change during enumeration, because a SortedDictionary enumerator throws on
            // modification. Ids come in ascending order, with held stamps last.
            foreach (var (elementId, generation) in StaleStamps)
            {
                if (_heldStamps.ContainsKey(elementId)
                    || !MayWriteStamp(elementId, generation))
                    continue;
                yield return new(elementId, StampOf(elementId), generation);
            }
            // Held stamps go out in the order of the walk that held them, then by element id.
            foreach (long elementId in _heldStamps
                .OrderBy(held => held.Value)
                .ThenBy(held => held.Key)
                .Select(held => held.Key))
            {
                // Held ids are always in StaleStamps. StampsHeld only holds stale ids, and
                // StampWritten removes both entries together.
                long generation = StaleStamps[elementId];
                if (!MayWriteStamp(elementId, generation))
                    continue;
                yield return new(elementId, StampOf(elementId), generation);
            }
        }

        /// <summary>
        /// An element with a kept record gets a stamp only for the generation recorded at a partial
        /// delivery.
        /// </summary>
        private bool MayWriteStamp(long elementId, long generation)
            => !_lastWriteEvidence.TryGetValue(elementId, out var keep)
            || keep.PartialDeliveryGeneration == generation;

        public IEnumerable<ReverseReadStampWrite> PendingStampWrites(IReadOnlyCollection<long> elementIds)
        {
            foreach (long elementId in elementIds.Order())
            {
                if (!StaleStamps.TryGetValue(elementId, out long generation))
                    continue;
                if (!MayWriteStamp(elementId, generation))
                    continue;
                yield return new(elementId, StampOf(elementId), generation);
            }
        }

        public void StampsHeld(IEnumerable<long> elementIds)
        {
            // All stamps held in one call share a walk number, so they come after those held by
            // earlier calls.
            long walk = ++_walksThatHeldStamps;
            foreach (long elementId in elementIds)
                if (StaleStamps.ContainsKey(elementId))
                    _heldStamps[elementId] = walk;
        }

        public void StampWritten(long elementId, long generation)
        {
            // A stamp built for an older generation is ignored. The element stays stale until a
            // stamp of its current generation is written.
            if (StaleStamps.TryGetValue(elementId, out long current) && current == generation)
            {
                if (_lastWriteEvidence.TryGetValue(elementId, out var keep)
                    && keep.PartialDeliveryGeneration == generation)
                    _lastWriteEvidence[elementId] = keep with
                    {
                        Lags = false,
                        PartialDeliveryGeneration = null
                    };
                StaleStamps.Remove(elementId);
                _heldStamps.Remove(elementId);
            }
        }

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> ProvableBaselinesOf(long elementId)
        {
            var keys = new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>(StringComparer.Ordinal);
            if (!_keysReadFrom.TryGetValue(elementId, out var baselineKeys))
                return keys;

            foreach (string key in baselineKeys)
            {
                // Fields still in flight are left out, and a key left with none is omitted from
                // the stamp.
                var fields = Elements[key].Fields;
                if (Unsettled.TryGetValue(key, out var unsettled))
                    fields = fields
                        .Where(field => !unsettled.FieldsInFlight.Contains(field.Key))
                        .ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal);

                if (fields.Count > 0)
                    keys[key] = fields;
            }

            return keys;
        }

        /// <summary>
        /// Loads a persisted stamp's baselines for the bound keys that have none yet.
        /// Returns whether any bound key was loaded (or, when accepted, already held
        /// exactly these values).
        /// </summary>
        public bool LoadBound(
            long elementId,
            IReadOnlyCollection<string> boundKeys,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> elements,
            bool acceptAlreadyLoaded = false)
        {
            bool loaded = false;
            foreach (string key in boundKeys)
            {
                if (!elements.TryGetValue(key, out var fields))
                    continue;
                if (Unsettled.ContainsKey(key))
                {
                    // Privelia AI's write for this key has not been reported yet; this
                    // stamp may be older. Do not let it replace the in-memory last write.
                    MarkStampStale(elementId);
                    continue;
                }
                if (!Elements.TryGetValue(key, out var existing))
                {
                    Load(key, new(elementId, fields));
                    loaded = true;
                }
                else if (acceptAlreadyLoaded
                    && existing.ElementId == elementId
                    && existing.Fields.Count == fields.Count
                    && fields.All(field => existing.Fields.TryGetValue(field.Key, out var current)
                        && current.GetRawText() == field.Value.GetRawText()))
                {
                    // The same baseline is already loaded for the same element.
                    loaded = true;
                }
            }
            return loaded;
        }

        public bool LoadProvenWhenCleared(long elementId, IReadOnlyCollection<string> boundKeys)
            => _provenWhenCleared.Remove(elementId, out var elements)
            && LoadBound(elementId, boundKeys, elements);

        public void MarkStampStale(long elementId)
        {
            if (elementId != 0)
                StaleStamps[elementId] = _nextStampGeneration();
        }

        public void KeepAsLastWriteEvidence(long elementId, bool stampLags)
        {
            _lastWriteEvidence.TryGetValue(elementId, out var previous);
            // The lag is worked out before MarkStampStale on the next line. With no earlier kept
            // record, marking first would always find a stale entry and make every kept record
            // lag.
            bool lags = stampLags || (previous?.Lags ?? StaleStamps.ContainsKey(elementId));
            MarkStampStale(elementId);
            // A fresh kept record resets every judgment and keeps only an owed room number proof.
            _lastWriteEvidence[elementId] = new(
                lags,
                NeedsRoomNumberProof: previous?.NeedsRoomNumberProof ?? false);
        }

        /// <summary>
        /// The kept record needs a room number before it can be trusted again; a
        /// numbered replacement commits through <see cref="Replace"/> and supersedes it.
        /// </summary>
        public void RequireRoomNumberProof(long elementId)
        {
            if (_lastWriteEvidence.TryGetValue(elementId, out var keep)
                && !keep.NeedsRoomNumberProof)
            {
                _lastWriteEvidence[elementId] = keep with
                {
                    NeedsRoomNumberProof = true,
                    JudgedShowingTheLastWrite = false,
                };
            }
        }

        /// <summary>
        /// Privelia AI wrote this element after its kept record, so that record now
        /// lags what Revit holds.
        /// </summary>
        public void FennoRaWroteTo(long elementId)
        {
            if (_lastWriteEvidence.TryGetValue(elementId, out var keep))
                _lastWriteEvidence[elementId] = keep with { Lags = true };
        }

        public bool StampLags(long elementId)
            => _lastWriteEvidence.TryGetValue(elementId, out var keep)
                ? keep.Lags
                : StaleStamps.ContainsKey(elementId);

        public bool HasCurrentLastWriteEvidence(long elementId)
            => _lastWriteEvidence.TryGetValue(elementId, out var keep) && !keep.Lags;

        public bool ReadIsTheRecord(long elementId, string key)
            => _lastWriteEvidence.TryGetValue(elementId, out var keep)
            && !keep.NeedsRoomNumberProof
            && keep.ReadIsTheRecordFromCapture == CapturedChanges
                && !Unsettled.ContainsKey(key);

        public void ReadIsNoLongerTheRecord(long elementId)
        {
            if (_lastWriteEvidence.TryGetValue(elementId, out var keep))
                _lastWriteEvidence[elementId] = keep with
                {
                    ReadIsTheRecordFromCapture = null,
                    JudgedShowingTheLastWrite = false
                };
        }

        public void Judged(
            long elementId,
            bool showsTheLastWrite,
            bool wholeRead,
            bool compared = true)
        {
            if (_lastWriteEvidence.TryGetValue(elementId, out var keep)
                && (wholeRead || !showsTheLastWrite))
            {
                _lastWriteEvidence[elementId] = keep with { JudgedShowingTheLastWrite = showsTheLastWrite, Judged = compared };
            }
        }

        public bool KeptRecordJudged(long elementId)
            => _lastWriteEvidence.TryGetValue(elementId, out var keep) && keep.Judged;

        public bool ReadMayReplaceTheKeptRecord(long elementId, string key)
            => !_lastWriteEvidence.TryGetValue(elementId, out var keep)
            || keep.JudgedShowingTheLastWrite
            || ReadIsTheRecord(elementId, key);

        /// <summary>
        /// The key's frozen baseline was cleared under an unsettled write that is not
        /// known to have failed, and nothing has re-recorded the key since.
        /// </summary>
        public bool RecordLostBehindALivePost(string key)
            => Unsettled.TryGetValue(key, out var unsettled)
            && unsettled.HadFrozenBaseline
            && !unsettled.NewestPostDidNotLand
            && !Elements.ContainsKey(key);
    }

    public sealed class BaselineRollback : IDisposable
    {
        private readonly Action _restore;
        private readonly Action _end;
        private bool _ended;

        internal BaselineRollback(Action restore, Action end)
        {
            _restore = restore;
            _end = end;
        }

        public void Restore()
        {
            if (!_ended)
            {
                // The first of Restore or Dispose wins, and the other then does nothing.
                _ended = true;
                _restore();
            }
        }

        public void Dispose()
        {
            if (!_ended)
            {
                _ended = true;
                _end();
            }
        }
    }

    /// <summary>
    /// Element ids in the order they were first added, each with the sequence it was
    /// last queued at.
    /// </summary>
    private sealed class OrderedIdSet
    {
        private readonly LinkedList<long> _order = new();
        private readonly Dictionary<long, (LinkedListNode<long> Node, long QueuedAt)> _nodes = new();

        /// <summary>
        /// Adding an id that is already present keeps its position and updates only its sequence.
        /// </summary>
        public void Add(long id, long queuedAt)
            => _nodes[id] = _nodes.TryGetValue(id, out var entry)
                ? (entry.Node, queuedAt)
                : (_order.AddLast(id), queuedAt);

        public bool Contains(long id) => _nodes.ContainsKey(id);

        public bool Remove(long id) => Remove(id, out _);

        public bool Remove(long id, out long queuedAt)
        {
            if (!_nodes.Remove(id, out var entry))
            {
                queuedAt = 0;
                return false;
            }
            _order.Remove(entry.Node);
            queuedAt = entry.QueuedAt;
            return true;
        }

        public int Count => _nodes.Count;

        public void Clear()
        {
            _order.Clear();
            _nodes.Clear();
        }

        public long[] ToArray() => _order.ToArray();

        public void CopyFrom(OrderedIdSet source)
        {
            Clear();
            foreach (long id in source._order)
                Add(id, source._nodes[id].QueuedAt);
        }
    }

    /// <summary>
    /// Snapshots a document's state for one request. Restore replays the changes
    /// journaled since onto the snapshot and makes it the document's state; Dispose
    /// just ends the journal.
    /// </summary>
    public BaselineRollback CaptureRollback(string documentIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentIdentity);
        var live = DocumentFor(documentIdentity);
        var before = live.BeginRollbackJournal();
        return new(() =>
        {
            var mutations = live.EndRollbackJournal();
            // The identity is found by reference because RenameIdentity may have moved the
            // document since the capture. If the document was cleared, closed or already swapped
            // out, nothing is found and the restore only ends the journal.
            string? identity = _documents
                .FirstOrDefault(document => ReferenceEquals(document.Value, live))
                .Key;
            if (identity is null)
                return;
            // Changes journaled since the capture are applied again to the snapshot. The snapshot
            // then becomes the document, and the live object is dropped from both maps.
            foreach (var replay in mutations)
                replay(before);
            _documents[identity] = before;
            // The snapshot keeps the live StateId, so tickets issued before or after the capture
            // still resolve to it.
            _documentsByStateId[before.StateId] = before;
        },
        () => live.EndRollbackJournal());
    }

    /// <summary>
    /// Remembers which document a close event is for; its baselines are removed only
    /// when the close succeeds.
    /// </summary>
    public void BeginClose(int eventId, string documentIdentity)
    {
        // A blank identity forgets any earlier mapping for this event.
        if (string.IsNullOrWhiteSpace(documentIdentity))
        {
            _closingDocuments.Remove(eventId);
            return;
        }

        _closingDocuments[eventId] = documentIdentity;
    }

    public void CompleteClose(int eventId, bool succeeded)
    {
        if (!_closingDocuments.Remove(eventId, out string? identity) || !succeeded)
            return;

        if (_documents.Remove(identity, out var document))
            _documentsByStateId.Remove(document.StateId);
        // Unlike Clear, a successful close also discards the saved stale stamps.
        _staleStampsOfClearedDocuments.Remove(identity);
    }

    /// <summary>
    /// Carries the volatile reader state across a save-as identity change.
    /// </summary>
    public void RenameIdentity(string oldIdentity, string newIdentity)
    {
        ArgumentException.ThrowIfNullOrEmpty(oldIdentity);
        ArgumentException.ThrowIfNullOrEmpty(newIdentity);
        if (string.Equals(oldIdentity, newIdentity, StringComparison.Ordinal))
            return;

        // Whatever is stored under the new identity is discarded before the old state moves over.
        if (_documents.Remove(newIdentity, out var replaced))
            _documentsByStateId.Remove(replaced.StateId);
        _staleStampsOfClearedDocuments.Remove(newIdentity);

        // Pending close events follow the rename.
        foreach (int eventId in _closingDocuments
            .Where(pair => pair.Value == oldIdentity)
            .Select(pair => pair.Key)
            .ToArray())
            _closingDocuments[eventId] = newIdentity;

        if (_documents.Remove(oldIdentity, out var document))
            _documents[newIdentity] = document;
        if (_staleStampsOfClearedDocuments.Remove(oldIdentity, out var staleStamps))
            _staleStampsOfClearedDocuments[newIdentity] = staleStamps;
    }

    public WallOpeningReadbackFrame? WallOpeningFrameForReadback(
        string documentIdentity,
        string key,
        long elementId,
        string? stamp = null)
        => WallOpeningOriginForReadback(documentIdentity, key, elementId, stamp)?.Frame;

    public WallOpeningOriginEvidence? WallOpeningOriginForReadback(
        string documentIdentity,
        string key,
        long elementId,
        string? stamp = null)
    {
        if (!_documents.TryGetValue(documentIdentity, out var document))
            return null;
        // A baseline under the key, even for another element, stops any fallback to the stamp.
        if (document.Elements.TryGetValue(key, out var baseline))
            return baseline.ElementId == elementId
                && WallOpeningOriginEvidence.TryRead(baseline.Fields, out var evidence)
                    ? evidence
                    : null;

        // With no in-memory baseline, the stamp is used only while the element's
        // kept record is current.
        if (!document.HasCurrentLastWriteEvidence(elementId))
            return null;

        var keys = StampedFieldsOf(stamp, key);
        return keys is not null && WallOpeningOriginEvidence.TryRead(keys, out var storedEvidence)
            ? storedEvidence
            : null;
    }

    internal (IReadOnlyList<ChangedField> Comparison, IReadOnlyList<ChangedField> Delivered) ProjectWallOpeningOrigins(
        string? documentIdentity,
        IReadOnlyList<ChangedField> read,
        long sourceElementId,
        Action<ChangedField> refused)
    {
        // With no frames, the same list serves as both comparison and delivery.
        if (!read.Any(field => field.WallOpeningFrame is not null))
            return (read, read);

        var comparison = new List<ChangedField>(read.Count);
        var delivered = new List<ChangedField>(read.Count);
        for (int index = 0; index < read.Count; index++)
        {
            var field = read[index];
            if (field.WallOpeningFrame is not { } frame)
            {
                comparison.Add(field);
                delivered.Add(field);
                continue;
            }

            // A field with no element id is taken as the source element.
            long elementId = field.ElementId == 0 ? sourceElementId : field.ElementId;
            if (documentIdentity is null
                || !_documents.TryGetValue(documentIdentity, out var document)
                || !document.Elements.TryGetValue(field.ElementGuid, out var baseline)
                || baseline.ElementId != elementId
                || !baseline.Fields.ContainsKey("origin")
                || !WallOpeningOriginEvidence.TryRead(baseline.Fields, out var evidence)
                || evidence.Frame != frame
                || !WallOpeningOriginEvidence.TryPoint(field.Value, out var planarOrigin))
            {
                // A refused field is left out of both lists.
                refused(field);
                continue;
            }

            comparison.Add(field);
            // Only the delivered copy carries the posted origin; the comparison keeps the native
            // value.
            delivered.Add(field with { Value = evidence.Posted(planarOrigin) });
        }
        return (comparison, delivered);
    }

    public bool WallOpeningFrameNeedsRefresh(
        string documentIdentity,
        string key,
        long elementId,
        WallOpeningReadbackFrame frame)
        => _documents.TryGetValue(documentIdentity, out var document)
        && document.Elements.TryGetValue(key, out var baseline)
        && baseline.ElementId == elementId
        && baseline.Fields.ContainsKey("origin")
        && (!WallOpeningOriginEvidence.TryRead(baseline.Fields, out var evidence)
            || evidence.Frame != frame);

    private static JsonElement RecordedWallOpeningOrigin(
        WallOpeningReadbackFrame frame,
        JsonElement native,
        IReadOnlyDictionary<string, JsonElement>? preserved,
        bool acceptFrame)
    {
        // Earlier evidence is reused only when its frame matches this one.
        if (preserved is not null
            && WallOpeningOriginEvidence.TryRead(preserved, out var previous)
            && previous.Frame == frame)
            return acceptFrame
                ? previous.AcceptNative(preserved["origin"], native)
                : previous.WithNative(native);
        return acceptFrame ? WallOpeningOriginEvidence.Capture(frame, native) : native;
    }
}
