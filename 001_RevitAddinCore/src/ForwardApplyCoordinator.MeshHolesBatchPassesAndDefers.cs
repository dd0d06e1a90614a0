using System.Linq;
using System.Numerics;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>The library row keys of every command the model's design expands to.</summary>
    private HashSet<LibraryRowKey> RowKeysOf(ModelSnapshot model)
    {
        // OfType drops commands that carry no row key.
        return [.. DesignCommandsFor(model).All.Select(LibraryFamilyLoading.RowKey).OfType<LibraryRowKey>()];
    }

    /// <summary>Clears the library row of each key.</summary>
    private void ReportRowsClean(IEnumerable<LibraryRowKey> keys)
    {
        foreach (LibraryRowKey key in keys)
        {
            (string Scope, string Code) = LibraryFamilyRow.KeyFor(key);
            _inapplicableIntents?.ReportClean(Scope, Code);
        }
    }

    /// <summary>
    /// Clears the library row of a placed command, unless no library index is known, the command
    /// carries no row, or a substitute under that row still has a live element.
    /// </summary>
    private void ClearLibraryRowOfPlaced(IElementCommand command)
    {
        if (_libraryIndex is null) return;
        if (LibraryFamilyLoading.RowKey(command) is not { } key) return;
        // A row stays open while any substitute under it still has a live element.
        if (_librarySubstitutes?.AnyUnder(key, HasLiveElement) == true) return;
        (string scope, string code) = LibraryFamilyRow.KeyFor(key);
        _inapplicableIntents?.ReportClean(scope, code);
    }

    /// <summary>
    /// Reports the substitution an unloadable library family made, and says whether one was there to
    /// report; null Failure means the command's family loaded fine. A command whose type has no row
    /// is only logged, and its creator reports instead.
    /// </summary>
    private bool ReportLoadFailure(
        IElementCommand command, LibraryLoadFailure? failure, LibraryFamilyIndex index,
        HashSet<LibraryRowKey> reportedRows)
    {
        if (failure is null) return false;
        string familyName = failure.FamilyName;
        LibraryRowKey target;
        if (LibraryFamilyLoading.RowKey(command) is { } key) target = key;
        else
        {
            _log?.Invoke(
                $"[apply] WARNING library family '{familyName}' for {command.Kind} '{command.SourceName}' did not load " +
                $"({failure.Reason}); its type has no DSL name, so no row can carry the reason and its creator reports instead");
            // False means nothing was reported for this command.
            return false;
        }
        // One report and one record per target row, however many failures point at it.
        if (reportedRows.Add(target))
        {
            // reportedRows deduplicates within this call only. The shared row-key set is guarded
            // by _gate.
            lock (_gate) { _libraryRowKeys.Add(target); }
            string library = LibraryFamilyLoading.Find(command, index) is { } loaded
                ? index.LibraryName(loaded.Root)
                : "(unknown)";
            _inapplicableIntents?.Report(LibraryFamilyRow.LoadFailed(
                target, LibraryFamilyLoading.Requested(command), failure.FamilyName, library, failure.Reason));
        }
        // Returns true even when the row was already reported in this call, because a substitution
        // did happen.
        return true;
    }

    /// <summary>
    /// The mesh holes held back for the given model, by source name. The cuts are recomputed only
    /// when the model differs from the one they were last taken from.
    /// </summary>
    private IReadOnlyDictionary<string, InapplicableIntent> MeshHoleHoldsLocked(ModelSnapshot? model)
    {
        if (model is null) return NoMeshHoleHolds;
        // The cache is keyed by snapshot identity, so an equal but distinct snapshot still
        // recomputes the cuts.
        if (!ReferenceEquals(model, _meshHoleSnapshot))
        {
            _meshHoleCuts = MeshHoleCutsOf(model);
            _meshHoleSnapshot = model;
        }
        // No cuts yields the shared empty holds without reading observations.
        if (_meshHoleCuts.Count == 0) return NoMeshHoleHolds;
        IReadOnlyDictionary<string, ImportObservation> observed = ImportedObservationNamesLocked(model);
        return MeshHoleOpenings.Holds(_meshHoleCuts, host => HostFloorLocked(host, observed), _applied.ContainsKey);
    }

    /// <summary>Where a cut's host slab stands: created by this engine, present otherwise, or not built yet.</summary>
    private HostFloor HostFloorLocked(string hostName, IReadOnlyDictionary<string, ImportObservation> observed)
    {
        if (_applied.TryGetValue(hostName, out BoundElement bound))
        {
            // An adopted element or a wrong-type anomaly is bound but still counts as not created
            // by this engine.
            return !bound.Adopted && !bound.WrongTypeAnomaly
                ? HostFloor.CreatedByFennoRa
                : HostFloor.NotCreatedByFennoRa;
        }
        // Only a host that is unbound, unobserved and not reverse-adopted counts as not built yet.
        return !observed.ContainsKey(hostName) && !_reverseAdopt.ContainsKey(hostName)
            ? HostFloor.NotBuiltYet
            : HostFloor.NotCreatedByFennoRa;
    }

    /// <summary>Whether the command is a slab opening the model currently holds back as a mesh hole.</summary>
    private bool MeshHoleHeldNow(IElementCommand command, ModelSnapshot? model)
    {
        // Commands that are not slab openings return before the lock is taken.
        if (command is not CreateSlabOpeningCommand) return false;
        lock (_gate)
        {
            return MeshHoleHoldsLocked(model).ContainsKey(command.SourceName);
        }
    }

    /// <summary>
    /// The design's slab-opening cuts: every OpeningElement entity that is a mesh hole, expanded to
    /// its <see cref="CreateSlabOpeningCommand"/>s, together with the name of the slab it cuts, in
    /// authored order.
    /// </summary>
    private static List<MeshHoleCut> MeshHoleCutsOf(ModelSnapshot model)
    {
        DesiredPins? pins = null; // built on the first mesh-hole entity, never on a design with none
        List<MeshHoleCut> cuts = [];
        foreach (WireEntity entity in model.Entities.Where(static entity => entity.Type == "OpeningElement"))
        {
            if (ForwardTranslator.ReadEntityData(entity).Data is not OpeningElement opening ||
                !MeshHoleOpenings.IsMeshHole(opening)) continue;
            pins ??= ForwardTranslator.DesiredPinsOf(model);
            foreach (CreateSlabOpeningCommand cut in ForwardTranslator.ExpandEntity(entity).OfType<CreateSlabOpeningCommand>())
                cuts.Add(new MeshHoleCut(cut.SourceName, pins.NameOf(cut.HostId) ?? cut.HostId));
        }
        return cuts;
    }

    /// <summary>
    /// Reports the mesh holes <see cref="MeshHoleOpenings.Holds"/> held back since the last report,
    /// and retires the finding of any no longer held back.
    /// </summary>
    private void ReportMeshHoleHolds(ModelSnapshot model)
    {
        lock (_gate)
        {
            if (!IsLatestLocked(model)) return;
            IReadOnlyDictionary<string, InapplicableIntent> holds = MeshHoleHoldsLocked(model);
            // ToArray materializes the lazy Except before the loop removes entries from the same
            // set.
            foreach (string source in _reportedMeshHoleHolds.Except(holds.Keys).ToArray())
            {
                _inapplicableIntents?.ReportClean(source, "mesh_hole");
                _reportedMeshHoleHolds.Remove(source);
            }
            foreach ((string source, InapplicableIntent hold) in holds)
            {
                _inapplicableIntents?.Report(hold);
                _reportedMeshHoleHolds.Add(source);
            }
            if (holds.Count > 0)
            {
                _inapplicableIntents?.Report(MeshHoleOpenings.KeptFinding([.. holds.Keys]));
                // This flag lets a later empty result send one clean.
                _meshHolesKeptReported = true;
                // Clearing the per-document mark forces the next empty result to send its clean.
                _meshHolesKeptClearedFor = null;
            }
            else if (_meshHolesKeptReported ||
                !string.Equals(_meshHolesKeptClearedFor, _activeDocumentKey, StringComparison.Ordinal))
            {
                _inapplicableIntents?.ReportClean("Model[root]", "mesh_holes_kept");
                _meshHolesKeptReported = false;
                _meshHolesKeptClearedFor = _activeDocumentKey;
            }
        }
    }

    /// <summary>
    /// The observed-families finding: the imports the design describes that this document holds no
    /// native record for. <c>absent</c> is caller-computed (<see cref="ObservedImportsAbsentLocked"/>);
    /// only the first three names ride the summary, the rest are elided.
    /// </summary>
    public static InapplicableIntent ObservedImportsAbsentFinding(IReadOnlyList<string> absent)
    {
        ArgumentNullException.ThrowIfNull(absent);
        // Zero names throws, so call this only with at least one absent import.
        ArgumentOutOfRangeException.ThrowIfZero(absent.Count);
        string names = string.Join(", ", absent.Take(ObservedImportExamples).Select(static name => $"'{name}'")) +
            (absent.Count > ObservedImportExamples ? ", ..." : string.Empty);
        string count = absent.Count == 1 ? "1 imported family" : $"{absent.Count} imported families";
        return new InapplicableIntent("Model[root]", ObservedImportsField,
            "show the imported families in Revit",
            $"{count} not in this Revit document",
            $"{count} ({names}) and what they host are observed, not built: Lanlafen AI does not build or change " +
            "imported furniture, fixtures or other generic families, and this Revit document does not " +
            "hold them, so they do not show here. Open the Revit model they came from, or model them in Revit.",
            "medium");
    }

    /// <summary>
    /// Records the host's IfcGlobalIds. The first presentation for a document is a fresh relevant
    /// fact, so the observed-families finding must report once. Later stable repetition does not
    /// force that report.
    /// </summary>
    private void RecordNativeIdentitiesLocked(
        string documentKey, IEnumerable<string> ifcGlobalIds, IReadOnlySet<string>? ambiguous = null)
    {
        // A null key leaves the recorded document and its ids untouched.
        if (documentKey is null) return;
        bool documentChanged = !string.Equals(documentKey, _nativeIdentitiesDocumentKey, StringComparison.Ordinal);
        if (documentChanged)
        {
            _nativeIdentitiesDocumentKey = documentKey;
            // Ids from the previous document are dropped, so they never count as native here.
            _nativeIfcGlobalIds.Clear();
        }
        int before = _nativeIfcGlobalIds.Count;
        _nativeIfcGlobalIds.UnionWith(ifcGlobalIds);
        // Ambiguous ids count as native, so their imports are never listed as absent.
        _nativeIfcGlobalIds.UnionWith(ambiguous ?? Enumerable.Empty<string>());
        // This only sets the flag, so a pending report survives a later call that adds nothing.
        // Any new id, or a switch of document, requests a report.
        _importObservationNeedsReport |= documentChanged || _nativeIfcGlobalIds.Count != before;
    }

    private void ForgetNativeIdentitiesLocked()
    {
        _nativeIdentitiesDocumentKey = null;
        _nativeIfcGlobalIds.Clear();
    }

    /// <summary>
    /// The observed-families finding: the imports with no native counterpart, reported; or, when
    /// none is absent, one clean finding.
    /// </summary>
    private void ReportObservedImportsAbsentLocked()
    {
        string[] absent = ObservedImportsAbsentLocked();
        bool reportedBefore = HasNativeIdentitiesForActiveDocumentLocked();
        if (absent.Length != 0)
        {
            _inapplicableIntents?.Report(ObservedImportsAbsentFinding(absent));
            _observedImportsAbsentReported = true;
            // Clearing the per-document mark forces the next empty result to send its clean.
            _observedImportsClearedFor = null;
        }
        else if (reportedBefore || _observedImports.Count == 0)
        {
            if (_observedImportsAbsentReported ||
                (reportedBefore && !string.Equals(_observedImportsClearedFor, _activeDocumentKey, StringComparison.Ordinal)))
            {
                _inapplicableIntents?.ReportClean("Model[root]", ObservedImportsField);
                _observedImportsAbsentReported = false;
                _observedImportsClearedFor = _activeDocumentKey;
            }
        }
    }

    /// <summary>
    /// The observed imports absent from the present document, in sorted order
    /// (<c>StringComparer.Ordinal</c>: a stable wire, not the OS locale's). Empty while no native
    /// identities are known for the active document, so nothing is falsely reported missing.
    /// </summary>
    private string[] ObservedImportsAbsentLocked()
    {
        if (!HasNativeIdentitiesForActiveDocumentLocked())
            return [];
        return [.. _observedImports
            .Where(observed => !_nativeIfcGlobalIds.Contains(ForwardTranslator.TryGetIfcGlobalId(observed.Entity)))
            .Select(static observed => ImportedFamilyScope.Label(observed.Entity))
            .Order(StringComparer.Ordinal)];
    }

    private bool HasNativeIdentitiesForActiveDocumentLocked()
        => _activeDocumentKey is not null &&
            string.Equals(_activeDocumentKey, _nativeIdentitiesDocumentKey, StringComparison.Ordinal);

    /// <summary>The clock's reading less the batch preparation time observed so far.</summary>
    private TimeSpan BatchWorkNow => _clock.Now - _batchPreparationElapsed;

    /// <summary>Adds preparation time spent on the current batch.</summary>
    public void ObserveBatchPreparation(TimeSpan elapsed)
    {
        // Negative spans throw. Valid spans accumulate until something resets the total.
        if (elapsed < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(elapsed));
        _batchPreparationElapsed += elapsed;
    }

    /// <summary>
    /// Prices one pass: the pace's per-batch budget, minus the preparation already spent in this
    /// pass (<paramref name="currentPreparation"/>) when the pace is verified, never below zero.
    /// </summary>
    public bool TryApplyBatch(
        ModelSnapshot proposal, CancellationToken token, bool hasActiveDocument,
        UpdatePaceProfile pace, TimeSpan? lastFixedCost, out IReadOnlyList<AppliedElement> applied,
        bool pinWorkPending = false, IReadOnlySet<string>? writeScope = null,
        TimeSpan currentPreparation = default)
    {
        TimeSpan perWriteBudget = pace.BatchWorkDuration(lastFixedCost ?? TimeSpan.Zero);
        if (!pace.Unverified && currentPreparation > TimeSpan.Zero)
            perWriteBudget = currentPreparation < perWriteBudget ? perWriteBudget - currentPreparation : TimeSpan.Zero;
        // A verified pace with no prior fixed-cost measurement writes once.
        int maxWrites = !pace.Unverified && lastFixedCost is null ? 1 : pace.MaxWrites;
        return TryApplyBatch(proposal, token, hasActiveDocument, DeadlineIn(perWriteBudget), maxWrites,
            out applied, pinWorkPending, writeScope, pace.Unverified, pace.YieldsToInput);
    }

    /// <summary>
    /// Begins one document pass: drops the previous pass's batch evidence and marks the pass open.
    /// </summary>
    public void BeginNativePass()
    {
        lock (_gate)
        {
            _batchEvidence = null;
            _nativePassOpen = true;
        }
    }

    /// <summary>
    /// Closes a native pass and hands back the one newer accepted model, if any, that the coalescing
    /// worker must treat as the next idle request.
    /// </summary>
    public ModelSnapshot? EndNativePass()
    {
        lock (_gate)
        {
            _nativePassOpen = false;
            ModelSnapshot? waiting = _designWaitingForPass;
            // Handing the waiting design out clears it, so it is returned once.
            _designWaitingForPass = null;
            return waiting;
        }
    }

    /// <summary>The newest unpassed design, if one arrived while the worker was inside a pass.</summary>
    public ModelSnapshot? DesignWaitingForPass
    {
        get
        {
            lock (_gate) return _designWaitingForPass;
        }
    }

    /// <summary>
    /// Lets the active pass finish, but remembers this one newest model for the worker to run next.
    /// The caller reports this result as stale without destroying its immutable receipt.
    /// </summary>
    private bool WaitForTheOpenPassLocked(ModelSnapshot model)
    {
        // This holds nothing when no pass is open, when nothing has been accepted, or when this
        // model is already the latest.
        if (!_nativePassOpen || _latest is null || IsLatestLocked(model)) return false;
        ModelSnapshot? already = _designWaitingForPass;
        // The waiting slot keeps the newest design. An arrival replaces it unless it is an older
        // content revision of the same project and branch. A design without a revision always
        // replaces it.
        if (already is null || !OlderRevisionOfTheSameBranch(model, already))
        {
            _designWaitingForPass = model;
        }
        return true;
    }

    /// <summary>
    /// Whether <paramref name="model"/> is an older content revision of the same project and branch
    /// as <paramref name="other"/>. Designs that carry no content revision never qualify.
    /// </summary>
    private static bool OlderRevisionOfTheSameBranch(ModelSnapshot model, ModelSnapshot other) =>
        model.ContentRevision is { } revision && other.ContentRevision is { } newest &&
        revision < newest &&
        string.Equals(model.ProjectId, other.ProjectId, StringComparison.Ordinal) &&
        string.Equals(model.BranchId, other.BranchId, StringComparison.Ordinal);

    /// <summary>
    /// The engine's once-per-pass verdict, emitted at PASS END. Each element of the design the pass
    /// observed (the pass-start bound elements plus the pass's creates) that is neither bound, in
    /// flight, non-actionable nor applied this pass is reported as unaccounted.
    /// </summary>
    internal void ReportPassEndGaps(
        IReadOnlyDictionary<string, BoundElement> passStartBound, IReadOnlyList<IElementCommand> toCreate,
        IReadOnlyList<IElementCommand> transientDefers, IReadOnlyList<AppliedElement> applied,
        PassEndContext context)
    {
        if (_inapplicableIntents is null || !context.HasActiveDocument) return;
        // A gated pass owns its own take-off reason.
        if (context.CreatesGated) return;
        // With nothing created and nothing bound, the pass observed no element to account for.
        if (toCreate.Count == 0 && passStartBound.Count == 0) return;
        HashSet<string> accounted, nonActionable;
        lock (_gate)
        {
            // The stale check and the copies share one lock. Everything after works on those
            // copies without the lock.
            if (IsStalePass(context.PassGeneration)) return;
            accounted = [.. _applied.Keys];
            nonActionable = NonActionableNamesLocked(false);
        }
        Dictionary<string, IElementCommand> designCommands = new(StringComparer.Ordinal);
        foreach (IElementCommand command in toCreate) designCommands[command.SourceName] = command;
        // A pass-start bound entry overwrites a create of the same name, so the bound command
        // supplies the kind.
        foreach (KeyValuePair<string, BoundElement> entry in passStartBound) designCommands[entry.Key] = entry.Value.Command;
        foreach (string name in ApplyLedger.Unaccounted(
            designCommands.Keys, accounted,
            InFlightNames(toCreate, transientDefers, context.CreatesReached, context.ReachedCreateNames),
            nonActionable, new HashSet<string>(applied.Select(element => element.SourceName), StringComparer.Ordinal)))
        {
            _inapplicableIntents.Report(UnaccountedElementInapplicableIntent.For(name, designCommands[name].Kind));
        }
    }

    /// <summary>
    /// The names the pass still has in hand: the transient deferrals plus every create the pass has
    /// not reached (by the reached names when known, else by the reached count).
    /// </summary>
    private static HashSet<string> InFlightNames(
        IReadOnlyList<IElementCommand> toCreate, IReadOnlyList<IElementCommand> transientDefers,
        int createsReached, IReadOnlySet<string>? reachedCreateNames)
    {
        HashSet<string> inFlight = new(transientDefers.Select(command => command.SourceName), StringComparer.Ordinal);
        // With no reached names, the first createsReached creates count as done and only the tail
        // is in flight. For example, 5 creates with 2 reached leaves indices 2 to 4 in flight.
        // With names, every create is scanned and only unreached names are added.
        for (int index = reachedCreateNames is null ? createsReached : 0; index < toCreate.Count; index++)
        {
            if (reachedCreateNames is null || !reachedCreateNames.Contains(toCreate[index].SourceName))
            {
                inFlight.Add(toCreate[index].SourceName);
            }
        }
        return inFlight;
    }
    /// <summary>
    /// After the pump nap, reports every deferred command that is still actionable but no pass holds.
    /// </summary>
    public void ReportPumpSleepGaps()
    {
        if (_inapplicableIntents is null) return;
        foreach (AbandonedDefer abandoned in AbandonedDefers())
        {
            _inapplicableIntents.Report(AgedDeferInapplicableIntent.Abandoned(
                abandoned.Command.SourceName,
                abandoned.Command.Kind,
                abandoned.Command.HostSourceName,
                abandoned.Standing));
            ReportAbsorbedBehind(abandoned.Command.SourceName, abandoned.Command);
        }
    }

    /// <summary>
    /// The aged deferrals still actionable, with their commands (bound or to be created for the
    /// latest design) and their standing.
    /// </summary>
    private IReadOnlyList<AbandonedDefer> AbandonedDefers()
    {
        Dictionary<string, int> waiting = new(StringComparer.Ordinal);
        Dictionary<string, IElementCommand> commands;
        HashSet<string> boundNames;
        ModelSnapshot? model;
        WalkKey key;
        lock (_gate)
        {
            if (_deferAges.Count == 0) return [];
            foreach ((string name, int passes) in _deferAges)
            {
                if (ElementLifecycleMachine.IsActionable(CurrentStateLocked(name))) waiting[name] = passes;
            }
            model = _latest;
            boundNames = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            commands = _applied.ToDictionary(static kv => kv.Key, static kv => kv.Value.Command, StringComparer.Ordinal);
            bool refusal = DocumentMismatch(_homeDocumentKey, _activeDocumentKey);
            key = CurrentWalkKeyLocked(refusal);
        }
        // The design expansion runs outside the lock, on the copies taken above.
        if (model is null || waiting.Count == 0) return [];
        // Commands to create for the latest design replace bound commands of the same name.
        foreach (IElementCommand command in ElementsToCreateForPass(key, model, boundNames))
        {
            commands[command.SourceName] = command;
        }
        // A waiting deferral whose name is neither bound nor created by the latest design is
        // dropped.
        return [.. waiting.Where(entry => commands.ContainsKey(entry.Key)).Select(entry =>
        {
            IElementCommand command = commands[entry.Key];
            int passes = entry.Value;
            bool waiterApplied = boundNames.Contains(entry.Key);
            string? hostName = commands[entry.Key].HostSourceName;
            return new AbandonedDefer(command, new DeferStanding(passes, waiterApplied, hostName is not null && boundNames.Contains(hostName)));
        })];
    }

    /// <summary>
    /// Ages every transient deferral of this pass and reports those in the backlog that reached an
    /// aged-deferral checkpoint.
    /// </summary>
    private void ReportAgedTransientDefers(IReadOnlyList<IElementCommand> deferred, long passGeneration, bool hasActiveDocument)
    {
        if (!hasActiveDocument) return;
        foreach (IElementCommand command in deferred)
        {
            (bool inBacklog, DeferStanding standing) = AgeDefer(command, passGeneration);
            if (!inBacklog) continue;
            if (!IsAgedDeferCheckpoint(standing.Passes)) continue;
            _inapplicableIntents?.Report(AgedDeferInapplicableIntent.StillWaiting(
                command.SourceName,
                command.Kind,
                command.HostSourceName,
                standing));
        }
    }

    /// <summary>
    /// Whether an aged deferral may announce a checkpoint, at passes = 3, 6, 12,
    /// 24, and so on. The backlog has 3 passes of grace before anything is said.
    /// </summary>
    internal static bool IsAgedDeferCheckpoint(int passes)
        => passes >= AgedDeferPassThreshold && passes % AgedDeferPassThreshold == 0 && BitOperations.IsPow2(passes / AgedDeferPassThreshold);

    /// <summary>
    /// Ages one deferral: while the pass is current and the element still actionable, its pass count
    /// grows by one. Returns whether it was in the backlog, and its standing (at least one pass).
    /// </summary>
    private (bool InBacklog, DeferStanding Standing) AgeDefer(IElementCommand command, long passGeneration)
    {
        string name = command.SourceName;
        lock (_gate)
        {
            // A deferral ages only on a current pass while still actionable. Otherwise its count
            // stays and it reports as outside the backlog.
            bool retiring = !IsStalePass(passGeneration) && ElementLifecycleMachine.IsActionable(CurrentStateLocked(name));
            int previous, passes;
            // A name never seen starts at 0, so its first aging records 1.
            int baseline = previous = _deferAges.TryGetValue(name, out int seen) ? seen : 0;
            if (retiring)
            {
                passes = ++previous;
                _deferAges[name] = passes;
            }
            else passes = baseline;
            // The floor of 1 gives a standing even to a deferral that never aged.
            return (retiring, StandingLocked(name, command.HostSourceName, Math.Max(passes, 1)));
        }
    }

    private DeferStanding StandingLocked(string name, string? hostName, int passes)
        => new(passes, _applied.ContainsKey(name), hostName is not null && _applied.ContainsKey(hostName));

    /// <summary>
    /// Whether a missing deferral host is one this pass can never produce: the design does not
    /// create it, the ledger has never bound it, and no reverse adopt holds it.
    /// </summary>
    private bool IsUnresolvableHost(string hostName, IReadOnlySet<string> designCreateNames)
    {
        // Design creates are checked before the lock, since they need no shared state.
        if (designCreateNames.Contains(hostName)) return false;
        lock (_gate) return !_applied.ContainsKey(hostName) && !_reverseAdopt.ContainsKey(hostName);
    }

    /// <summary>
    /// Revision-guarded lifecycle entry. A stale pass reports false and mutates nothing.
    /// </summary>
    private bool EnterState(string name, ElementState state, long passGeneration)
    {
        lock (_gate)
        {
            if (IsStalePass(passGeneration)) return false;
            LifecycleTransition transition = ElementLifecycleMachine.EnterDeviation(CurrentStateLocked(name), state);
            // The new state is stored whether or not the guard state moved. The return value only
            // gates the caller's finding.
            _lifecycle[name] = transition.State;
            return transition.GuardStateMoved;
        }
    }

    /// <summary>
    /// Enters the state and, only when that entry took, records the receipt with its held-out cause
    /// and reports the finding.
    /// </summary>
    private bool EnterStateWithFinding(
        string name, ElementState state, long passGeneration, InapplicableIntent finding, AppliedElement receipt, List<AppliedElement> applied,
        IElementCommand? carrier = null)
    {
        if (!EnterState(name, state, passGeneration))
        {
            return false;
        }
        // The model fact for what the drain already said aloud, so the applied payload builder stops
        // saying nothing about the element.
        applied.Add(receipt with { HeldOutCause = finding.Reason });
        _inapplicableIntents?.Report(finding);
        ReportAbsorbedBehind(name, carrier);
        return true;
    }

    /// <summary>
    /// The pass model every checker reads: null while the binding refuses sync, the current proposal
    /// is parked or a project connection is awaited; otherwise the required pass snapshot, else the
    /// latest accepted design.
    /// </summary>
    private ModelSnapshot? PassModelLocked()
    {
        if (!_activeBinding.RefusesSync && !CurrentProposalParkedLocked && !AwaitsProjectConnectionLocked(null))
        {
            // Refusal, parking and a pending connection are checked first. After them, a required
            // pass snapshot wins over the latest design.
            if (_requiredPassSnapshot is { } required)
            {
                return required;
            }

            return _latest;
        }
        return null;
    }

    private ModelSnapshot? AcceptedPassModelLocked(out bool accepted)
    {
        // A required snapshot that is no longer the latest is not accepted and yields null. With
        // no required snapshot, acceptance holds but the pass model may still be null.
        accepted = _requiredPassSnapshot is null || IsLatestLocked(_requiredPassSnapshot);
        return accepted ? PassModelLocked() : null;
    }

}
