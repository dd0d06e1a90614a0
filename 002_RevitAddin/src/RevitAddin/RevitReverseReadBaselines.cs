using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;
using Document = Autodesk.Revit.DB.Document;
using Transaction = Autodesk.Revit.DB.Transaction;
using TransactionStatus = Autodesk.Revit.DB.TransactionStatus;

namespace RevitAddin;

// The Revit side of the reverse-read baselines: reading tracked parameters after a write,
// replaying the reads that had to be deferred, and persisting and reloading the baseline
// stamps carried by the elements themselves.
internal static class RevitReverseReadBaselines
{
    // How many rounds ReadDeferred makes over the pending reads.
    private const int DeferredReadRounds = 2;

    // Reads every written element's tracked parameters after the document regenerates.
    // Returns the summary count, the read set for the stamp pass, and the refusals met.
    // Strict: a failed post-write read throws.
    public static WrittenReads ReadWritten(
        Document document,
        ReverseReadBaseline baseline,
        string? documentIdentity,
        RevitTrackedFieldReader reader,
        IReadOnlySet<long> writtenElementIds,
        ILogger log,
        IReadOnlyDictionary<long, IReadOnlySet<string>> heldFields,
        IReadOnlySet<long>? selectedNativeIds = null)
    {
        // The ids taken into this pass, limited to the selected natives when a selection
        // is given. An id is read at most once.
        var stamped = selectedNativeIds is null
            ? new HashSet<long>(writtenElementIds)
            : writtenElementIds.Where(selectedNativeIds.Contains).ToHashSet();
        // Written elements are read first; the elements their fields name are queued
        // after them but not descended into further.
        var queue = new Queue<(long ElementId, bool Replaced)>(stamped.Select(id => (id, true)));
        reader.SetActiveDocument(document);
        var read = 0;
        var refusals = new List<ReverseReadRefusal>();
        var failed = new List<(long ElementId, string? Name, Exception Error)>();
        while (queue.TryDequeue(out var item))
        {
            // Only pending elements are read. One that is no longer pending is skipped and not
            // counted in read, but it is still kept in stamped.
            if (!baseline.IsReadPending(documentIdentity, item.ElementId))
                continue;
            IReadOnlyList<ChangedField> fields;
            try
            {
                fields = reader.ReadOwnWrite(item.ElementId);
            }
            catch (Exception exception)
            {
                // One unreadable element must not stop the others from being read: the
                // failures are collected and thrown together once every element was tried.
                failed.Add((item.ElementId,
                    item.Replaced ? SourceNameOrNull(document, item.ElementId) : null,
                    exception));
                // A failed element is not counted and its fields are not followed, so the elements
                // it names are not queued from it.
                continue;
            }

            read++;
            var held = heldFields.GetValueOrDefault(item.ElementId);
            // A null result means no refusals; it is guarded on the next line.
            var deferredRefusals = baseline.RecordDeferredReadRefusals(documentIdentity, item.ElementId, fields, held);
            if (deferredRefusals is not null)
                refusals.AddRange(deferredRefusals);
            if (!item.Replaced)
                continue;
            // Descend only from the written elements themselves.
            foreach (var field in fields)
            {
                // A field with element id 0 names no element.
                if (field.ElementId == 0
                    || selectedNativeIds is not null && !selectedNativeIds.Contains(field.ElementId)
                    || !baseline.IsReadPending(documentIdentity, field.ElementId)
                    || !stamped.Add(field.ElementId))
                    continue;
                // stamped.Add runs last in the condition above, so a named element joins the
                // returned set only after it passed the selection and pending checks, and a second
                // field naming the same element is skipped here.
                queue.Enqueue((field.ElementId, false));
            }
        }

        if (failed.Count > 0)
        {
            // The message and the hold element come from the first failure only; the count covers
            // all of them.
            var (firstId, _, exception) = failed[0];
            throw new NativeElementRefusedException(
                $"The required post-write read of {failed.Count} element(s) failed (first: element {firstId}): {exception.Message}",
                HoldElementOrId(document, firstId),
                exception, failed.Select(read => read.Name).OfType<string>().ToList());
        }

        // Because of skipped ids, ReadCount can be smaller than the size of the set. For example,
        // 3 written ids of which 1 is no longer pending give a set of 3 and a count of 2.
        return new WrittenReads(stamped, read, refusals);
    }

    // Falls back to the bare id when the element can no longer be described.
    private static NativeHoldElement HoldElementOrId(Document document, long elementId)
    {
        try { return RevitNativeHoldElement.Of(document, elementId); }
        catch (Exception) { return new NativeHoldElement("", elementId); }
    }

