using System.Security.Cryptography;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Observes the committed effects of exactly one native operation. The observation
/// is closed only after the caller has validated each produced element against its
/// own semantic allow-list. Any unvalidated effect stops the operation and rolls it
/// back, including effects produced by Revit that are absent from a conflict report.
/// </summary>
internal sealed class RevitNativeEffectAudit : IDisposable
{
    private readonly Document _document;

    // A repair command may apply a typed operation that is itself protected. The
    // outer audit convergently validates those effects too: it retains every added,
    // modified, or deleted element and remains the scope that closes/rolls back.
    private readonly RevitNativeEffectAudit? _enclosing;
    private RevitNativeEffectAudit? _nested;
    private bool _rolledBack;
    private string? _captureFailure;
    private bool _disposed;
    private TransactionGroup? _operation;
    private bool _terminal;
    private long _observedCommits;
    private long? _validatedCommits;

    private RevitAuthoredStateReadings? Readings
        => RevitDocumentWriteGuard.AuthoredReadings(_document);

    private readonly int _readingsMark;

    private readonly HashSet<long> _added = [];
    private readonly HashSet<long> _modified = [];
    private readonly HashSet<long> _deleted = [];

    // Undisturbed views are rejected before the first protected write and current
    // effects are validated semantically. The view may still acquire derived
    // elements, but row-stable schedule listings must leave no other native trace.
    private readonly IReadOnlyDictionary<long, string> _listingViewsAtStart;

    internal IReadOnlyList<NativeEffectFact> RefusedEffects { get; private set; } = [];

    // Owned only by the outermost scope: a command ends exactly once, and an
    // application's persistent read evidence is offered only when that scope commits.
    private readonly NativeStateReadCache? _readCache;
    private readonly Dictionary<string, int> _readCacheDroppedBy = new(StringComparer.Ordinal);

    private Dictionary<long, MepSystemCreation>? _createdMepSystems;

    private HashSet<NativeStateVerification>? _verificationObservers;

    /// <summary>
    /// Nested scopes share the root's cache; after disposal no cache is offered.
    /// </summary>
    internal NativeStateReadCache? ReadCache => _disposed ? null : Root._readCache;

    /// <summary>Whether the audit owns an open operation (it exists but is not closed).</summary>
    internal bool HasOperation => _operation is not null && !_terminal && !_disposed;

    internal bool HasOpenOperation
        => HasOperation && _operation!.GetStatus() == TransactionStatus.Started;

    /// <summary>Whether the current operation has committed any document change being audited.</summary>
    internal bool HasObservedEffects
        => _added.Count > 0 || _modified.Count > 0 || _deleted.Count > 0 || _nested?.HasObservedEffects == true;

    /// <summary>
    /// Whether <paramref name="operation"/> is the group this audit was opened for.
    /// Recognises the group regardless of the handle's identity or liveness, unlike a
    /// comparison against the group the document reports.
    /// </summary>
    internal bool Owns(TransactionGroup operation) => ReferenceEquals(_operation, operation);

    /// <summary>True only for an element validated as created by the current operation.</summary>
    internal bool WasAdded(long id)
        => HasOpenOperation && _captureFailure is null && _added.Contains(id) && !_deleted.Contains(id);

    /// <summary>
    /// Null means the evidence is incomplete: a capture failure here or anywhere in a nested scope.
    /// </summary>
    internal IReadOnlyCollection<long>? ObservedIds => _captureFailure is null
        ? (_nested is not null
            ? (_nested.ObservedIds is { } nested
                ? [.. _added, .. _modified, .. _deleted, .. nested]
                : null)
            : [.. _added, .. _modified, .. _deleted])
        : null;

    /// <summary>Elements the operation created and left in place, getting rid of which would undo the change.</summary>
    internal IReadOnlyCollection<long> AddedNew
        => [.. _added.Where(id => !_deleted.Contains(id)), .. _nested?.AddedNew ?? []];

    /// <summary>Elements the operation deleted that it did not also create.</summary>
    internal IReadOnlyCollection<long> DeletedPreexisting
        => [.. _deleted.Where(id => !_added.Contains(id)), .. _nested?.DeletedPreexisting ?? []];

