using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Clears every piece of per-document sync state under one lock, then reports the divergence
    /// finding clean only after the lock is released.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _batchEvidence = null;
            ClearCheckpointCollisionsLocked();
            IdentityRepairHost?.IdentityRepairs.Reset();
            // Before-regeneration binding ids are not valid in a reopened
            // document, but their stable model names are the import proof.
            if (_applied.Count > 0)
            {
                // The before-reset proof is replaced only when something was applied, so a second
                // reset on an already-empty coordinator keeps the earlier proof instead of wiping
                // it.
                _lastAppliedBeforeReset.Clear();
                foreach (var (name, bound) in _applied) _lastAppliedBeforeReset[name] = bound;
            }
            _applied.Clear();
            ForgetDeleteFindingState();
            _boundNamesByElement.Clear();
            ForgetRoomsAwaitingBoundaryLocked();
            ForgetDivergedJudgmentsLocked();
            _latest = null;
            _designWaitingForPass = null;
            // The update state moves through the machine's Reset event instead of being assigned,
            // so the machine alone decides what a reset leads to from each state.
            _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.Reset);
            ClearImportedObservationsLocked();
            _lastNamedSnapshotHadModelGroupReceipts = false;
            _seedingHeld = false;
            // These counters only ever increase. A reader holding an older value sees that state
            // changed even if the new state looks the same.
            _latestVersion++;
            ResetLifecycleLocked();
            _parseDropReported.Clear();
            _absorbedReported.Clear();
            _noNetChangePasses = 0;
            // Pending retirements were authorised by the document just discarded;
            // the switch branch judges what is owned after adoption, not before.
            _pendingRailRetirements.Clear();
            // A switch/restore is a new document: its adopted elements are not
            // placeholders to defer for, and their bindings (re-established by
            // adoption) need no pre-attach handoff.
            _reverseAdopt.Clear();
            HumanDeletes.ClearDelivered();
            ClearDeliveredDependencyPostsLocked();
            _pinSyncedAsOf = null;
            // Any change to the bound or adopted set bumps this version. RegisterReverseAdopt and
            // UnregisterReverseAdopt do the same.
            _boundSetVersion++;
            // The per-pass memo keyed by doc/frontier can map to a DIFFERENT
            // model after regeneration (the key is otherwise unchanged when the
            // document reverted to the run's clean frontier); nothing computed
            // so far may be served across this boundary.
            _snapshotGeneration++;
            // The memos are dropped together with the generation bump, so no create, update or
            // delete result from before the reset is reused.
            _createsMemo = null;
            _updatesMemo = null;
            _deletesMemo = null;
        }
        // Runs outside _gate, after every field above has been reset.
        _inapplicableIntents?.ReportClean(
            "forward-sync",
            "divergence");
    }

    public void PreBind(string name, long elementId, IElementCommand command, string? uniqueId = null,
        string? preservationConflict = null)
    {
        // A null command throws even when the name or id would have made the call a no-op.
        ArgumentNullException.ThrowIfNull(command);
        // A blank name or a non-positive element id is silently ignored, and then no preservation
        // conflict is reported either.
        if (string.IsNullOrWhiteSpace(name) || elementId <= 0) return;
        Bind(name, elementId, command, uniqueId, adopted: true);
        // The conflict is reported only after the binding is made, so the finding always names an
        // element that is bound.
        if (preservationConflict is not null)
            _inapplicableIntents?.Report(new InapplicableIntent(
                name, "source_adoption", command.Kind,
                "preserved native source",
                preservationConflict,
                "high"));
    }

    // Declare an imported element THIS model reconciles in place (canonical
    // design neighborhood, coordination phase 4b): its existing element is
    // ADOPTED and RENAMED rather than removed under a helper name and
    // recreated. Registering the new name (NOT binding it — the apply does
    // that) makes the element visible to pass-set membership (the helper
    // pass's cleanup must treat it as owned work), to the sync pin (so the
    // adopted element joins Lanlafen AI's pin instead of being unpinned as an
    // imported-and-unresolved observation), and to create-deferral gating.
    public void RegisterReverseAdopt(string name, long elementId, string? uniqueId = null)
    {
        // Invalid input is ignored without error. A second call with the same name replaces the
        // earlier element and unique id.
        if (string.IsNullOrWhiteSpace(name) || elementId <= 0) return;
        lock (_gate)
        {
            _reverseAdopt[name] = (elementId, uniqueId);
            // A new adoption counts as progress, so the no-net-change pass count starts again from
            // zero.
            _noNetChangePasses = 0;
            _boundSetVersion++;
        }
        _inapplicableIntents?.ReportClean(
            "forward-sync",
            "divergence");
    }

    // Remove exactly this reverse-adopt registration: an adopted import
    // must not outlive the fan-out name and bound element it was made
    // for, or the helper pass's reverse-adopt ownership rule keeps
    // protecting elements the redesign replaced, and the identity is
    // validated whose mismatch forfeits that protection. Returns whether
    // this element still owned the registration.
    public bool UnregisterReverseAdopt(string name, long elementId)
    {
        lock (_gate)
        {
            // The registration is removed only when the id matches. If the name was re-registered
            // to another element, it is left in place and false is returned.
            if (!_reverseAdopt.TryGetValue(name, out var registered) || registered.ElementId != elementId)
                return false;
            _reverseAdopt.Remove(name);
            _boundSetVersion++;
            return true;
        }
    }

    // Straight pre-binds for trusted recovery evidence. Rail migration must
    // await the host's live collection refresh instead of using this.
    public void PreBindAll(IEnumerable<(string Name, long ElementId, IElementCommand Command)> bindings)
    {
        // Each entry goes through PreBind, so blank names and non-positive ids are skipped. A null
        // command throws partway through, and entries already processed stay bound.
        ArgumentNullException.ThrowIfNull(bindings);
        foreach (var (name, elementId, command) in bindings)
            PreBind(name, elementId, command);
    }

    // True when this exact strategy is still held and its inputs are unchanged.
    // Any input change releases the hold and proposes again on the next pass.
    public bool HoldsStep(string step, string inputs, string documentKey, string authorization)
    {
        lock (_gate)
        {
            // A hold only ever applies to the active document. A lookup for any other document
            // returns false without touching its holds.
            if (documentKey != _activeDocumentKey)
                return false;
            if (!_heldSteps.TryGetValue((documentKey, step), out var held))
                return false;
            // Both the inputs and the authorization must match. For example, a hold for inputs "A"
            // that is queried with "B" is removed, and a later query with "A" also returns false.
            if (held.Inputs == inputs && held.Authorization == authorization)
                return true;
            // The element or its rule changed: this authored claim is
            // not the one that was held out, so it gets a fresh proposal.
            _heldSteps.Remove((documentKey, step));
            return false;
        }
    }

    // Hold an independently refused step out until EITHER its inputs change
    // OR a new model revision arrives: the revision condition is
    // required — a step may legitimately start failing with the same inputs
    // later, and that must be re-proposed and reported. Reported once
    // per hold.
    private bool HoldFailedStep(
        ModelSnapshot attempted,
        string documentKey,
        string authorization,
        IndependentStepRefusedException refused)
    {
        lock (_gate)
        {
            // A refusal from a stale document or a superseded snapshot is neither held nor
            // reported.
            if (documentKey != _activeDocumentKey || !IsLatestLocked(attempted))
                return false;
            // If the same step is already held with the same inputs, nothing is written or
            // reported again, and the stored authorization stays as it was.
            if (_heldSteps.TryGetValue((documentKey, refused.Step), out var held)
                && held.Inputs == refused.Inputs)
                return false;
            _heldSteps[(documentKey, refused.Step)] = (refused.Inputs, authorization);
        }
        // Reported outside _gate. The true result means the step was newly held and a finding was
        // issued.
        _inapplicableIntents?.Report(HeldStepInapplicableIntent(refused));
        return true;
    }

    public static InapplicableIntent HeldStepInapplicableIntent(IndependentStepRefusedException refused)
    {
        ArgumentNullException.ThrowIfNull(refused);
        return new InapplicableIntent(
            refused.Element,
            HeldOutField,
            "write " + refused.Step,
            "not applied (held out until the design's " + refused.Step + " changes)",
            "Revit could not finish Lanlafen AI's " + refused.Step + " change, so that change rolled back; the rest of the design is applied without it. " +
            "Revit's reason: " + HostRefusalReason.Of(refused.Message),
            "high");
    }

    /// <summary>
    /// Counts only real index builds, not cache hits. Comparing it before and after a pass shows
    /// whether one snapshot was translated more than once.
    /// </summary>
    public int HumanDeleteIndexBuildCount { get; private set; }

    /// <summary>
    /// Assumes the caller holds _gate, because it reads the per-pass pins and the cached delete
    /// index.
    /// </summary>
    bool SnapshotContainsDeleteTarget(ModelSnapshot snapshot, string key)
    {
        var pins = DesiredPinsForPass(CurrentSnapshotKeyLocked(), snapshot);
        if (pins.ReadableNames.Contains(key)
            || pins.HeldOut.Contains(key)
            || pins.NameByIfcGlobalId.ContainsKey(key))
            return true;
        // This must come before the next line. It fills _humanDeleteCommands for this snapshot,
        // which the null-forgiving read depends on.
        var commands = HumanDeleteCommands(snapshot);
        var knownSettled = _humanDeleteCommands!.Value.PostParse;
        if (commands.ContainsKey(key)
            || knownSettled.Contains(key))
            return true;
        // Authored-suffix match: derived/helper objects author under suffixed names
        // whose OBSERVED bindings carry a persisted PARENT ASPECT key (the
        // pre-resolution source identity, possibly multi-prefix: wall-0::host, or
        // doubled column-0::grid1::column-0::grid1 for a column on two grids). The
        // segment at each separator is the parent source name, so the walk
        // terminates, needs CURRENT membership of that prefix, and requires a
        // suffix that names one of the prefix's declared hosts — a user's own
        // "::" name neither collides (absent authored prefix) nor leaks readable
        // model identity (suffix is never compared against it).
        var sawCurrentPrefix = false;
        // Walks the prefixes from the longest to the shortest. For
        // "column-0::grid1::column-0::grid1" it tests "column-0::grid1::column-0", then
        // "column-0::grid1", then "column-0". The i > 0 bound stops before a leading separator.
        for (var i = key.LastIndexOf("::", StringComparison.Ordinal);
            i > 0;
            i = key.LastIndexOf("::", i - 1, StringComparison.Ordinal))
        {
            // A held-out or already-settled prefix answers at once. A prefix that is only readable
            // is recorded, and the walk goes on.
            var prefix = key[..i];
            if (pins.HeldOut.Contains(prefix) || knownSettled.Contains(prefix))
                return true;
            sawCurrentPrefix |= pins.ReadableNames.Contains(prefix);
        }
        // A parsed dependent can temporarily out-vote an unchanged parent while
        // the parse exception routes the host restore. Once no current parent
        // remains, the unparsed suffix is stale helper geometry.
        return !sawCurrentPrefix && pins.HeldOut.Count > 0;
    }

    IReadOnlyDictionary<string, IElementCommand> HumanDeleteCommands(ModelSnapshot snapshot)
    {
        // The cache is keyed by snapshot reference, not content. An equal but distinct snapshot
        // object triggers a rebuild and increments the build count.
        if (_humanDeleteCommands is { } cached && ReferenceEquals(cached.Snapshot, snapshot))
            return cached.Commands;
        // One translation per snapshot shared with the whole apply pass: a
        // second per-candidate build made a large bulk deletion's sync
        // quadratic. Parse failures only restrict availability,
        // which _provenDeletablePredecessors check C then vetoes.
        var commands = ForwardTranslator.CommandsBySourceName(snapshot);
        // Same outer gate as the translation index: a resolving
        // grid's authored axes are keyed below, and the names must cover the
        // grids the gate's resolution check evaluates.
        var known = ForwardTranslator.NamedEntitiesDroppedAtParse(snapshot)
            .Where(entity => entity.TypeSupported)
            .Select(entity => entity.Name)
            .ToHashSet(StringComparer.Ordinal);
        // Multi-point axes author under a LOGICAL identity (FanOutKey.Parsed)
        // distinct from the entity name, so an entity-wide membership test let
        // deleting ONE axis's object squat the NAME — the guard never granted
        // deletion. Key each
        // unparsed axis by its logical tag (or entity name when tag-less),
        // matching the declaring command's parsed identity.
        foreach (var entity in snapshot.Entities)
        {
            if (entity.Name is null) continue;
            if (ForwardTranslator.ReadEntityData(entity).Data is not Grid grid) continue;
            foreach (var axis in grid.Axes ?? [])
            {
                // Any entity carrying line+start+end is extracted as an ordinary
                // wall/curve by the provider and matches the grid arm's own
                // predicate — only incomplete-line and tagless
                // axes the grid arm drops are excluded here.
                if (axis?.Line is { Start: not null, End: not null }) continue;
                var tag = RevitName.FromDsl(axis?.Tag);
                // An axis with no tag is keyed by the grid's entity name. A tagged axis is keyed
                // by its fan-out key, for example the entity name combined with the axis tag.
                known.Add(tag.IsEmpty ? entity.Name : FanOutKey.Of(entity.Name, tag.Value));
            }
        }
        // The known set is stored as the cache's post-parse set, which
        // SnapshotContainsDeleteTarget reads as already settled.
        _humanDeleteCommands = (snapshot, commands, known);
        HumanDeleteIndexBuildCount++;
        return commands;
    }

    /// <summary>
    /// Assumes the key was reported with needed true before being cleared. A key never recorded as
    /// needing repair is ignored when needed is false.
    /// </summary>
    void ReportHumanDeleteRepair(string key, bool needed)
    {
        lock (_gate)
        {
            if (needed)
            {
                // A repeated report overwrites the recorded name and issues the finding again
                // under the current bound source name.
                var name = BoundSourceNameLocked(key);
                _humanDeleteRepairNames[key] = name;
                _inapplicableIntents?.Report(new InapplicableIntent(
                    name,
                    HumanDeletedField,
                    "element present in the design",
                    "deleted in Revit",
                    "You deleted this element in Revit. It stays absent. Repair its source and dependent rules so the design no longer builds it, or ask Lanlafen AI to make that repair.",
                    "high"));
            }
            else if (_humanDeleteRepairNames.Remove(key, out var name))
            {
                // Unbinds under the name recorded when the repair was reported, not under the
                // current key, then clears both held-out and human-deleted findings.
                UnbindLocked(name);
                _inapplicableIntents?.ReportClean(name, HeldOutField);
                _inapplicableIntents?.ReportClean(name, HumanDeletedField);
            }
        }
    }

    public void SetImportedObservations(
        string documentKey, IReadOnlyDictionary<string, string> reasonsByGuid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentNullException.ThrowIfNull(reasonsByGuid);
        // All pairs are validated before anything changes. One invalid id or blank reason throws,
        // and the current observations stay as they were.
        if (reasonsByGuid.Any(pair => !ElementBindingIdentity.IsValidIfcGlobalId(pair.Key)
            || string.IsNullOrWhiteSpace(pair.Value)))
            throw new ArgumentException(
                "Each source observation requires a valid IFC identity and a reason.",
                nameof(reasonsByGuid));
        // Replaces the whole set rather than merging into it. The copy means later changes to the
        // caller's dictionary do not reach the coordinator.
        lock (_gate)
            ReplaceImportedObservationsLocked(
                documentKey,
                new Dictionary<string, string>(reasonsByGuid, StringComparer.Ordinal));
    }
    // Reserve a convincing source, under a reason required for every element,
    // before regenerating or adopting it. Only the supplied IFC identities are
    // held; the rest of the source neighborhood remains automatic. The hold
    // persists until an activation handoff explicitly adopts or skips its exact
    // claim, so a failed or slow adopter cannot free it early. Skip means more
    // than one acting adopter reported divergent data; the compare stamp makes
    // its confirmation cheap and invalidates it if Revit data changes. No
    // revision window remains.
    public Action HoldImportUntilAdopted(
        string documentKey,
        IEnumerable<string> ifcGlobalIds,
        string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentNullException.ThrowIfNull(ifcGlobalIds);
        // A non-empty reason is REQUIRED: the per-pass report and every
        // multi-observed-adopter skip log it, so an empty handoff reason
        // would silently blank what the user reads about
        // this element.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        lock (_gate)
        {
            var priorKey = _importObservationDocumentKey;
            var prior = _importObservationsByGuid;
            // Earlier holds are carried over only for the same document. A different document
            // starts from the empty set, so its holds never mix with another document's.
            var held = new Dictionary<string, string>(
                string.Equals(priorKey, documentKey, StringComparison.Ordinal)
                    ? prior
                    : NoImportObservations,
                StringComparer.Ordinal);
            // Invalid IFC ids are dropped silently. ToArray enumerates the caller's sequence
            // exactly once, and the same array feeds both the holds and the native identity
            // record.
            var handoff = ifcGlobalIds.Where(ElementBindingIdentity.IsValidIfcGlobalId).ToArray();
            // TryAdd keeps the reason of an id that is already held, so a later handoff does not
            // replace the reason the user was shown.
            foreach (var ifcGlobalId in handoff)
                held.TryAdd(ifcGlobalId, reason);
            RecordNativeIdentitiesLocked(documentKey, handoff);
            ReplaceImportedObservationsLocked(documentKey, held);
            // The rollback restores the previous document key together with the previous set, so
            // an undone hold cannot leave observations tied to the wrong document.
            return () =>
            {
                // Exact-instance rollback (SRP-06): held is an immutable
                // dictionary replaced — never mutated — by every observation
                // publish, so while it is still this operation's instance
                // NOTHING was published under it and prior may be restored. If
                // a publish won the race, restoring prior would silently erase
                // a NEWER observation set (a foreign delivery's reserved
                // identities, or worse a replaced reason's
                // hold state), so stand down instead.
                lock (_gate)
                    if (ReferenceEquals(_importObservationsByGuid, held))
                        ReplaceImportedObservationsLocked(priorKey, prior);
            };
        }
    }
    void ReplaceImportedObservationsLocked(
        string documentKey,
        IReadOnlyDictionary<string, string> reasonsByGuid)
    {
        // A coordinated-delivery verdict is built from these observations and,
        // once built, is reproduced UNCHANGED while its own inputs validate:
        // resigning a changed observation set under the old model revision must
        // NOT keep serving the superseded verdict. A lingering member hold for
        // the removed-now-reserved element is missing, which correctly
        // makes the cached plan stale and rebuilds it without the withdrawal.
        _coordinatedPlan = null;
        _importObservationDocumentKey = documentKey;
        _importObservationsByGuid = reasonsByGuid;
        _importObservationSnapshot = null;
        _importObservationNames = NoObservedNames;
        // A report is needed even for an empty set when findings were reported before, because
        // those findings still have to be cleared.
        _importObservationNeedsReport = reasonsByGuid.Count > 0
            || _reportedImportObservations.Count > 0;
        // Bumping the generation invalidates the per-pass memos, so the new observations are read
        // on the next pass.
        _snapshotGeneration++;
        _noNetChangePasses = 0;
    }

    void ClearImportedObservationsLocked()
    {
        _importObservationDocumentKey = null;
        _importObservationsByGuid = NoImportObservations;
        _importObservationSnapshot = null;
        _importObservationNames = NoObservedNames;
        _reportedImportObservations.Clear();
        _importObservationNeedsReport = false;
        ForgetNativeIdentitiesLocked();
    }

    IReadOnlyDictionary<string, ImportObservation> ImportedObservationNamesLocked(
        ModelSnapshot? model)
    {
        // The per-pass memo calls this under the coordinator lock with the SAME
        // snapshot across apply, settle, identity and cleanup phases: a hit
        // returns the cached map without rediscovering the family scope. Genuine
        // model changes call SnapshotChanged, which bumps _snapshotGeneration.
        if (model is null) return NoObservedNames;
        // Active-document identity belongs to the CACHE KEY TOO:
        // after closing doc A (retaining the snapshot) and switching to doc B
        // without a new analysis snapshot, B must rebuild the observations
        // keyed to B's identities rather than reuse A's map — an empty A map
        // otherwise served for B hours (the state-leak seal).
        if (ReferenceEquals(model, _importObservationSnapshot)
            && string.Equals(_activeDocumentKey, _importObservationActiveDocumentKey, StringComparison.Ordinal))
            return _importObservationNames;
        // Family-scope imports come first, at low severity and under their own entity name as
        // well. Only the ones without a host are kept for the absent-import report.
        var names = new Dictionary<string, ImportObservation>(StringComparer.Ordinal);
        var observed = new List<ObservedEntity>();
        var included = new HashSet<WireEntity>(ReferenceEqualityComparer.Instance);
        foreach (var import in ImportedFamilyScope.ObservedIn(model))
        {
            Observe(names, import.Entity, new(import.Reason, "low"), true);
            included.Add(import.Entity);
            if (import.Host is null) observed.Add(import);
        }
        // Observations reserved by IFC id apply only while the active document is the one they
        // were set for.
        if (_importObservationsByGuid.Count > 0
            && string.Equals(_activeDocumentKey, _importObservationDocumentKey, StringComparison.Ordinal))
        {
            foreach (var entity in model.Entities)
            {
                // Uses the entity's own IFC id when it has one. Otherwise the id is derived from
                // the entity name, and an unnamed entity without an id cannot match.
                var ifcGlobalId = ForwardTranslator.TryGetIfcGlobalId(entity)
                    ?? (string.IsNullOrWhiteSpace(entity.Name)
                        ? null
                        : ElementBindingIdentity.ForSnapshot(model, entity.Name).IfcGlobalId);
                // An entity already observed through the family scope keeps that observation.
                // Child names shared with another entity are overwritten by whichever entity is
                // observed later.
                if (!included.Contains(entity)
                    && ifcGlobalId is not null
                    && _importObservationsByGuid.TryGetValue(ifcGlobalId, out var reason))
                    Observe(names, entity,
                        new($"{reason} Confirm the native identity before applying this source object's changes in Revit.", "high"),
                        false);
            }
        }
        _observedImports = observed;
        _importObservationSnapshot = model;
        _importObservationActiveDocumentKey = _activeDocumentKey;
        _importObservationNames = names;
        return names;
    }

    static void Observe(Dictionary<string, ImportObservation> names, WireEntity entity,
        ImportObservation observation, bool includeEntityName)
    {
        // By ENTITY NAME (NOT by the adopt-coupled IfcGlobalId match): a
        // declared sync action builds its adopters and rules from
        // ExpandEntity child names and the name DSLs.
        if (includeEntityName && !string.IsNullOrWhiteSpace(entity.Name))
            names[entity.Name] = observation;
        foreach (var command in ForwardTranslator.ExpandEntity(entity))
            names[command.SourceName] = observation;
    }

    void ReportImportedObservations(ModelSnapshot model)
    {
        lock (_gate)
        {
            if (!IsLatestLocked(model)) return;
            var observations = ImportedObservationNamesLocked(model);
            // ToArray is needed because entries are removed from _reportedImportObservations while
            // Except enumerates that same set.
            foreach (var name in _reportedImportObservations.Except(observations.Keys).ToArray())
            {
                _inapplicableIntents?.ReportClean(name, ImportBindingField);
                _reportedImportObservations.Remove(name);
            }
            // Every current observation is reported again on each call, not only the new ones.
            foreach (var (name, observation) in observations)
            {
                _inapplicableIntents?.Report(new InapplicableIntent(
                    name,
                    ImportBindingField,
                    "apply this imported object's design changes in Revit",
                    "source data preserved; no independent native element adopted or created",
                    observation.Reason,
                    observation.Severity));
                _reportedImportObservations.Add(name);
            }
            ReportObservedImportsAbsentLocked();
            _importObservationNeedsReport = false;
        }
    }

    // Native foreign elements are materialized only through Revit's normal
    // copy/monitor path; Ownership.Observed remains the fail-closed evidence
    // that produced the copy. A forwarded source stays outside this release
    // scope because its model identity may still be converging (align C5).
    bool NeedsImportOwnershipRelease(BoundElement bound) =>
        _activeDocumentKey is not null
            && bound.DocumentKey == _activeDocumentKey
            && bound.AdoptedGenericFamily;

    public IReadOnlyList<AppliedElement> RelinquishUnsupportedImports()
    {
        lock (_gate) return RelinquishUnsupportedImportsLocked(PassModelLocked());
    }

    List<AppliedElement> RelinquishUnsupportedImportsLocked(ModelSnapshot? model)
    {
        var released = new List<AppliedElement>();
        // Without a pass model, nothing is released.
        if (model is null) return released;
        // The matches are copied out before unbinding, so the loop does not enumerate _applied
        // while UnbindLocked may change it.
        foreach (var (name, bound) in _applied
            .Where(pair => NeedsImportOwnershipRelease(pair.Value)).ToArray())
        {
            UnbindLocked(name);
            released.Add(new(name, bound.ElementId, bound.Command.Kind, ApplyOp.Relinquished, null, null, false));
        }
        return released;
    }

    public static InapplicableIntent KeptPersonsValueInapplicableIntent(
        string name,
        string kind,
        IReadOnlyList<string> keptFields,
        IReadOnlyList<string> overwroteFields)
    {
        ArgumentNullException.ThrowIfNull(keptFields);
        ArgumentNullException.ThrowIfNull(overwroteFields);
        var kept = string.Join(", ", keptFields);
        // With no overwritten fields the suffix is empty. Otherwise it names them, for example
        // ["width"] becomes "; the design's width was written over ...".
        var overwrote = overwroteFields.Count == 0
            ? string.Empty
            : "; the design's " + string.Join(", ", overwroteFields) + " was written over a value Revit held " +
              "that Lanlafen AI did not write and cannot read back";
        return new InapplicableIntent(
            name,
            KeptField,
            $"update {kind} '{name}': {kept}",
            "kept: Revit holds a value for " + kept + " that Lanlafen AI did not write",
            $"Revit holds a value for {kept} of {kind} '{name}' that is neither the design's nor Lanlafen AI's " +
            $"recorded last write ({UnknownSetter}); Lanlafen AI kept it, wrote the rest of the design's change, and " +
            $"asked the design to take it{overwrote}",
            "high");
    }

    public static InapplicableIntent OverwroteUnreadValueInapplicableIntent(
        string name, string kind, IReadOnlyList<string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var field = string.Join(", ", fields);
        return new InapplicableIntent(
            name,
            KeptField,
            $"update {kind} '{name}': {field}",
            "written over: Revit held a value for " + field + " that Lanlafen AI did not write",
            $"Revit held a value for {field} of {kind} '{name}' that Lanlafen AI did not write and cannot read " +
            "back; the design's change was written over it",
            Severity: "low");
    }

    public static InapplicableIntent RebuildOverUnreadValueInapplicableIntent(
        string name, string kind, IReadOnlyList<string> unreadFields)
    {
        ArgumentNullException.ThrowIfNull(unreadFields);
        var unread = string.Join(", ", unreadFields);
        return new InapplicableIntent(
            name,
            HeldOutField,
            $"update {kind} '{name}'",
            "unchanged: rebuilding it would put the design's " + unread + " over a value Lanlafen AI cannot read back (held out until the next model change)",
            $"the design's change to {kind} '{name}' can only land by rebuilding it, and Lanlafen AI cannot read its {unread} back from Revit, " +
            "so it cannot tell whether Revit still holds Lanlafen AI's last write; it never rebuilds over a value it cannot read, so it wrote nothing; make Revit and the design agree on it to converge",
            "high");
    }

    public static InapplicableIntent RebuildWouldRevertInapplicableIntent(
        string name, string kind, IReadOnlyList<string> keptFields)
    {
        ArgumentNullException.ThrowIfNull(keptFields);
        var kept = string.Join(", ", keptFields);
        return new InapplicableIntent(
            name,
            HeldOutField,
            $"update {kind} '{name}'",
            "unchanged: rebuilding it would put the design's " + kept + " over a value Lanlafen AI did not write (held out until the next model change)",
            $"the design's change to {kind} '{name}' can only land by rebuilding it, and Revit holds a value " +
            $"for its {kept} that is neither the design's nor Lanlafen AI's recorded last write ({UnknownSetter}); " +
            $"Lanlafen AI wrote nothing and asked the design to take Revit's value — the next design change retries",
            "high");
    }

    public static InapplicableIntent KeptUnreadableValueInapplicableIntent(string name, string kind, IReadOnlyList<string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var kept = string.Join(", ", fields);
        return new InapplicableIntent(
            name,
            KeptField,
            $"update {kind} '{name}': {kept}",
            "kept: Lanlafen AI cannot read " + kept + " back from Revit",
            $"Lanlafen AI cannot read {kept} of {kind} '{name}' back from Revit, so it cannot tell whether Revit " +
            "still holds Lanlafen AI's last write, and it never writes or rebuilds over a value it cannot read; make Revit and the design agree on it to converge",
            "high");
    }

    public static InapplicableIntent? KeptInapplicableIntent(
        string name,
        string kind,
        KeptValues kept)
    {
        ArgumentNullException.ThrowIfNull(kept);
        // Each group is turned into field names for this kind. Level fields never count as values
        // a person supplied.
        var unreadable = FieldNames(kind, kept.Unreadable);
        var supplied = FieldNames(kind, kept.Fields.Where(field => !KeptValues.LevelFields.Contains(field)));
        var overwrote = FieldNames(kind, kept.OverwroteUnread);
        // Precedence: unreadable fields first, then person-supplied fields (with any overwritten
        // fields in the suffix), then overwritten fields alone. When unreadable fields exist, the
        // other groups are left out of the finding.
        if (unreadable.Count > 0) return KeptUnreadableValueInapplicableIntent(name, kind, unreadable);
        if (supplied.Count > 0) return KeptPersonsValueInapplicableIntent(name, kind, supplied, overwrote);
        // Null means there is nothing to report for this element.
        return overwrote.Count == 0 ? null : OverwroteUnreadValueInapplicableIntent(name, kind, overwrote);
    }

    // A grid whose Revit line / heights Lanlafen AI did not write, that it cannot
    // prove it wrote, or that it cannot write at all. The axis
    // line is derived from the collection-pin NativeGridLocation, so the keep is no
    // longer decided by raw Location.Curve storage alone — but Location.Curve
    // cannot transport an arc, so a curved axis is kept as read.
    public static InapplicableIntent GridHumanOwnedInapplicableIntent(string name) => new(
        name, HeldOutField,
        "update grid '" + name + "' to its designed line and heights",
        "kept: Revit holds a line or height Lanlafen AI did not write, cannot prove it wrote (a reopen), or " +
        "cannot write at all (a curved datum) — until the next model change",
        "Lanlafen AI keeps a person's grid geometry and native pin, so it kept Revit's line and heights and asked the " +
        "design to take it; a straight line converges on the next sync — re-issue the change afterwards if you still " +
        "want it; a curved (arc) datum cannot be described by the design, so redraw it straight in Revit or take the " +
        "axis out of the design",
        "high");

    // A create whose host reference resolved to nothing this model owns.
    public static InapplicableIntent DanglingHostInapplicableIntent(string name, string kind, string hostName) => new(
        name, HeldOutField,
        $"create {kind} '{name}' hosted on '{hostName}'",
        "suspended: host '" + hostName + "' did not resolve to any element this model owns (until the next model change)",
        "the element's host reference is neither applied, pending, nor a reverse-adopt in this model, so it cannot bind " +
        "here — check the host id: a deleted/renamed DSL entity, or an imported/unowned host the design does not track; " +
        "fix it in the DSL and re-sync",
        "high");

    // A create that kept deferring through a full apply pass without progress.
    public static InapplicableIntent UnsatisfiableDeferInapplicableIntent(string name, string kind) => new(
        name, HeldOutField,
        $"create {kind} '{name}'",
        "suspended: kept deferring while a full apply pass made no progress (until the next model change)",
        "the host reported 'cannot act yet' on every attempt while nothing remained that could unblock it — the defer " +
        "cannot self-resolve against this model; check the element's host/level references and re-sync",
        "high");

    // A write vetoed because an element Lanlafen AI does not own occupies its position.
    public static InapplicableIntent NotOwnedInapplicableIntent(string name, string kind) => new(
        name, HeldOutField,
        $"apply {kind} '{name}' at its authored position",
        "vetoed: an element Lanlafen AI does not own already occupies that position (until the next model change)",
        "Lanlafen AI never overwrites an element it does not own, so the write was skipped — move the authored position " +
        "off the existing element, or delete/hand over the existing element, and re-sync",
        "high");

    // Divergence that survived the proven-last-write adoption (alignment C1):
    // the element differs from the design and Lanlafen AI cannot prove the
    // difference is its own last write, so the proven-last-write contract
    // holds it — nothing of it is written to Revit and none of Revit's
    // current state is applied to the design (a divergence, once resolved,
    // derives one atomic lifecycle delta; absent post-resolution identity is
    // outside that atomic envelope and is outside coordinated delivery).
    public static InapplicableIntent NoLastWriteInapplicableIntent(string name, string kind) => new(
        name, HeldOutField,
        $"apply the design's {kind} '{name}' to Revit",
        "held: Revit's version differs from the design, and Lanlafen AI has no record of its own last write to this element",
        "the design changed while Revit was closed, or a person changed the element in Revit, and Lanlafen AI cannot tell which: " +
        "the element carries no record of what Lanlafen AI last wrote to it (it predates that record, was adopted, Revit closed " +
        "before the record of Lanlafen AI's last write was saved, or a Lanlafen AI write regenerated it while a person's edit of it was being sent or after that edit was refused). " +
        "So neither version overwrites the other: nothing of this element is written to Revit or sent to the design, and an edit " +
        "to it in Revit is not sent either, while an edit of it that already reached the design stays there. Revit keeps its " +
        "version and the design keeps its own until one of them is chosen for the whole element",
        "high");

    // Host kept a human edit, not a ghost: a cladding (or missing-replica) write
    // saw the pinned element no longer on its claimed face. Nothing is sent to the design
    // (parameters and all), and the design is not written over Revit — the human's
    // placement is the parent geometry Patch materializes from. The
    // visible-parameter case keeps its verbose finding above
    // (KeptPersonsValueInapplicableIntent) because Revit shows WHICH values were person's.
    public static InapplicableIntent FieldsNoLongerReadInapplicableIntent(
        string name, string kind, IReadOnlyList<string> fields) => new(
        name, HeldOutField,
        $"apply the design's {kind} '{name}' to Revit",
        $"held: Revit no longer shows {string.Join(", ", fields)} as Lanlafen AI last wrote them to this element (judged again at each model change)",
        "Lanlafen AI cannot tell whether a person changed these values: a person may have changed the element in a way Lanlafen AI cannot read back (for a cladding patch, it no longer sits on its host's face), or, for a roof's edge " +
        "offsets or slopes, the design may only have renumbered the roof's edges while Revit was closed. So nothing is sent to " +
        "the design, and the design is not written over it. Nothing was written to Revit. The hold ends at the first model " +
        "change after Revit shows those values as Lanlafen AI last wrote them (for a cladding patch: put it back on its host's face, or delete it)",
        "high");
}