    internal sealed record WrittenReads(
        IReadOnlySet<long> ElementIds, int ReadCount, IReadOnlyList<ReverseReadRefusal> Refusals);

    // The element's name, where it still exists. Best effort: naming a failure must
    // never be what hides it.
    private static string? SourceNameOrNull(Document document, long elementId)
    {
        try
        {
            var element = document.GetElement(new ElementId(elementId));
            return element is null ? null : RevitElementIdentityStamp.ReadSourceName(element);
        }
        catch (Exception) { return null; }
    }

    // Reads the document's pending post-write reads for a bounded number of rounds.
    // Returns whether none remain pending.
    public static bool ReadDeferred(
        Document document,
        ReverseReadBaseline baseline,
        string? documentIdentity,
        RevitTrackedFieldReader reader,
        PassDeadline deadline,
        IClock clock,
        ILogger log,
        IReadOnlyDictionary<long, IReadOnlySet<string>> heldFields)
    {
        // Each round reads everything still pending and stops at the deadline; whatever
        // stays pending is left for a later pass.
        for (var round = 0; round < DeferredReadRounds; round++)
        {
            // Fetched afresh each round, so the second round sees whatever the first round left
            // pending.
            var pending = baseline.PendingReads(documentIdentity);
            if (pending.Count == 0)
                return true;
            // Set only when something is pending, so an empty ledger does not touch the reader.
            reader.SetActiveDocument(document);
            foreach (var elementId in pending)
            {
                // The deadline is checked before each element, so a round can stop partway and
                // return false even if the rest would have read.
                if (deadline.Expired(clock.Now))
                    return false;
                IReadOnlyList<ChangedField> fields;
                try
                {
                    fields = reader.ReadOwnWrite(elementId);
                }
                catch (Exception exception)
                {
                    // No record is held, so the tick posts whole: the documented cost of
                    // an element that cannot be read here, and no refusal to invent for a
                    // value that was never compared.
                    log.Warning(exception,
                        "[apply] the post-write read of element {Id} failed: it records no baseline and posts its whole read", elementId);
                    fields = Array.Empty<ChangedField>();
                }
                baseline.RecordDeferredRead(documentIdentity, elementId, fields, heldFields.GetValueOrDefault(elementId));
            }
        }
        // Judged on what remains after the last round.
        return baseline.PendingReads(documentIdentity).Count == 0;
    }

    // Queues the elements' post-write reads on the document's ledger for a later pass.
    // A document without a key queues nothing.
    public static void DeferReads(Document document, ReverseReadBaseline baseline, IReadOnlyCollection<long> elementIds, ILogger log)
    {
        // Empty input returns before the key lookup, so it triggers no key resolution or logging.
        if (elementIds.Count == 0 || RevitDocumentKeys.KeyFor(document, log) is not { } documentIdentity)
            return;
        foreach (var id in elementIds)
            baseline.DeferRead(documentIdentity, id);
    }

