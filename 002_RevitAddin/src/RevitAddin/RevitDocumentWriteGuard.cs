/*
 * Tracks, for each Revit document, whether the addin may write to it, which audited operations are
 * open, what changed since the last checkpoint, and which readings carry between apply passes, and
 * it only creates transactions and edit scopes after those checks pass. Each document has one
 * Entry, which EntryFor finds by a linear search of Policies; that search also drops entries whose
 * documents are no longer valid. A new entry starts with its policy held for history. Observe
 * handles DocumentChanged events: it counts the revision, records the changed ids, attributes the
 * change, drains queued authorizations, and then lets a rollback hold the policy or an outside
 * commit authorize it. Readings run in a cycle: TakeAuthoredReadingsBeforeTheFirstWrite carries or
 * defers them, DemandQualified takes deferred ones at the first qualified write,
 * CarryAuthoredReadings keeps them after a commit, and DropAuthoredReadings ends the pass.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using RevitAddin.Core;
using System.Collections.Concurrent;
using System.Linq;
using Serilog;

namespace RevitAddin;

internal static class RevitDocumentWriteGuard
{
    /// <summary>
    /// When set, ReportNativeOperationHold hands each notice to this delegate instead of logging it
    /// and republishing the hold state through App.
    /// </summary>
    internal static Action<Document, NativeOperationHoldNotice>? PublishNativeOperationHold;

    /// <summary>
    /// Entry of the document last passed to SelectDocument, or null when none is selected;
    /// CurrentOperationHold reads its hold from here.
    /// </summary>
    private static Entry? _selectedEntry;

    /// <summary>
    /// Takes the authored readings whole for the document, stores them on the entry, and records
    /// the collectable element facts that the checkpoint tracking needs.
    /// </summary>
    internal static RevitAuthoredStateReadings TakeAuthoredReadings(Document document)
    {
        var entry = EntryFor(document);
        // Cleared before reading, so a later DemandQualified in the same pass does not take the
        // readings a second time.
        entry.AuthoredReadingsAwaitTheFirstWrite = false;
        var atStart = System.Diagnostics.Stopwatch.GetTimestamp();
        entry.AuthoredReadings = RevitAuthoredStateReadings.Take(document);
        // Inside an open transaction the tracker gets no scan (both arguments null). Otherwise
        // every element is scanned, because the OR of the element-type filter and its inverted
        // form matches types and instances alike.
        if (document.IsModifiable)
            entry.ChangesSinceCheckpoint.ObserveCollectableElements(null, null);
        else
            using (var scan = new FilteredElementCollector(document))
            using (var anyKind = new LogicalOrFilter(new ElementIsElementTypeFilter(), new ElementIsElementTypeFilter(true)))
            {
                // Ids of every element seen, including those with no bookkeeping facts, so the
                // tracker knows the whole population.
                var ids = new HashSet<long>();
                var facts = new Dictionary<long, NativeEffectFacts>();
                foreach (var e in scan.WherePasses(anyKind))
                {
                    ids.Add(e.Id.Value);
                    var written = RevitNativeObjectFacts.CollectableBookkeepingFacts(e);
                    // Only elements for which CollectableBookkeepingFacts returns something get a
                    // facts entry.
                    if (written is not null) facts[e.Id.Value] = written;
                }
                entry.ChangesSinceCheckpoint.ObserveCollectableElements(ids, facts);
            }
        // The time spent reading is added to the pass total (reset when a pass starts or ends),
        // kept out of AuditCost through Exclude, and reported to the pass's measured callback when
        // one was given.
        var cost = System.Diagnostics.Stopwatch.GetElapsedTime(atStart);
        entry.AuthoredReadingsElapsed += cost;
        AuditCost.Exclude(cost);
        entry.AuthoredReadingsMeasured?.Invoke(cost);
        Log.Debug("[apply] authored readings: {Count} element(s) in {Ms:F0} ms",
            entry.AuthoredReadings.ReadCount, cost.TotalMilliseconds);
        return entry.AuthoredReadings;
    }

    /// <summary>
    /// The proposal-time counterpart to <see cref="TakeAuthoredReadings"/>: when this document's last
    /// accepted apply batch left readings, they carry over and only what changed since is reread; otherwise
    /// the first write takes them whole.
    /// </summary>
    internal static void TakeAuthoredReadingsBeforeTheFirstWrite(
        Document document, Action<TimeSpan>? measured = null, bool unverified = false)
    {
        // Both carriers adopt their state against the same changed and added sets and the same
        // person flag. The native read cache always adopts with unverified false, while the
        // readings use the caller's flag.
        var entry = EntryFor(document);
        var changed = entry.ChangesSinceCheckpoint;
        var carriedChanged = changed.ChangedForTheCarry;
        var carriedAdded = changed.AddedForTheCarry;
        var carriedCache = entry.CarriedNativeReads.Adopt(carriedChanged, carriedAdded, changed.ByAPerson,
            RevitChangedElements.FactsOf(document, carriedChanged, carriedAdded),
            (cache, ids) => cache.DropReads(ids), unverified: false, changed.RemovedWithoutPriorState);
        // A carried cache that is missing or disabled is replaced by a fresh NativeStateReadCache,
        // so every pass has a cache object.
        entry.NativeReads = carriedCache is { Enabled: true } ? carriedCache : new NativeStateReadCache();
        entry.AuthoredReadings = entry.CarriedReadings.Adopt(carriedChanged, carriedAdded, changed.ByAPerson,
            RevitChangedElements.FactsOf(document, carriedChanged, carriedAdded),
            (readings, ids) => readings.RetakeForCarry(ids), unverified, changed.RemovedWithoutPriorState);
        // With nothing carried, the readings are deferred: the first DemandQualified of the pass
        // takes them, before its write changes the model.
        entry.AuthoredReadingsAwaitTheFirstWrite = entry.AuthoredReadings is null;
        // Resets the elapsed total and installs the callback for this pass. TakeAuthoredReadings
        // adds to the total and invokes the callback.
        entry.AuthoredReadingsElapsed = TimeSpan.Zero;
        entry.AuthoredReadingsMeasured = measured;
        if (entry.AuthoredReadings is not null)
            Log.Debug("[apply] authored readings: carried from the last accepted batch, {Count} element(s) changed since were reread",
                carriedChanged?.Count ?? 0);
        else
            Log.Debug("[apply] authored readings: not carried, the first write takes them whole: {Reason}",
                AuthoredReadingsTakenWholeBecause(document));
    }

    /// <summary>
    /// The post-commit half of the carry: the accepted batch's readings are kept for the next proposal,
    /// without retaking what <paramref name="retakenAtCommit"/> already holds.
    /// </summary>
    internal static void CarryAuthoredReadings(
        Document document, bool workRemains, IReadOnlySet<long> retakenAtCommit, long revisionAtCommit,
        bool unverified = false)
    {
        // Both carriers record the accepted batch against the changed and added sets for the carry
        // and the revision at commit. The readings' retake skips ids already in retakenAtCommit,
        // so an id retaken during the commit is not read again.
        var entry = EntryFor(document);
        var carriedChanged = entry.ChangesSinceCheckpoint.ChangedForTheCarry;
        var carriedAdded = entry.ChangesSinceCheckpoint.AddedForTheCarry;
        entry.CarriedReadings.Accepted(entry.AuthoredReadings, workRemains, carriedChanged, carriedAdded,
            RevitChangedElements.FactsOf(document, carriedChanged, carriedAdded),
            revisionAtCommit,
            (readings, ids) => readings.RetakeForCarry(ids.Where(id => !retakenAtCommit.Contains(id))),
            unverified,
            RemovedWithoutPriorStateSinceCheckpoint(document));
        // The native cache is passed only when it is enabled; a disabled or missing cache is
        // handed over as null.
        entry.CarriedNativeReads.Accepted(
            entry.NativeReads is { Enabled: true } cache ? cache : null, workRemains,
            carriedChanged, carriedAdded,
            RevitChangedElements.FactsOf(document, carriedChanged, carriedAdded), revisionAtCommit,
            (recache, ids) => recache.DropReads(ids), unverified: false,
            RemovedWithoutPriorStateSinceCheckpoint(document));
    }

    /// <summary>
    /// Ends the pass. Both carriers get the current NativeRevision through PassEnded, and the
    /// per-pass cache, readings, deferral flag, elapsed total and callback are all cleared.
    /// </summary>
    internal static void DropAuthoredReadings(Document document)
    {
        var entry = EntryFor(document);
        entry.CarriedReadings.PassEnded(entry.NativeRevision);
        entry.CarriedNativeReads.PassEnded(entry.NativeRevision);
        entry.NativeReads = null;
        entry.AuthoredReadings = null;
        entry.AuthoredReadingsAwaitTheFirstWrite = false;
        entry.AuthoredReadingsElapsed = TimeSpan.Zero;
        entry.AuthoredReadingsMeasured = null;
    }

    /// <summary>Forgets what the last accepted batch left to carry.</summary>
    internal static void ForgetCarriedReadings(Document document)
    {
        // Clears both carriers, unlike DropAuthoredReadings, which leaves them to PassEnded.
        var entry = EntryFor(document);
        entry.CarriedReadings.Forget();
        entry.CarriedNativeReads.Forget();
    }

    internal static NativeStateReadCache? NativeReads(Document document) =>
        EntryFor(document).NativeReads;

    /// <summary>
    /// True only when the cache is enabled, is the very object this document's entry currently
    /// holds, the checkpoint has a changed set for the carry, and the carrier reports it offered at
    /// the current revision.
    /// </summary>
    internal static bool NativeReadsAreOffered(Document document, NativeStateReadCache cache)
    {
        var entry = EntryFor(document);
        return cache.Enabled
            && ReferenceEquals(entry.NativeReads, cache)
            && entry.ChangesSinceCheckpoint.ChangedForTheCarry is not null
            && entry.CarriedNativeReads.IsOffered(cache, entry.NativeRevision);
    }

    internal static RevitAuthoredStateReadings? AuthoredReadings(Document document) =>
        EntryFor(document).AuthoredReadings;

    internal static string? AuthoredReadingsTakenWholeBecause(Document document) =>
        EntryFor(document).CarriedReadings.WhyTakenWhole;

    /// <summary>
    /// A null document yields zero without creating an entry.
    /// </summary>
    internal static TimeSpan AuthoredReadingsElapsed(Document? document) =>
        document is null ? TimeSpan.Zero : EntryFor(document).AuthoredReadingsElapsed;

    /// <summary>
    /// Shared clock over the system clock. TakeAuthoredReadings excludes its reading time from it.
    /// </summary>
    internal static NestedCostClock AuditCost { get; } = new(new SystemClock());
    /// <summary>
    /// Stores the notice on the document's entry, where a null notice clears the hold. The notice
    /// then goes either to the installed publisher or, when there is none, to a warning log and
    /// App's hold state, with only OperationHold replaced.
    /// </summary>
    internal static void ReportNativeOperationHold(Document document, NativeOperationHoldNotice? notice)
    {
        EntryFor(document).OperationHold = notice;
        if (PublishNativeOperationHold is { } publish)
            publish(document, notice);
        else
        {
            if (notice is not null)
                Log.Warning("[hold] Lanlafen AI changes paused: {Reason}: {Detail}", notice.Reason, notice.Detail);

            var state = App.CurrentNativeHold with { OperationHold = notice };
            App.PublishNativeHold(state);
            App.ReportNativeHoldToService(state);
        }
    }

    /// <summary>The held reason on the selected model, or null.</summary>
    internal static NativeOperationHoldNotice? CurrentOperationHold => _selectedEntry?.OperationHold;

    /// <summary>
    /// Creates the entry if the document has none yet, so a new document reads as no hold.
    /// </summary>
    internal static NativeOperationHoldNotice? OperationHoldOf(Document document) => EntryFor(document).OperationHold;

    /// <summary>
    /// Passing null deselects; passing a document creates its entry if needed.
    /// </summary>
    internal static void SelectDocument(Document? document) =>
        _selectedEntry = document is null ? null : EntryFor(document);

    /// <summary>
    /// Any exception from a listener is logged and swallowed, so authorization paths such as
    /// Observe and ConfirmNativeWriterRegistration continue.
    /// </summary>
    private static void NotifyWritesAuthorized(Document document)
    {
        try
        {
            WritesAuthorized?.Invoke(document);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "A write-authorization listener failed");
        }
    }

    /// <summary>
    /// One Entry per document, searched newest first by EntryFor. Authorizations queues tokens from
    /// AuthorizeNewChanges until the next ApplyAuthorizations drains them.
    /// </summary>
    private static readonly List<Entry> Policies = [];
    private static readonly ConcurrentQueue<Authorization> Authorizations = new();

    /// <summary>Raised each time writes are authorized for a document.</summary>
    internal static Action<Document>? WritesAuthorized;
    /// <summary>
    /// While false, Hold reports Unknown for every document. RequireNativeWriterRegistration clears
    /// it, and ConfirmNativeWriterRegistration sets it again.
    /// </summary>
    private static bool _nativeWritersRegistered = true;
    /// <summary>
    /// The Application whose FailuresProcessing event carries ApplyFailureDefault, or null when the
    /// handler is not attached; only one application is tracked.
    /// </summary>
    private static Application? _failureDefaultArmedOn;

    /// <summary>
    /// Opens a new family document from a template and records it as one this addin authors.
    /// </summary>
    internal static Document OpenAuthoredFamilyDocument(Application application, string template)
    {
        // The byte value is unused; the concurrent dictionary serves as a set of the family
        // documents this addin opened.
        var family = application.NewFamilyDocument(template);
        AuthoredFamilyDocuments[family] = 0;
        return family;
    }

    /// <summary>
    /// Removed from the set before the document is closed without saving.
    /// </summary>
    internal static void CloseAuthoredFamilyDocument(Document family)
    {
        AuthoredFamilyDocuments.TryRemove(family, out _);
        family.Close(false);
    }

    /// <summary>
    /// The writer's transaction on a family document it opened for itself. The model's write policy is not
    /// consulted.
    /// </summary>
    internal static Transaction NewAuthoredFamilyTransaction(Document family, string name)
    {
        // Only family documents opened through OpenAuthoredFamilyDocument qualify. No policy, hold
        // or audit check applies here.
        if (!family.IsFamilyDocument || !AuthoredFamilyDocuments.ContainsKey(family))
            throw new InvalidOperationException(
                "Only a family document Lanlafen AI opened to author a family takes its writes.");
        ArmFailureDefault(family);
        return new Transaction(family, FennoRaTransactionName.Require(name));
    }

    /// <summary>
    /// DemandQualified runs first, covering the policy hold, an open audited operation, and any
    /// deferred readings; the failure handler is armed next.
    /// </summary>
    internal static Transaction NewTransaction(Document document, string name)
    {
        DemandQualified(document);
        ArmFailureDefault(document);
        return new Transaction(document, FennoRaTransactionName.Require(name));
    }

    /// <summary>
    /// Checked like a transaction, but the failure handler is not armed here.
    /// </summary>
    internal static SubTransaction NewSubTransaction(Document document)
    {
        DemandQualified(document);
        return new SubTransaction(document);
    }

    /// <summary>
    /// Needs only the policy check and a current audit, not an open operation. The group is
    /// attached to that audit so AuditFor can find its owner later.
    /// </summary>
    internal static TransactionGroup NewTransactionGroup(Document document, string name)
    {
        Demand(document);
        var audit = CurrentAudit(document);
        if (audit is null)
            throw new InvalidOperationException("Native changes require an observed operation with a qualified effect contract.");
        ArmFailureDefault(document);
        var group = new TransactionGroup(document, FennoRaTransactionName.Require(name));
        audit.Attach(group);
        return group;
    }

    internal static SketchEditScope NewSketchEditScope(Document document, string name)
    {
        DemandQualified(document);
        ArmFailureDefault(document);
        return new SketchEditScope(document, FennoRaTransactionName.Require(name));
    }

    /// <summary>
    /// Whether Revit supports editing the given sketch, asked of a sketch edit scope that is never started.
    /// </summary>
    internal static bool IsSketchEditingSupported(Document document, ElementId sketchId)
    {
        // The scope is never started and is disposed on return; it exists only to ask whether the
        // sketch can be edited.
        using var scope = new SketchEditScope(document, FennoRaTransactionName.For(TransactionOp.Sketch, "Sketch", null));
        return scope.IsSketchEditingSupported(sketchId);
    }

    /// <summary>
    /// Runs <paramref name="trial"/> inside a transaction of its own that is always rolled back, with
    /// failures rolled back too. If the roll-back does not happen, the document's evidence is refused and
    /// the call fails.
    /// </summary>
    internal static T ReadByRolledBackTrial<T>(Document document, string name, Func<T> trial)
    {
        // Only the policy check applies, with no audit needed. Failures are suppressed and cleared
        // on rollback, so a failing trial does not surface them.
        Demand(document);
        using var transaction = new Transaction(document, FennoRaTransactionName.Require(name));
        transaction.Start();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        try
        {
            return trial();
        }
        finally
        {
            // Runs whether the trial returned or threw. If the rollback fails, the document's
            // evidence is refused and the new exception replaces any exception the trial threw.
            if (transaction.RollBack() != TransactionStatus.RolledBack)
            {
                RefuseUncertainEvidence(document);
                throw new InvalidOperationException(
                    "A native read trial did not roll back. Lanlafen AI changes remain on hold.");
            }
        }
    }

    /// <summary>
    /// <see cref="ReadByRolledBackTrial{T}"/> for a document that may already be modifiable, where a new
    /// transaction is not allowed: a nested transaction is, and rolls back the same way.
    /// </summary>
    internal static T ReadByRolledBackTrialAnywhere<T>(Document document, string name, Func<T> trial)
    {
        // A document that is not modifiable takes the outer-transaction path. Otherwise a
        // sub-transaction is used, and no failure options are set on it.
        if (!document.IsModifiable)
            return ReadByRolledBackTrial(document, name, trial);
        Demand(document);
        using var sub = new SubTransaction(document);
        sub.Start();
        try
        {
            return trial();
        }
        finally
        {
            if (sub.RollBack() != TransactionStatus.RolledBack)
            {
                RefuseUncertainEvidence(document);
                throw new InvalidOperationException(
                    "A native read trial did not roll back. Lanlafen AI changes remain on hold.");
            }
        }
    }

    internal static StairsEditScope NewStairsEditScope(Document document, string name)
    {
        DemandQualified(document);
        ArmFailureDefault(document);
        return new StairsEditScope(document, FennoRaTransactionName.Require(name));
    }

    /// <summary>
    /// Puts every document on hold (Unknown) until ConfirmNativeWriterRegistration.
    /// </summary>
    internal static void RequireNativeWriterRegistration() => _nativeWritersRegistered = false;

    internal static void ConfirmNativeWriterRegistration()
    {
        _nativeWritersRegistered = true;
        // The snapshot keeps the loop valid if a listener's call reaches EntryFor and adds or
        // removes entries. Every document that is still valid is notified.
        foreach (var entry in Policies.Where(entry => entry.Document.IsValidObject).ToArray())
            NotifyWritesAuthorized(entry.Document);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip an entry. Example: with Policies [A closed, B], a
    /// lookup for C checks B (no match), removes A at index 0, then appends C.
    /// </summary>
    private static Entry EntryFor(Document document)
    {
        for (var i = Policies.Count - 1; i >= 0; i--)
        {
            var policy = Policies[i];
            if (!policy.Document.IsValidObject)
                Policies.RemoveAt(i);
            else if (document.Equals(policy.Document))
                return policy;
        }

        // A new entry starts held for history until an open, a create, an outside commit or an
        // accepted token authorizes changes.
        var history = new DocumentWritePolicy();
        history.HoldForHistory();
        var entry = new Entry(document, history);
        Policies.Add(entry);
        return entry;
    }

    private static DocumentWritePolicy PolicyFor(Document document) =>
        EntryFor(document).Policy;

    /// <summary>
    /// Audits form a stack: the current audit is the innermost, last entered.
    /// HasOpenNativeOperation instead looks at every audit on the stack.
    /// </summary>
    internal static RevitNativeEffectAudit? CurrentAudit(Document document) => EntryFor(document).Audits.LastOrDefault();
    internal static bool HasOpenNativeOperation(Document document) =>
        EntryFor(document).Audits.Any(audit => audit.HasOpenOperation);

    internal static void EnterAudit(Document document, RevitNativeEffectAudit audit) => EntryFor(document).Audits.Add(audit);
    /// <summary>
    /// Audits must leave in reverse order of entry. Example: with [outer, inner] entered, exiting
    /// outer first refuses the evidence and throws, and the stack is left unchanged.
    /// </summary>
    internal static void ExitAudit(Document document, RevitNativeEffectAudit audit)
    {
        var audits = EntryFor(document).Audits;
        if (audits.Count == 0 || !ReferenceEquals(audits[^1], audit))
        {
            RefuseUncertainEvidence(document);
            throw new InvalidOperationException("Native effect scopes did not close in their observed order.");
        }
        audits.RemoveAt(audits.Count - 1);
    }

    /// <summary>
    /// Returns the innermost audit that owns the group, or null.
    /// </summary>
    internal static RevitNativeEffectAudit? AuditFor(Document document, TransactionGroup group) =>
        EntryFor(document).Audits.LastOrDefault(audit => audit.Owns(group));
    /// <summary>
    /// False when no audit is on the stack.
    /// </summary>
    internal static bool OwnsProvisionalChange(Document document) => CurrentAudit(document)?.HasOperation == true;

    /// <summary>
    /// Whether a change is the addin's own: a rolled-back transaction, one made while an audited operation
    /// is open, or one on a family document the addin itself opened.
    /// </summary>
    internal static bool IsFennoRaChange(Document document, UndoOperation operation) =>
        operation is UndoOperation.TransactionRolledBack or UndoOperation.TransactionGroupRolledBack
        || ChangeAttribution.ByFennoRa(
            operation is UndoOperation.TransactionUndone or UndoOperation.TransactionRedone,
            OwnsProvisionalChange(document),
            IsAuthoredFamilyDocument(document));

    internal static bool IsAuthoredFamilyDocument(Document document) =>
        AuthoredFamilyDocuments.ContainsKey(document);

    /// <summary>
    /// The measured outer boxes inferred for family types in this document, cleared when their elements
    /// change or the document's evidence is refused.
    /// </summary>
    internal static MeasuredTypeBoxes MeasuredTypeBoxesOf(Document document) => EntryFor(document).MeasuredTypeBoxes;

    /// <summary>
    /// The innermost audit must have an open operation; an open one further out does not count.
    /// </summary>
    internal static void DemandQualified(Document document)
    {
        Demand(document);
        if (CurrentAudit(document)?.HasOpenOperation != true)
            throw new InvalidOperationException(
                "This native writer has no open operation with an observed effect contract. Its changes were refused.");
        // If the readings were deferred, they are taken here, before the first qualified write
        // changes the model. At most 12 unread ids are logged.
        if (EntryFor(document).AuthoredReadingsAwaitTheFirstWrite
            && TakeAuthoredReadings(document) is { Unread: { Count: > 0 } unread })
            Log.Warning(
                "[apply] {Count} qualified element(s) could not be read for the native effect compare; a flag on them still needs a contract: {Ids}",
                unread.Count, string.Join(", ", unread.Take(12)));
    }

    /// <summary>
    /// The incarnation is written as 32 hex digits without hyphens. It changes whenever evidence is
    /// refused or history changes, and NativeRevision rises by one for each observed
    /// DocumentChanged event.
    /// </summary>
    internal static string NativeEvidenceIncarnation(Document document) => EntryFor(document).EvidenceIncarnation.ToString("N");
    internal static long NativeRevision(Document document) => EntryFor(document).NativeRevision;
    /// <summary>
    /// Both the change tracker and the provenance ledger move to the new checkpoint together.
    /// </summary>
    internal static void MarkCheckpointAccepted(Document document)
    {
        var entry = EntryFor(document);
        entry.ChangesSinceCheckpoint.CheckpointAccepted();
        entry.Provenance.CheckpointAccepted();
    }
    internal static ElementProvenance ProvenanceOf(Document document, long elementId) =>
        EntryFor(document).Provenance.Of(elementId);
    internal static IReadOnlySet<long> ChangedSinceCheckpoint(Document document) => EntryFor(document).ChangesSinceCheckpoint.Changed;
    internal static IReadOnlySet<long> AddedSinceCheckpoint(Document document) => EntryFor(document).ChangesSinceCheckpoint.Added;
    internal static IReadOnlySet<long> ChangedForTheCarry(Document document) => EntryFor(document).ChangesSinceCheckpoint.ChangedForTheCarry;
    internal static IReadOnlySet<long> AddedForTheCarry(Document document) => EntryFor(document).ChangesSinceCheckpoint.AddedForTheCarry;
    internal static IReadOnlySet<long> RemovedWithoutPriorStateSinceCheckpoint(Document document) =>
        EntryFor(document).ChangesSinceCheckpoint.RemovedWithoutPriorState;

    /// <summary>
    /// The MEP system creation recorded for this system id, if one is on record.
    /// </summary>
    internal static RevitNativeEffectAudit.MepSystemCreation? MepSystemCreation(Document document, long id) =>
        EntryFor(document).CreatedMepSystems?.GetValueOrDefault(id);

    /// <summary>
    /// Records created MEP systems and forgets the removed ones.
    /// </summary>
    internal static void AcceptMepSystemCreations(
        Document document,
        IReadOnlyDictionary<long, RevitNativeEffectAudit.MepSystemCreation>? created,
        IReadOnlySet<long> removed)
    {
        // The dictionary is created on the first recorded creation, and a repeated id overwrites
        // its earlier record. Removals run after additions, so an id that is both created and
        // removed ends up absent.
        var entry = EntryFor(document);
        if (created is not null)
        {
            var target = entry.CreatedMepSystems ??= [];
            foreach (var (id, creation) in created)
                target[id] = creation;
        }
        // CreatedMepSystems is already declared as this dictionary type, so the pattern acts only
        // as a null check.
        if (entry.CreatedMepSystems is Dictionary<long, RevitNativeEffectAudit.MepSystemCreation> systems)
        {
            foreach (var id in removed)
                systems.Remove(id);
        }
    }

    internal static bool OpenWasObserved(Document document) => EntryFor(document).OpenWasObserved;
    /// <summary>
    /// Marks the open as observed, authorizes new changes and notifies listeners.
    /// </summary>
    internal static void ObserveOpened(Document document)
    {
        var entry = EntryFor(document);
        entry.OpenWasObserved = true;
        entry.Policy.AuthorizeNewChanges();
        NotifyWritesAuthorized(document);
    }

    /// <summary>
    /// Null and family documents are ignored. Unlike ObserveOpened, OpenWasObserved is not set.
    /// </summary>
    internal static void ObserveCreated(Document document)
    {
        if (document is null || document.IsFamilyDocument) return;
        PolicyFor(document).AuthorizeNewChanges();
        NotifyWritesAuthorized(document);
    }

    /// <summary>
    /// Starts a new evidence incarnation, drops the tracked changes, provenance and measured boxes,
    /// and puts the policy into its refused state. Created MEP systems are kept, unlike in
    /// ObserveHistoryChanged.
    /// </summary>
    internal static void RefuseUncertainEvidence(Document document)
    {
        var entry = EntryFor(document);
        entry.EvidenceIncarnation = Guid.NewGuid();
        entry.ChangesSinceCheckpoint.Lose();
        entry.Provenance.Lose();
        entry.MeasuredTypeBoxes.Clear();
        entry.Policy.RefuseUncertainEvidence();
    }

    /// <summary>
    /// Drains every queued token. Tokens for documents that are no longer valid are skipped, and
    /// listeners hear only of tokens the policy accepts.
    /// </summary>
    private static void ApplyAuthorizations()
    {
        while (Authorizations.TryDequeue(out var authorization))
            if (authorization.Document.IsValidObject &&
                PolicyFor(authorization.Document).TryAuthorizeNewChanges(authorization.Token))
                NotifyWritesAuthorized(authorization.Document);
    }

    /// <summary>
    /// Quarantine, log and notify each run in turn. The first and last catch their own exceptions,
    /// so none stops the others.
    /// </summary>
    internal static void RefuseCaptureFailure(Document? document, Exception failure)
    {
        QuarantineCaptureFailure(document);
        Log.Error(failure, "Native change capture failed; Lanlafen AI writes are held");
        NotifyCaptureHold(document);
    }

    /// <summary>
    /// A usable document loses only its own evidence. With no document, or if refusing it throws,
    /// every document goes on hold through RequireNativeWriterRegistration.
    /// </summary>
    private static void QuarantineCaptureFailure(Document? document)
    {
        try
        {
            if (document is not null && document.IsValidObject)
                RefuseUncertainEvidence(document);
            else
                RequireNativeWriterRegistration();
        }
        catch (Exception ex)
        {
            RequireNativeWriterRegistration();
            Log.Error(ex, "Native capture failure could not be isolated to its document");
        }
    }

    /// <summary>
    /// Shows a capture-failed hold only for a valid document; a failure to show it is logged.
    /// </summary>
    private static void NotifyCaptureHold(Document? document)
    {
        try
        {
            if (document is not null && document.IsValidObject)
                ReportNativeOperationHold(document, new NativeOperationHoldNotice(
                    NativeOperationHoldReason.ChangeCaptureFailed, "A native change could not be captured.", null));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not display the native change capture hold");
        }
    }

    /// <summary>
    /// The document stays null if GetDocument throws, and the resulting capture failure then holds
    /// every document.
    /// </summary>
    internal static void Observe(DocumentChangedEventArgs change)
    {
        Document? document = null;
        try
        {
            document = change.GetDocument();
            var entry = EntryFor(document);
            // Counted before any other step, so a change that later fails to capture still
            // advances the revision.
            entry.NativeRevision++;
            var changed = Ids(change.GetModifiedElementIds());
            var deleted = Ids(change.GetDeletedElementIds());
            // Measured boxes are dropped for every modified or deleted id.
            entry.MeasuredTypeBoxes.ForgetChanged(changed.Concat(deleted));
            var audit = IsFennoRaChange(document, change.Operation);
            ReportUnrecognizedFennoRaWrite(document, change, audit);
            // Only a change not made by the addin makes recorded MEP systems be forgotten when
            // they are modified or deleted.
            if (entry.CreatedMepSystems is { } systems && !audit)
            {
                foreach (var id in changed) systems.Remove(id);
                foreach (var id in deleted) systems.Remove(id);
            }
            var added = Ids(change.GetAddedElementIds());

            // An undo or a redo restores earlier state rather than making a new edit.
            var restored = change.Operation
                is UndoOperation.TransactionUndone or UndoOperation.TransactionRedone;
            // The facts lookup returns null for an id that no longer resolves to an element.
            entry.ChangesSinceCheckpoint.Observe(added, changed, deleted, restored, audit,
                id => document.GetElement(new ElementId(id)) is { } element
                    ? RevitNativeObjectFacts.CollectableBookkeepingFacts(element) : null);
            entry.Provenance.Observe(added, changed, restored, audit);
            // Queued tokens are applied after this change is recorded and before the operation's
            // effect on the policy below.
            ApplyAuthorizations();
            ApplyChangeOperation(document, change.Operation, audit);
        }
        catch (Exception failure)
        {
            RefuseCaptureFailure(document, failure);
        }
    }

    /// <summary>
    /// Converts Revit ids to their long values.
    /// </summary>
    private static long[] Ids(ICollection<ElementId> ids) => ids.Select(id => id.Value).ToArray();
    /// <summary>
    /// The transaction names are fetched only if ChangeAttribution invokes the callback; otherwise
    /// the log shows an empty list.
    /// </summary>
    private static void ReportUnrecognizedFennoRaWrite(Document document, DocumentChangedEventArgs change, bool byFennoRa)
    {
        string[] names = [];
        if (ChangeAttribution.IsUnrecognizedFennoRaWrite(
            byFennoRa,
            change.Operation == UndoOperation.TransactionCommitted,
            () => names = [.. change.GetTransactionNames()]))
            Log.Error("[attribution] Lanlafen AI's transaction(s) {Names} on {Document} reached Revit with no audit operation open and outside a family Lanlafen AI authors, so they count as a person's change",
                names, document.Title);
    }

    /// <summary>
    /// What a rollback or an ordinary commit means for the open-model authorization. A commit this
    /// service did not make may hold new changes; Lanlafen AI's own writes never do.
    /// </summary>
    private static void ApplyChangeOperation(Document document, UndoOperation operation, bool byFennoRa)
    {
        // Rollbacks reset the history hold, and commits not made by the addin authorize new
        // changes. Undo, redo and the addin's own commits leave the policy as it is.
        if (operation is UndoOperation.TransactionRolledBack or UndoOperation.TransactionGroupRolledBack)
        {
            ObserveHistoryChanged(document);
        }
        else if (operation == UndoOperation.TransactionCommitted && !byFennoRa)
        {
            PolicyFor(document).AuthorizeNewChanges();
            NotifyWritesAuthorized(document);
        }
    }

    /// <summary>
    /// Like RefuseUncertainEvidence, but it also clears the created MEP systems and holds the
    /// policy for history. Measured boxes are kept.
    /// </summary>
    internal static void ObserveHistoryChanged(Document document)
    {
        var entry = EntryFor(document);
        entry.EvidenceIncarnation = Guid.NewGuid();
        entry.ChangesSinceCheckpoint.Lose();
        entry.Provenance.Lose();
        entry.CreatedMepSystems?.Clear();
        PolicyFor(document).HoldForHistory();
    }

    /// <summary>
    /// Drains queued tokens first, so a token queued before this call is already counted.
    /// </summary>
    internal static string CaptureAuthorization(Document document)
    {
        ApplyAuthorizations();
        return PolicyFor(document).CaptureAuthorization();
    }

    /// <summary>
    /// Only queues the token, which takes effect at the next ApplyAuthorizations. A null document
    /// is ignored.
    /// </summary>
    internal static void AuthorizeNewChanges(Document document, string token)
    {
        if (document is not null)
            Authorizations.Enqueue(new Authorization(document, token));
    }

    /// <summary>
    /// Checks run in order: missing writer registration gives Unknown, then a family document gives
    /// FamilyDocument, and only then does the policy decide from the read-only, workshared and
    /// detached states.
    /// </summary>
    internal static DocumentWriteHold Hold(Document document)
    {
        ApplyAuthorizations();
        if (!_nativeWritersRegistered)
            return DocumentWriteHold.Unknown;
        if (document.IsFamilyDocument)
            return DocumentWriteHold.FamilyDocument;
        return PolicyFor(document).Hold(document.IsReadOnly, document.IsWorkshared, document.IsDetached);
    }

    /// <summary>
    /// Throws with the refusal text; a hold whose Refusal is null lets the write proceed.
    /// </summary>
    internal static void Demand(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var hold = Hold(document);
        if (Refusal(hold) is { } message)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Any hold not listed maps to null and is not refused.
    /// </summary>
    internal static string? Refusal(DocumentWriteHold hold) => hold switch
    {
        DocumentWriteHold.RedoWouldBeLost =>
            "Lanlafen AI is keeping Redo available. Continue changes or send a new request to allow new changes, " +
            "which clear Redo history.",
        DocumentWriteHold.ReadOnly =>
            "Lanlafen AI cannot change this read-only Revit document.",
        DocumentWriteHold.Workshared =>
            "Lanlafen AI does not work on a model connected to central, because its changes could sync to your " +
            "team. To use Lanlafen AI, open the model with File > Open > Detach from Central, choose Detach and " +
            "discard worksets, and save it as a new file. A copy that keeps its worksets becomes a new central " +
            "model when you save it, and Lanlafen AI stops again. Native Revit editing and saving remain available.",
        DocumentWriteHold.FamilyDocument =>
            "Lanlafen AI cannot apply changes in a Revit family document yet. You can keep editing and saving normally.",
        DocumentWriteHold.Unknown =>
            "Lanlafen AI changes are on hold because native ownership evidence could not be verified. " +
            "Native Revit editing and saving remain available.",
        _ => null
    };

    /// <summary>
    /// Commits <paramref name="scope"/>, which this addin has begun, letting the default failure handling
    /// apply to this commit on this thread only.
    /// </summary>
    internal static void CommitOwnEditScope(EditScope scope, IFailuresPreprocessor preprocessor)
    {
        // The count stays above zero for the duration of the commit on this thread, which makes
        // ApplyFailureDefault's edit-mode check true; finally restores it even if Commit throws.
        _editScopeCommits++;
        try { scope.Commit(preprocessor); }
        finally { _editScopeCommits--; }
    }

    /// <summary>
    /// Thread-static so that a commit on one thread does not affect failure handling on another;
    /// nested commits each add one.
    /// </summary>
    [ThreadStatic]
    private static int _editScopeCommits;

    /// <summary>
    /// Subscribes only once. After the first call, later calls return early, even for a different
    /// application.
    /// </summary>
    private static void ArmFailureDefault(Document document)
    {
        if (_failureDefaultArmedOn is not null) return;
        var application = document.Application;
        application.FailuresProcessing += ApplyFailureDefault;
        _failureDefaultArmedOn = application;
    }

    /// <summary>
    /// Detaches the handler and clears the record, so the next transaction made here arms it again.
    /// </summary>
    internal static void DisarmFailureDefault()
    {
        if (_failureDefaultArmedOn is not { } application) return;
        application.FailuresProcessing -= ApplyFailureDefault;
        _failureDefaultArmedOn = null;
    }

    /// <summary>
    /// The default failure handling for a native transaction. A transaction that already has its own
    /// failures preprocessor, or that <see cref="TransactionFailureDefault"/> does not cover, is left alone;
    /// otherwise the failure messages are logged and resolved, and rolled back when resolution fails.
    /// </summary>
    private static void ApplyFailureDefault(object? sender, FailuresProcessingEventArgs args)
    {
        FailuresAccessor accessor;
        string name;
        try
        {
            accessor = args.GetFailuresAccessor();
            name = accessor.GetTransactionName();
            if (!TransactionFailureDefault.Applies(
                name,
                () => _editScopeCommits > 0 || accessor.GetDocument().IsInEditMode(),
                () => accessor.GetFailureHandlingOptions().GetFailuresPreprocessor() is not null))
                return;
        }
        catch (Exception readFailure)
        {
            Log.Warning(readFailure, "[failures] the default failure handling could not read this transaction; leaving it alone");
            return;
        }

        // A failure to set the result is logged, and Revit's result stays unset.
        try { args.SetProcessingResult(Handle(accessor, name)); }
        catch (Exception handlerFailure)
        {
            Log.Error(handlerFailure, "[failures] {Transaction}: the default failure handling could not set its result", name);
        }
    }

    /// <summary>
    /// Logs every failure message, then resolves them with SuppressApplyFailures. Any exception
    /// becomes ProceedWithRollBack.
    /// </summary>
    private static FailureProcessingResult Handle(FailuresAccessor accessor, string transaction)
    {
        FailureProcessingResult result;
        try
        {
            foreach (var message in accessor.GetFailureMessages())
                Log.Warning("[failures] {Transaction}: Revit {Severity} {DefinitionId}: {Text} (element ids: {ElementIds})",
                    transaction, message.GetSeverity(), message.GetFailureDefinitionId().Guid,
                    message.GetDescriptionText(), string.Join(",", message.GetFailingElementIds().Select(id => id.Value)));
            result = new RevitCreatorSupport.SuppressApplyFailures(null).PreprocessFailures(accessor);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[failures] {Transaction}: the default failure handling failed; rolling back", transaction);
            result = FailureProcessingResult.ProceedWithRollBack;
        }

        // On rollback, the failures are set to be cleared afterwards rather than shown.
        if (result == FailureProcessingResult.ProceedWithRollBack)
        {
            var options = accessor.GetFailureHandlingOptions();
            options.SetClearAfterRollback(true);
            accessor.SetFailureHandlingOptions(options);
        }
        return result;
    }

    /// <summary>
    /// Family documents opened by OpenAuthoredFamilyDocument. Being concurrent, it can be read and
    /// changed from any thread.
    /// </summary>
    private static readonly ConcurrentDictionary<Document, byte> AuthoredFamilyDocuments = new();

    /// <summary>
    /// A token queued for a document until ApplyAuthorizations offers it to that document's policy.
    /// </summary>
    private sealed record Authorization(Document Document, string Token);

    /// <summary>
    /// Per-document state. Audits is the stack of audit scopes, CreatedMepSystems stays null until
    /// the first recorded creation, and the carriers and checkpoint tracker live as long as the
    /// entry.
    /// </summary>
    private sealed record Entry(Document Document, DocumentWritePolicy Policy)
    {
        internal Guid EvidenceIncarnation { get; set; } = Guid.NewGuid();
        internal long NativeRevision { get; set; }
        internal bool OpenWasObserved { get; set; }
        internal NativeOperationHoldNotice? OperationHold { get; set; }
        internal List<RevitNativeEffectAudit> Audits { get; } = [];
        internal RevitAuthoredStateReadings? AuthoredReadings { get; set; }
        internal bool AuthoredReadingsAwaitTheFirstWrite { get; set; }
        internal TimeSpan AuthoredReadingsElapsed { get; set; }
        internal Action<TimeSpan>? AuthoredReadingsMeasured { get; set; }
        internal CarriedReadings<RevitAuthoredStateReadings> CarriedReadings { get; } = new();
        internal CarriedReadings<NativeStateReadCache> CarriedNativeReads { get; } = new();
        internal NativeStateReadCache? NativeReads { get; set; }
        internal ChangesSinceCheckpoint ChangesSinceCheckpoint { get; } = new();
        internal ChangeProvenanceLedger Provenance { get; } = new();
        internal Dictionary<long, RevitNativeEffectAudit.MepSystemCreation>? CreatedMepSystems { get; set; }
        internal MeasuredTypeBoxes MeasuredTypeBoxes { get; } = new();
    }
}