    /// <summary>
    /// Associates the observed effects with the standard transaction group that owns
    /// them. Only the outermost observer, matching commit or rollback, may open it.
    /// </summary>
    internal void Attach(TransactionGroup operation)
    {
        if (_disposed || _terminal) throw new InvalidOperationException("The native effect scope has already closed.");
        // Only the first group attached is kept; a later Attach with another group leaves the
        // first in place.
        _operation ??= operation;
    }

    /// <summary>
    /// Confirms that every effected element has implemented and passed its
    /// operation-specific semantic validation. <see cref="Validate"/> is the only
    /// route to that state.
    /// </summary>
    internal void RequireValidated()
    {
        if (!HasOpenOperation || _captureFailure is not null
            || _validatedCommits != _observedCommits)
        {
            throw new InvalidOperationException(
                "The current native operation has no complete effect validation for its final committed writes.");
        }
    }

    internal void ConfirmTerminal()
    {
        _terminal = true;
        // Only the outermost scope hands MEP creations and deletions to the document guard. Nested
        // scopes pass theirs upward through HandOffToEnclosing, and only once they are terminal.
        if (_enclosing is null
            && (_createdMepSystems is not null || _deleted.Count > 0))
        {
            // The caller has validated every MEP-system creation and deletion.
            RevitDocumentWriteGuard.AcceptMepSystemCreations(_document, _createdMepSystems, _deleted);
        }

        Readings?.Retake(_modified);
        // The modified set is copied, so later commits cannot change what was accepted at this
        // revision.
        RetakenAtCommit = ((IReadOnlySet<long>)new HashSet<long>(_modified), RevitDocumentWriteGuard.NativeRevision(_document));
    }

    /// <summary>
    /// The effects the caller's validation accepted and the native count they have
    /// been accepted through — together, how an application's native evidence is
    /// evaluated while a batch of changes is being validated before it completes.
    /// Included in those effects are the coordinates a migration stamped itself.
    /// </summary>
    internal (IReadOnlySet<long> Modified, long At)? RetakenAtCommit { get; private set; }

    internal void ConfirmRolledBack()
    {
        // Derived caches are dropped before the scope is marked terminal, because none of them can
        // describe the document after a rollback.
        RevitRoomCircuitCache.Invalidate(_document);
        RevitCreatorSupport.InvalidatePlanViews();
        ReadCache?.Clear("rollback");
        _terminal = true;
        _rolledBack = true;
        // Readings return to the mark taken when this scope was built, which discards readings
        // added during the operation.
        Readings?.RollBackTo(_readingsMark);
    }

    /// <summary>
    /// The immutable source document required to restore anything a failed automatic
    /// command cannot put back exactly (native deletes). Keeping the source valid is
    /// what makes recovery possible at all; see <see cref="RevitNativePreservation"/>.
    /// </summary>
    internal RevitNativePreservation? Preservation { get; }

    /// <summary>The outermost audit is the one the live Revit document is reporting to.</summary>
    internal RevitNativeEffectAudit Root => _enclosing?.Root ?? this;

    internal RevitNativeEffectAudit(
        Document document,
        RevitNativePreservation? preservation = null)
    {
        _document = document;
        Preservation = preservation;
        // The enclosing audit must be read before EnterAudit registers this scope, or the scope
        // would find itself.
        _enclosing = RevitDocumentWriteGuard.CurrentAudit(document);
        // Nested scopes inherit the outermost scope's listing snapshot, so listing views are
        // judged against the state before the whole operation began, not before the nested step.
        _listingViewsAtStart = _enclosing?._listingViewsAtStart
            ?? preservation?.DrawingListingViews
            ?? RevitScheduleState.ReadEveryListingView(document);
        if (_enclosing is not null)
        {
            _enclosing._nested = this;
        }
        _readingsMark = Readings?.Mark ?? 0;

        // A nested scope's caches are its parent's: offering it separately would
        // invalidate entries the operation's earlier reads could still rely on.
        _readCache = _enclosing is null
            ? RevitDocumentWriteGuard.NativeReads(document) ?? new NativeStateReadCache()
            : null;
        // Only the outermost scope opens a cache operation, because nested scopes own no cache.
        _readCache?.BeginOperation();

        // The subscription comes last, so Observe never runs against a partly built scope.
        document.Application.DocumentChanged += Observe;
        RevitDocumentWriteGuard.EnterAudit(document, this);
    }