    // Writes the pending baseline stamps onto their elements in one transaction. The
    // mandatory elements' stamps must be writable, or the change rolls back; the others
    // are written while the deadline allows.
    public static IReadOnlyList<ReverseReadStampWrite> WritePendingStamps(
        Document document,
        ReverseReadBaseline baseline,
        string? documentIdentity,
        PassDeadline deadline,
        IClock clock,
        ILogger log,
        IReadOnlySet<long>? mandatoryElementIds = null,
        RevitNativePreservation? preservation = null,
        Func<long, bool>? owned = null)
    {
        // Past the deadline only mandatory stamps are still written.
        if (deadline.Expired(clock.Now)
            && (mandatoryElementIds is null || mandatoryElementIds.Count == 0))
            return Array.Empty<ReverseReadStampWrite>();
        // Filled in so the refusal handler further down can read Count without a null check.
        mandatoryElementIds ??= new HashSet<long>();
        // The required walk is given a deadline that never expires, so time alone never drops a
        // mandatory stamp.
        var required = ReverseReadStampPlan.Walk(
            baseline.PendingStampWrites(documentIdentity, mandatoryElementIds),
            () => false,
            stamp => TargetOf(document, stamp));
        // This throws before any transaction starts, so a held mandatory stamp writes nothing at
        // all.
        if (required.Held.Count > 0)
            throw new InvalidOperationException(
                "Required native evidence cannot be written for this change. The change must roll back.");
        // The other owed stamps follow, the mandatory ones left to the required walk above.
        var plannedCandidates = baseline.PendingStampWrites(documentIdentity)
            .Where(stamp => !mandatoryElementIds.Contains(stamp.ElementId));
        var optional = ReverseReadStampPlan.Walk(
            plannedCandidates,
            () => deadline.Expired(clock.Now),
            stamp => TargetOf(document, stamp));
        var plan = new ReverseReadStampPlan(
            required.AcknowledgeNow.Concat(optional.AcknowledgeNow).ToArray(),
            required.Held.Concat(optional.Held).ToArray(),
            required.Write.Concat(optional.Write).ToArray());
        // Acknowledged stamps are recorded as written and held ones as held; a held
        // warning is logged.
        baseline.StampsWritten(documentIdentity, plan.AcknowledgeNow);
        // Acknowledged and held stamps are recorded before the transaction runs, so they stay
        // recorded even when the write below is refused.
        baseline.StampsHeld(documentIdentity, plan.Held);
        if (plan.HeldWarning is { } warning)
            log.Warning("[apply] {Warning}", warning);
        if (plan.Write.Count == 0)
            return Array.Empty<ReverseReadStampWrite>();
        // The write runs in the given preservation scope, or a fresh one for this
        // document; a refusal is handled below rather than thrown.
        var scope = preservation ?? new RevitNativePreservation(document, false);
        var isOwned = owned ?? scope.OwnsCreated;
        var transactionName = FennoRaTransactionName.RecordReverseReadBaselines(plan.Write.Count);
        // The final argument treats the result as confirmed only when every planned stamp was
        // written.
        return scope.ExecuteKeepingRefusal<IReadOnlyList<ReverseReadStampWrite>>(transactionName, () =>
        {
        // The stamped elements' metadata is observed before it changes, and enlisted in
        // the scope once the write has committed.
        var preservationTargets = plan.Write.Select(stamp => document.GetElement(new ElementId(stamp.ElementId))
            ?? throw new InvalidOperationException($"Native evidence element {stamp.ElementId} disappeared before its write."))
            .ToArray();
        var preservationObservation = scope.CaptureMetadataObservation(
            preservationTargets,
            new HashSet<Guid> { FennoRaReverseReadBaselineStamp.SchemaGuid }, null, null);
        var written = new List<ReverseReadStampWrite>(plan.Write.Count);
        using var transaction = RevitDocumentWriteGuard.NewTransaction(document, transactionName);
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("The native evidence transaction did not start.");
        var captured = new NativeTransactionFailureCapture(
            plan.Write.Select(stamp => stamp.ElementId).ToHashSet());
        var preprocessor = transaction.GetFailureHandlingOptions();
        preprocessor.SetFailuresPreprocessor(
            RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(isOwned, captured.Observe, true));
        // Failures are cleared after a rollback, so only the captured record describes them.
        preprocessor.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(preprocessor);
        foreach (var stamp in plan.Write)
        {
            var element = document.GetElement(new ElementId(stamp.ElementId))
                ?? throw new InvalidOperationException($"Native evidence element {stamp.ElementId} disappeared before its write.");
            FennoRaReverseReadBaselineStamp.Write(element, stamp.Stamp);
            // Each stamp is read back right after it is written, inside the transaction, so a
            // stamp that did not take fails before commit.
            FennoRaReverseReadBaselineStamp.Require(element, stamp.Stamp);
            written.Add(stamp);
        }
        // Failure processing runs during commit and can still change or delete elements, so the
        // stamps are checked again once it is done.
        var commit = transaction.Commit();
        if (commit == TransactionStatus.Committed)
        {
            foreach (var stamp in written)
            {
                var element = document.GetElement(new ElementId(stamp.ElementId))
                    ?? throw new InvalidOperationException($"Native evidence element {stamp.ElementId} disappeared during commit.");
                FennoRaReverseReadBaselineStamp.Require(element, stamp.Stamp);
            }
            // Enlisted only after a confirmed commit; a rolled-back write leaves the scope without
            // this observation.
            scope.Enlist(preservationObservation);
            return written;
        }
        throw captured.CreateException(
            transactionName, commit.ToString(),
            id => RevitNativeHoldElement.Of(document, id),
            id =>
            {
                var element = document.GetElement(new ElementId(id));
                return element is null ? null : RevitElementIdentityStamp.ReadSourceName(element);
            });
        },
        written => written.Count == plan.Write.Count,
        refusal =>
        {
            // A mandatory stamp that was not confirmed rolls the change back.
            if (mandatoryElementIds.Count > 0)
                throw new InvalidOperationException(
                    "Required native evidence was not confirmed. The change must roll back. " + refusal.Message, refusal);
            // Otherwise the stamps stay pending for a later pass.
            log.Warning("[apply] writing {Count} reverse-read stamp(s) failed; they stay pending for a later pass: {Reason}",
                plan.Write.Count, refusal.Message);
            // The stamps stay pending on the baseline and may be written by a later pass.
            return Array.Empty<ReverseReadStampWrite>();
        },
        isOwned);
    }

    // Where a stamp stands: its element gone, the stamp already in place, or what
    // worksharing says about writing to the element.
    internal static StampTarget TargetOf(Document document, ReverseReadStampWrite stamp)
    {
        var element = document.GetElement(new ElementId(stamp.ElementId));
        if (element is null)
            return StampTarget.ElementGone;
        // An exact ordinal match means the stamp is already on the element, so it is not written
        // again.
        if (string.Equals(FennoRaReverseReadBaselineStamp.Read(element), stamp.Stamp, StringComparison.Ordinal))
            return StampTarget.StillPlanted;
        // Otherwise worksharing decides whether the element can be written now.
        return RevitWorksharing.WriteRefusal(document, element);
    }

    // Whether the element carries a stamp that does not decode. A missing element or a
    // missing stamp is not unreadable.
    public static bool StampUnreadable(Element? element)
    {
        // An empty stamp counts as missing, not unreadable.
        if (element is not null
            && FennoRaReverseReadBaselineStamp.Read(element) is { Length: > 0 } stamp
            && !ReverseReadBaselineStamp.TryDecode(stamp, out _))
            return true;
        return false;
    }

    // The persisted stamp loads of the ledger's known levels: each level still in the
    // document gets the key its stamp loads under, and whether its written baseline
    // still agrees with what the level holds.
    public static IReadOnlyList<PersistedStampLoad> LevelStampLoads(Document document, LevelIdentityLedger levels)
    {
        var loads = new List<PersistedStampLoad>();
        foreach (var id in levels.KnownIds)
        {
            // Ids the ledger cannot resolve, and ids that are no longer a Level in the document,
            // are left out.
            if (!levels.TryResolve(id, out var entry)
                || document.GetElement(new ElementId(id)) is not Level level)
                continue;
            var identity = FennoRaLevelIdentity.Read(level);
            var written = FennoRaLevelBaseline.Read(level);
            // Only name, elevation in meters, uid and story flag take part in the comparison. A
            // missing story flag reads as true, and a level without identity has an empty uid.
            var current = new LevelState(
                level.Name,
                RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
                identity?.Uid ?? string.Empty,
                RevitLevelStoryFlag.Read(level) ?? true,
                LevelField.None,
                0,
                false);
            // A level with no written baseline is never in lockstep.
            var inLockstep = written.HasValue
                && LevelDrift.HumanMovedFields(current, written, identity?.WrittenIsBuildingStory) == LevelField.None;
            var key = LevelIdentity.ReverseKey(identity?.Uid, written?.Name, level.Name, levels.DesignUids);
            // A level whose key cannot be formed is left out entirely, even from the distrusted
            // ones.
            if (key is not null)
                loads.Add(new PersistedStampLoad(id, key, inLockstep, false));
        }
        return loads;
    }

    // Loads the persisted stamps of the seeded bindings into the baseline and logs how
    // each of them came out.
    public static void LoadPersisted(
        Document document,
        ReverseReadBaseline baseline,
        string? documentIdentity,
        IReadOnlyList<PersistedStampLoad> seededBindings,
        ILogger log)
    {
        if (seededBindings.Count == 0)
            return;
        var resolution = new Dictionary<PersistedBaselineLoad, int>();
        var leftPending = 0;
        var seedless = 0;
        foreach (var entry in seededBindings)
        {
            // These are the bindings the log reports as diverged.
            if (!entry.InLockstep)
            {
                // A binding whose written baseline no longer agrees with the element loads
                // no stamp; its persisted record is distrusted instead.
                baseline.DistrustPersisted(documentIdentity, entry.ElementId, entry.StampLags);
                seedless++;
                continue;
            }
            string? stampJson = null;
            // If the element is gone, a null stamp is passed on to the baseline.
            if (document.GetElement(new ElementId(entry.ElementId)) is { } binderElement)
                stampJson = FennoRaReverseReadBaselineStamp.Read(binderElement);
            var result = baseline.LoadPersisted(
                documentIdentity, entry.ElementId, new[] { entry.Key }, stampJson, entry.LeftPending, false);
            resolution[result] = resolution.GetValueOrDefault(result) + 1;
            // Left pending is counted on its own and can overlap with any load result.
            if (entry.LeftPending)
                leftPending++;
        }
        log.Information(
            "[apply] reverse-read stamps on reopen: {Loaded} loaded, {Nothing} with nothing to load, " +
            "{Stale} stale on disk (not trusted), {LeftPending} the applied baselines record as left pending, " +
            "{Unreadable} of another version or malformed (held as no record of Lanlafen AI's last write), " +
            "{Diverged} on bindings the design moved since (never loaded)",
            resolution.GetValueOrDefault(PersistedBaselineLoad.Loaded),
            resolution.GetValueOrDefault(PersistedBaselineLoad.HadNothingToLoad),
            resolution.GetValueOrDefault(PersistedBaselineLoad.RejectedAsStale),
            leftPending,
            resolution.GetValueOrDefault(PersistedBaselineLoad.Unreadable),
            seedless);
    }