    private void Observe(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
    {
        try
        {
            // DocumentChanged is raised for every open document, so events from other documents
            // are ignored. While a nested scope is open, only that scope records; its sets reach
            // this one through HandOffToEnclosing.
            if (_nested is not null || !args.GetDocument().Equals(_document)) return;

            // Each event counts as one commit even when it carries no ids. RequireValidated
            // compares this count with the count stored by the last successful Validate, so any
            // commit after validation makes validation stale again.
            _observedCommits++;
            var added = args.GetAddedElementIds().Select(id => id.Value).ToArray();
            var modified = args.GetModifiedElementIds().Select(id => id.Value).ToArray();
            var deleted = args.GetDeletedElementIds().Select(id => id.Value).ToArray();
            RevitCreatorSupport.ObservePlanChanges(_document, added, deleted);
            RevitRoomCircuitCache.Observe(_document, args.Operation, added, modified, deleted);
            _added.UnionWith(added);
            _modified.UnionWith(modified);
            _deleted.UnionWith(deleted);
            // A transaction can apply many documents' observers in sequence; a
            // transaction-scoped cache must not let the PREVIOUS document's
            // creations license reads of THIS document's elements, and must not
            // believe an element is still the one it read if another document's
            // observer ran against this one inside the transaction.
            ObserveReadCacheChanges(added, modified, deleted,
                committed: args.Operation == Autodesk.Revit.DB.Events.UndoOperation.TransactionCommitted);
            // ObserveVerificationChanges goes through CompleteObservationRoot, which throws on a
            // disconnected or closed chain. The catch below then records a capture failure rather
            // than letting verifiers miss a change.
            ObserveVerificationChanges(added, modified, deleted);
        }
        catch (Exception failure)
        {
            RevitRoomCircuitCache.Invalidate(_document);
            RevitCreatorSupport.InvalidatePlanViews();
            _captureFailure = failure.GetType().Name;
            ReadCache?.LoseEvidence("change observation failed");
            LoseVerificationEvidence(failure);
        }
    }

    /// <summary>
    /// Translates one document's creations, changes and deletions into their read
    /// reach for the document-scoped read cache, which does not know Revit's types
    /// (see <see cref="NativeStateReadCache.ObserveChanges"/>).
    /// </summary>
    private void ObserveReadCacheChanges(long[] added, long[] modified, long[] deleted, bool committed)
    {
        var cache = ReadCache;
        if (cache is null) return;

        try
        {
        // Everything the reach features recompute, as a read-only traversal: each
        // call here runs once per document change, and the reach features re-run
        // it per TOUCHED ELEMENT — one family instance is hundreds of touched
        // connectors, which would otherwise recompute the same whole-document
        // collectors hundreds of times at every native call.
        var context = new Lazy<ReadReachContext>(() => ReadReachContext.Of(_document, added, modified));
        cache.ObserveChanges(added, modified, deleted,
            readsReached: (id, wasAdded) => ReadsReachedBy(id, wasAdded, context.Value), committed);
        }
        catch (Exception failure)
        {
            cache.LoseEvidence($"a change could not be judged ({failure.GetType().Name})");
        }
    }

    /// <summary>
    /// The native objects a created or modified element invalidates when an operation
    /// reads this type: the element itself and, per the §13 reach evidence, whatever
    /// <see cref="NativeStateReadReach"/> says its kind reaches — nothing, or its
    /// host. Prior element content is never invalidated by a read: a read operation
    /// writes nothing, and a clobbered native property returns a value the verification
    /// refuses on the spot.
    /// </summary>
    private IReadOnlyCollection<long> ReadsReachedBy(long id, bool added, ReadReachContext context)
    {
        var element = _document.GetElement(new ElementId(id));
        // An id that no longer resolves is labelled "unresolved" and always gets Unknown reach.
        var kind = element?.GetType().Name ?? "unresolved";
        var sketchOwner = context.SketchOwners.GetValueOrDefault(id);
        var reach = element is null
            ? ReadReach.Unknown
            : NativeStateReadReach.Of(
                revitClassName: kind,
                added: added,
                sketchOwner: sketchOwner is null ? null : (sketchOwner.GetType().Name, context.Added.Contains(sketchOwner.Id.Value)),
                // MEP/analytical bookkeeping Revit acquires incidentally (below), except
                // element classes whose semantic contract is proven to notice the change.
                revitsBookkeeping: !CheckpointTouches.InstanceClasses.Contains(kind) && RevitNativeObjectFacts.IsRevitsBookkeeping(element),
                newTypeOrPartOfOne: RevitChangedElements.TypeOrPartOfANewType(element, context.PartsOfNewTypes),
                revitsMepBookkeeping: RevitChangedElements.IsRevitsMepBookkeeping(element));

        if (reach == ReadReach.Unknown)
        {
            var label = (added ? "new " : "changed ") + kind;
            // Drop counts are kept on the root, keyed like "new Wall" or "changed Wall", so the
            // single log line from the outermost scope covers nested scopes too.
            Root._readCacheDroppedBy[label] = Root._readCacheDroppedBy.GetValueOrDefault(label) + 1;
            return null!;
        }

        // A Host reach returns the element together with its sketch owner's id.
        return reach == ReadReach.Host
            ? [id, sketchOwner!.Id.Value]
            : [id];
    }

    internal bool RefusedProtectedState { get; private set; }

    internal bool Validate(IEnumerable<RevitNativeEffectContract> contracts, out string? reason)
    {
        // Earlier acceptance and refusals are cleared before any check, so a failed call never
        // leaves a previous successful validation in force. The commit count is stored only on
        // full success.
        _validatedCommits = null;
        RefusedEffects = [];
        RefusedProtectedState = false;
        reason = null;
        if (_disposed || _captureFailure is not null)
        {
            reason = "Native effect observation is unavailable (" +
                     (_captureFailure ?? "observer closed") + ").";
            return false;
        }

        var qualified = contracts.ToArray();
        var declared = DeclaredEffects.Of(qualified);
        var unexplained = Uncontracted(declared);
        if (unexplained.Length > 0)
        {
            RefusedEffects = unexplained.Select(Fact).ToList();
            reason = "Native effects have no qualified preservation contract: " +
                     string.Join(", ", unexplained.Take(12).Select(id => DescribeEffect(id) + MissingFrom(id, declared))) + ".";
            return false;
        }

        try
        {
            foreach (var contract in qualified)
            {
                var contractReason = contract.Verify();
                if (contractReason is not null)
                {
                    RefusedProtectedState = true;
                    reason = contract.Description + ": " + contractReason;
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            reason = "Native effect validation failed (" + ex.GetType().Name + ").";
            return false;
        }
        _validatedCommits = _observedCommits;
        return true;
    }

    /// <summary>
    /// Classifies the effects that no operation accounts for, against the declared
    /// contracts and the committed state formally observed afterwards (not nested).
    /// </summary>
    internal UnobservedEffects Unexplained(IEnumerable<RevitNativeEffectContract> contracts)
        => UnobservedNativeEffects.Retryable(
            Uncontracted(DeclaredEffects.Of([.. contracts])),
            _added, _modified, _deleted);

    private long[] Uncontracted(DeclaredEffects declared)
    {
        var readsAsBefore = Readings?.Comparison();
        // An id can sit in several sets, hence Distinct; the ascending order keeps the refusal
        // list and the first twelve ids in the reason stable between runs. A modified element is
        // also covered when a contract declares it deleted.
        return [.. _added.Except(declared.Added)
            .Concat(_modified.Except(declared.Modified).Except(declared.Deleted))
            .Concat(_deleted.Except(declared.Deleted))
            .Distinct()
            .Order()
            .Where(id => Disposition(id, readsAsBefore) == NativeEffect.OutstandingEffect)];
    }

    private string MissingFrom(long id, DeclaredEffects declared)
    {
        var kinds = new[]
        {
            _added.Contains(id) && !declared.Added.Contains(id) ? "added" : null,
            _modified.Contains(id) && !declared.Modified.Contains(id) ? "modified" : null,
            _deleted.Contains(id) && !declared.Deleted.Contains(id) ? "deleted" : null
        }.OfType<string>().ToArray();

        // The result is empty when every set holding the id has a declaration, which happens when
        // the disposition alone left the id outstanding.
        return kinds.Length == 0 ? "" : $" [no contract declares it {string.Join("/", kinds)}]";
    }

    /// <summary>
    /// Judges one observed effect from the document: what kind of element it is,
    /// whether the element acquired ordinary storage, the protected bookkeeping an
    /// addition is allowed, and whether an element that kept its id produced any
    /// authored-data write — see <see cref="NativeEffectDisposition"/>.
    /// </summary>
    private NativeEffect Disposition(long id, Func<Element, bool?>? readsAsBefore)
    {
        try
        {
            var added = _added.Contains(id);
            // A preexisting element the operation deleted always needs a contract.
            if (_deleted.Contains(id) && !added) return NativeEffect.OutstandingEffect;

            var element = _document.GetElement(new ElementId(id));

            var facts = element is not null
                ? RevitNativeObjectFacts.Of(element, added) with
                {
                    UnchangedSinceOperationStart = UnchangedSinceStart(element),
                    // Every authored parameter value is restored when an automatic
                    // command fails: a MODIFIED element must change NO value
                    // whatsoever (those a repair legitimately changes declare their
                    // element in its contract). Added elements have nothing to equal;
                    // without the reader the check is dormant.
                    AuthoredStateReadsAsBefore = added ? null : readsAsBefore?.Invoke(element),
                }
                : NativeEffectFacts.Absent(added);

            return NativeEffectDisposition.Classify(facts);
        }
        catch (Exception)
        {
            // An observer unable to inspect an effect cannot validate it.
            return NativeEffect.OutstandingEffect;
        }
    }

    private NativeEffectFact Fact(long id)
    {
        var change = _added.Contains(id) ? NativeEffectChange.Added
            : _deleted.Contains(id) ? NativeEffectChange.Deleted : NativeEffectChange.Modified;

        try
        {
            var element = _document.GetElement(new ElementId(id));
            return element is not null
                ? new NativeEffectFact(change, element.GetType().Name, element is ElementType, element.Category?.Name, element.Name)
                : new NativeEffectFact(change, "", false, null, null);
        }
        catch (Exception)
        {
            return new NativeEffectFact(change, "", false, null, null);
        }
    }

    /// <summary>
    /// Only views present in the start snapshot can count as unchanged; their current listing
    /// reading must equal the stored one exactly.
    /// </summary>
    private bool UnchangedSinceStart(Element element) => element is View view
        && _listingViewsAtStart.TryGetValue(view.Id.Value, out var before)
        && RevitScheduleState.Read(view) == before;

    private string DescribeEffect(long id)
    {
        var kind = string.Join("/", new[]
        {
            _added.Contains(id) ? "added" : null,
            _modified.Contains(id) ? "modified" : null,
            _deleted.Contains(id) ? "deleted" : null
        }.Where(kind => kind is not null));

        try
        {
            var element = _document.GetElement(new ElementId(id));
            if (element is null)
            {
                return $"{id} ({kind}; absent; {Preservation?.DescribePreviousState(id) ?? "no protected before-state"})";
            }

            return
                $"{id} ({kind}; {element.GetType().Name}; {element.UniqueId}; ownerView={element.OwnerViewId.Value}; type={element.GetTypeId().Value}; " +
                $"category={element.Category?.Name ?? "none"}; name='{element.Name}'; storage={element.GetEntitySchemaGuids().Count}; " +
                $"writable=[{string.Join(",", element.Parameters.Cast<Parameter>().Where(parameter => !parameter.IsReadOnly).Select(parameter => parameter.Definition.Name))}]" +
                (_modified.Contains(id) && !_added.Contains(id)
                    ? "; " + (Readings?.Explain(element) ?? "no authored-state readings in this operation")
                    : "") + ")";
        }
        catch (Exception ex)
        {
            return $"{id} ({kind}; unreadable: {ex.GetType().Name})";
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Unsubscribing first stops events from arriving while the scope is torn down.
        _document.Application.DocumentChanged -= Observe;
        // The scope whose body ran owns this cleanup: it hands its caches to the
        // enclosing scope once closed, and an operation may be validated in several
        // scopes before its outermost one commits.
        if (_enclosing is null) RevitRoomCircuitCache.Invalidate(_document);
        LogReadCost();
        if (_readCache is { } cache)
        {
            // Offered for reuse only when this exact root audit committed — still
            // open at commit (otherwise uncertainty invalidated it), every effect
            // observed, the operation started here and confirmed by the application
            // before it ended, and the cache still in the instance's hands — and only
            // as far as this document's own evidence reaches; without that, the next
            // operation starts with a cold cache.
            var offered = _terminal && !_rolledBack && _captureFailure is null
                && ReferenceEquals(RevitDocumentWriteGuard.CurrentAudit(_document), this)
                && RevitDocumentWriteGuard.NativeReadsAreOffered(_document, cache);
            if (!offered) cache.LoseEvidence("scope closed");
        }

        // Set before the possible throw, so ReadCache and HasOperation read as closed even when
        // Dispose fails.
        _disposed = true;
        try
        {
            // An attached group that was neither confirmed nor rolled back leaves the document
            // state unknown, so further application writes are held before throwing.
            if (_operation is not null && !_terminal)
            {
                // A native operation committed while its state was unknown: this view
                // may not model what the document now contains. Until an administrator
                // restarts Lanlafen AI, refuse application writes rather than allowing the
                // model to be trusted or the native operation to be reversed.
                RevitDocumentWriteGuard.RefuseUncertainEvidence(_document);
                throw new InvalidOperationException(
                    "A native effect scope ended without confirmed acceptance or rollback. " +
                    "Lanlafen AI changes remain on hold.");
            }
        }
        finally
        {
            // Runs even when the check above throws, so the enclosing scope still gets this
            // scope's effects and the guard no longer reports this scope as current.
            HandOffToEnclosing();
            RevitDocumentWriteGuard.ExitAudit(_document, this);
        }
    }

    /// <summary>
    /// How much native document the operation actually read, and what the cache did
    /// with it — the evidence that a command touched (or was made to touch) only what
    /// it reads, per <see cref="NativeStateReadReach"/>.
    /// </summary>
    private void LogReadCost()
    {
        // Nested scopes own no cache, so only the outermost scope logs, and only when it read
        // something.
        if (_readCache is not { NativeReads: > 0 } cache) return;

        var verifications = _verificationObservers?.ToArray() ?? [];
        Serilog.Log.Debug(
            "[apply] native state reads={Reads} kept={Hits} cache={Cache} clears={Clears} droppedBy={DroppedBy}; protected verifications={Verifications} full={Full} states={States}",
            cache.NativeReads, cache.Hits, cache.Enabled ? "on" : "off",
            string.Join(", ", cache.ClearReasons.Select(reason => $"{reason.Key}:{reason.Value}")),
            string.Join(", ", _readCacheDroppedBy.Select(dropped => $"{dropped.Key}:{dropped.Value}")),
            verifications.Sum(verification => verification.VerifyCount),
            verifications.Sum(verification => verification.FullVerifyCount),
            verifications.Sum(verification => verification.VerifiedIdCount));
    }

    /// <summary>
    /// Retains facts this scope observed before its body validation completed.
    /// A nested compiler validates candidate effects before returning them to the
    /// outer preservation loop, which then observes the same still-pending commit.
    /// Declarations are not inherited: the outer caller declares its compiled plan.
    /// </summary>
    private void HandOffToEnclosing()
    {
        if (_enclosing is null) return;

        // Clearing the link first lets the enclosing scope's Observe resume recording events.
        _enclosing._nested = null;
        // Commits are added even when the nested scope rolled back, so an enclosing scope that had
        // already validated must validate again. For example, a parent validated at 2 commits
        // whose nested scope observed 3 now counts 5, and RequireValidated fails until Validate
        // runs again.
        _enclosing._observedCommits += _observedCommits;
        // A rolled-back nested scope passes on no element ids, captured failure or MEP creations,
        // only its commit count.
        if (_rolledBack) return;

        _enclosing._added.UnionWith(_added);
        _enclosing._modified.UnionWith(_modified);
        _enclosing._deleted.UnionWith(_deleted);
        var enclosing = _enclosing;
        // The first failure recorded anywhere in the chain is kept; a later one does not overwrite
        // it.
        enclosing._captureFailure ??= _captureFailure;
        if (_terminal && _createdMepSystems is { } createdSystems)
        {
            _enclosing.CarryCreatedMepSystems(createdSystems.Values);
        }
    }

    /// <summary>
    /// Observes an inert MEP system created by this operation. The live system
    /// object is retained only as an a-priori observation; its protected source is
    /// captured here, prior to the validated outcome's before-state.
    /// </summary>
    internal void ObserveCreatedMepSystem(MEPSystem system, RevitNativePreservation preservation)
        => CarryCreatedMepSystems([MepSystemCreation.Read(system, preservation.ReadFullCached)]);

    private void CarryCreatedMepSystems(IEnumerable<MepSystemCreation> systems)
    {
        var owned = _createdMepSystems ??= [];
        // Records are keyed by element id, so a later creation with the same id replaces the
        // earlier record.
        foreach (var system in systems) owned[system.Id] = system;
    }

    /// <summary>
    /// Whether <paramref name="system"/> exactly equals a system created by this
    /// operation and now being compiled as its final outcome. Observation may
    /// continue through a nested connector/router rebuild; standard attach/detach
    /// and ``Delete`` notifications are not semantic mutations.
    /// </summary>
    internal bool HasUnchangedCreatedMepSystem(MEPSystem system, RevitNativePreservation preservation)
    {
        var id = system.Id.Value;
        // The walk goes from this scope outward. Any closed or failed scope, or a deletion of the
        // id, ends the walk with false; the first scope holding a record of the id decides.
        for (var audit = this; audit is not null; audit = audit._enclosing)
        {
            if (!audit.HasOpenOperation || audit._captureFailure is not null
                || audit._deleted.Contains(id)) return false;
            if (audit._createdMepSystems is { } owned
                && owned.GetValueOrDefault(id) is { } created)
                return created == MepSystemCreation.Read(system, preservation.ReadFull);
        }

        // No open scope recorded this id, so only a creation the guard has already accepted can
        // match.
        return RevitDocumentWriteGuard.MepSystemCreation(_document, id) is { } global
            && global == MepSystemCreation.Read(system, preservation.ReadFull);
    }

    internal bool ObservationIsOpen => !_disposed && !_terminal;
    internal IReadOnlySet<long> ModifiedIds => _modified;

    /// <summary>
    /// Observed protected-state changes that an operation has not accounted for.
    /// Provenance creates may pair with observed deletes at rollback merely because
    /// Revit temporarily reused their element ids; that transient pairing must not
    /// authorise publication of retained bookkeeping.
    /// </summary>
    internal IReadOnlyList<long>? ChangedProtectedElements(IReadOnlySet<long> protectedIds)
    {
        if (!ObservationIsOpen || ObservedIds is not { } observed) return null;
        var readsAsBefore = Readings?.Comparison();
        return
        [
            .. observed
                .Where(protectedIds.Contains)
                .Distinct()
                .Order()
                .Where(id => _deleted.Contains(id) || Disposition(id, readsAsBefore) == NativeEffect.OutstandingEffect)
        ];
    }

    /// <summary>
    /// The outermost operation's observer. Only one continuous chain is valid for
    /// an operation: it supplies the full, composite effect ledger that rollback
    /// evidence is allowed to authorise. Incomplete nesting cannot be repaired by
    /// a nested rollback — a parent rollback would otherwise discard it after the
    /// nested operation itself "matched" its own observations.
    /// </summary>
    internal RevitNativeEffectAudit CompleteObservationRoot()
    {
        if (!ReferenceEquals(RevitDocumentWriteGuard.CurrentAudit(_document), this))
            throw new InvalidOperationException("The native change observer is not the current audit.");

        var audit = this;
        while (true)
        {
            if (!audit.ObservationIsOpen || audit._captureFailure is not null)
                throw new InvalidOperationException("The native change audit chain has incomplete evidence.");
            if (audit._enclosing is not { } enclosing) return audit;
            // Each link must point back to its child, so a scope whose parent has moved on to
            // another nested scope counts as disconnected.
            if (!ReferenceEquals(enclosing._nested, audit))
                throw new InvalidOperationException("The native change audit chain is disconnected.");
            audit = enclosing;
        }
    }

    internal void RegisterVerification(NativeStateVerification verification)
        => (_verificationObservers ??= []).Add(verification);

    private void ObserveVerificationChanges(long[] added, long[] modified, long[] deleted)
    {
        var observers = CompleteObservationRoot()._verificationObservers;
        if (observers is null) return;
        foreach (var observer in observers)
            observer.ObserveChanges(added, modified, deleted);
    }

    private void LoseVerificationEvidence(Exception failure)
    {
        // Walks the links directly instead of calling CompleteObservationRoot, because that can
        // throw on the very chain state being reported.
        var root = this;
        while (root._enclosing is not null) root = root._enclosing;
        root._captureFailure ??= failure.GetType().Name;
        var observers = root._verificationObservers;
        if (observers is null) return;
        foreach (var observer in observers)
            observer.LoseEvidence("Native change observation failed (" + failure.GetType().Name + ").");
    }

    /// <summary>
    /// The authored effects the qualified contracts declare, by kind of change.
    /// Inert ``MEPSystem`` containers are acknowledged separately at the
    /// operation's terminal boundary (see <see cref="ConfirmTerminal"/>).
    /// </summary>
    private sealed record DeclaredEffects(HashSet<long> Added, HashSet<long> Modified, HashSet<long> Deleted)
    {
        public static DeclaredEffects Of(RevitNativeEffectContract[] qualified) => new(
            [.. qualified.SelectMany(contract => contract.Added)],
            [.. qualified.SelectMany(contract => contract.Modified)],
            [.. qualified.SelectMany(contract => contract.Deleted)]);
    }

    /// <summary>
    /// What an observed native creation was, at the moment of creation. These
    /// records are MEP-system containers a router rebuild may discard again, so
    /// their protected form must be retained then — the element itself is gone
    /// by the time the operation's outcome is compiled.
    /// </summary>
    internal sealed record MepSystemCreation(long Id, string UniqueId, string Name, int Workset, string StateDigest)
    {
        // The digest is the SHA-256 of the system's protected state as read.
        internal static MepSystemCreation Read(MEPSystem system, Func<Element, string> readState)
            => new(
                system.Id.Value,
                system.UniqueId,
                system.Name,
                system.WorksetId.IntegerValue,
                Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(readState(system)))));
    }

    /// <summary>
    /// The inputs one observation's read-reach decision may depend on —
    /// recomputed across the whole document per change, then consulted per
    /// touched element, so memoized once per change.
    /// </summary>
    private sealed record ReadReachContext(
        IReadOnlySet<long> Added,
        IReadOnlyDictionary<long, Element> SketchOwners,
        IReadOnlySet<long> PartsOfNewTypes)
    {
        internal static ReadReachContext Of(Document document, long[] added, long[] modified)
        {
            // The set is built once here and shared, so lookups during reach decisions need not
            // scan the array.
            var newIds = new HashSet<long>(added);
            return new ReadReachContext(
                newIds,
                RevitSketchOwners.Of(document, added.Concat(modified)),
                RevitChangedElements.PartsOfNewTypes(document, newIds));
        }
    }
}