    // Judges an element against the baseline of Lanlafen AI's last write to it. A gone
    // element shows the last write; an unreadable one has none. For a Room still bound
    // under the key, the design's room fields for recovery take part.
    public static LastWriteEvidence JudgeAgainstLastWrite(
        Document document, ReverseReadBaseline baseline, string? documentIdentity, RevitTrackedFieldReader reader,
        string key, long elementId, ILogger log,
        ForwardApplyCoordinator? coordinator = null, ElementBindingIdentity? identity = null)
    {
        var element = document.GetElement(new ElementId(elementId));
        if (element is null)
            return LastWriteEvidence.RevitShowsLastWrite; // no live reads exist for it to judge
        IReadOnlyList<ChangedField> fields;
        try
        {
            // Set inside the try, so a failure here also ends in NoLastWrite.
            reader.SetActiveDocument(document);
            fields = reader.ReadAgainstLastWrite(elementId);
        }
        catch (Exception exception)
        {
            // The element cannot be read at all: there is no Lanlafen AI write to reason
            // about, so the row is held and nothing is posted over it.
            log.Warning(exception,
                "[apply] the read of diverged element {Id} ({Key}) failed: there is no evidence of Lanlafen AI's last write, so it is held", elementId, key);
            return LastWriteEvidence.NoLastWrite;
        }

        // Room design fields are passed only for a Room whose identity is bound under this same
        // key, and only when a coordinator is given.
        return baseline.JudgeAgainstLastWrite(
            documentIdentity,
            elementId,
            key,
            FennoRaReverseReadBaselineStamp.Read(element),
            fields,
            wholeRead: true,
            element is Autodesk.Revit.DB.Architecture.Room,
            designRoomFields: element is Autodesk.Revit.DB.Architecture.Room
                && identity?.ServerKey == key
                ? coordinator?.RoomFieldsForRecovery(identity, elementId)
                : null);
    }

    // The reads about diverged elements that the core needs, passed as plain values so
    // no Revit type crosses into it. Each call resolves its element afresh.
    public static Core.DivergedElementReads DivergedElementReadsOf(
        Document document, ForwardApplyCoordinator coordinator, Core.BindingLedger ledger) =>
        new(
            // Whether the binding under the key is diverged.
            StillDiverged: key =>
            {
                // A key with no bound identity is not reported as diverged.
                var identity = ledger.IdentityForServerKey(key);
                return identity is not null && coordinator.IsDivergedBinding(identity.SourceName);
            },
            // The element's stamp, where the element still exists.
            StampOf: elementId => document.GetElement(new ElementId(elementId)) is { } element
                ? FennoRaReverseReadBaselineStamp.Read(element)
                : null,
            // The judgement goes to the binding only while it still holds this element
            // under this key.
            Judged: (key, elementId, evidence) =>
            {
                // If the element has moved to another key or lost its binding, the evidence is
                // dropped.
                var identity = ledger.IdentityForElement(elementId);
                if (identity is not null && identity.ServerKey == key)
                    coordinator.JudgedByTheReverseRead(identity.SourceName, elementId, evidence);
            },
            // Whether the element is now a Room.
            IsRoom: elementId => document.GetElement(new ElementId(elementId)) is Autodesk.Revit.DB.Architecture.Room,
            // The design's room fields for recovery, while the binding still holds this
            // element under this key.
            RoomFieldsInDesign: (key, elementId) =>
            {
                var identity = ledger.IdentityForElement(elementId);
                return identity is not null && identity.ServerKey == key
                    ? coordinator.RoomFieldsForRecovery(identity, elementId)
                    : null;
            });
}
