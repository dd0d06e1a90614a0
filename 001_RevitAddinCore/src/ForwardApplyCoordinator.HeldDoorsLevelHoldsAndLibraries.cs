using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    private bool ReportMissingFamilyIfAny(CreateResult? result, IElementCommand command, long passGeneration)
    {
        lock (_gate)
        {
            // Results of a superseded pass report nothing, and false tells the caller so.
            if (IsStalePass(passGeneration)) return false;
            if (result is { MissingLoadableFamily: true }
                && LoadableFamilyInapplicableIntent.ForCommand(command) is { } kind)
                _inapplicableIntents?.Report(LoadableFamilyInapplicableIntent.Missing(kind));
            if (result is { NeedsUserInput: true }
                && LibraryFamilyMiss.MayPickTypeGap(command, _libraryIndex?.Invoke()) is { } typeGap)
                _inapplicableIntents?.Report(typeGap);
            // Every result either notes or forgets the door hold, so a door that is no longer held
            // has its row retired on the next publish.
            if (result is { HeldForDoorOperation: { } heldHold })
                NoteHeldDoor(command.SourceName, heldHold);
            else ForgetHeldDoor(command.SourceName);
            return true;
        }
    }

    // ---- held doors (wrong-family notes) ----
    private void NoteHeldDoor(string name, OpeningSymbolSelection.DoorHold hold)
    {
        lock (_gate)
        {
            var previousCause = _heldForDoorFamily.TryGetValue(name, out var previous)
                ? OpeningSubstitutionFindings.HeldDoorCause(previous)
                : null;
            _heldForDoorFamily[name] = hold;
            var nextCause = OpeningSubstitutionFindings.HeldDoorCause(hold);
            // When an element's hold moves to another cause, the old cause is marked dirty too.
            // The next publish then drops this element from the old row, or clears that row if
            // nothing else is held for it.
            if (previousCause is not null && previousCause != nextCause) _dirtyHeldDoorCauses.Add(previousCause);
            _dirtyHeldDoorCauses.Add(nextCause);
        }
    }

    private void ForgetHeldDoor(string name)
    {
        lock (_gate)
        {
            if (_heldForDoorFamily.Remove(name, out var previous))
                _dirtyHeldDoorCauses.Add(OpeningSubstitutionFindings.HeldDoorCause(previous));
        }
    }

    private void PublishHeldDoorRows()
    {
        lock (_gate)
        {
            if (_dirtyHeldDoorCauses.Count == 0) return;
            var causes = _heldForDoorFamily.ToLookup(
                entry => OpeningSubstitutionFindings.HeldDoorCause(entry.Value),
                StringComparer.Ordinal);
            foreach (var cause in _dirtyHeldDoorCauses)
            {
                // A dirty cause with no held doors left has its row cleared. Otherwise one row
                // names every held door for that cause, and the first entry's hold stands for all
                // of them.
                var entries = causes[cause].ToList();
                if (entries.Count == 0)
                    _inapplicableIntents?.ReportClean(cause, "family_operation");
                else
                {
                    var names = entries.Select(entry => entry.Key).ToList();
                    _inapplicableIntents?.Report(OpeningSubstitutionFindings.NoMatchingDoorFamily(
                        names, entries[0].Value));
                }
            }

            _dirtyHeldDoorCauses.Clear();
        }
    }

    private void ReportSnapshotDecidableGaps(SnapshotKey key, RevitAddin.Core.Wire.ModelSnapshot model)
    {
        ReportUnmappedCoverings(model);
        ReportUnusableBoundaries(model);
        // Parse-boundary drops are a snapshot fact about the payload this Revit host accepted, so they
        // belong with the snapshot's decidable rows, not with Revit-document reconciliation.
        ReportEntitiesDroppedAtParse(key, model);
        ReportImportedObservations(model);
        ReportCheckpointCollisions(model);
        ReportMissingLevelHolds(model);
        ReportSourceBodyRefusals(model);
        ReportMeshHoleHolds(model);
        ReportCurtainQualifications(model);
        ReportUncarriedSystemEvidence(model);
    }

    private void ReportEntitiesDroppedAtParse(SnapshotKey key, RevitAddin.Core.Wire.ModelSnapshot model)
    {
        if (_inapplicableIntents is null) return;
        // The names from all three reports are merged, so the retire step sees every name still
        // reported for this pass.
        var reported = ReportParseDrops(DroppedAtParseForPass(key, model));
        reported.UnionWith(ReportHeldOutLevels(model));
        reported.UnionWith(ReportHeldOutReconcileInputs(model));
        RetireHealedParseDrops(reported);
    }

    /// <summary>
    /// Retargets every identity owned by document key <paramref name="oldKey"/> to <paramref name="newKey"/>:
    /// the pending proposal hold, the import observation document, every bound element, and the active, home,
    /// quarantine and open document keys. Returns whether anything moved.
    /// </summary>
    public bool RenameDocumentKey(string oldKey, string newKey)
    {
        // Empty keys, or keys that are the same ordinally, do nothing and return false.
        if (string.IsNullOrEmpty(oldKey) || string.IsNullOrEmpty(newKey) || string.Equals(oldKey, newKey, StringComparison.Ordinal))
            return false;
        lock (_gate)
        {
            var changed = false;
            IdentityRepairHost?.IdentityRepairs.RenameDocumentKey(oldKey, newKey);
            if (_incompleteProposalHold is { } proposal && proposal.Doc == oldKey)
            {
                _incompleteProposalHold = (proposal.Model, newKey, proposal.Preferred);
                changed = true;
            }
            if (string.Equals(_importObservationDocumentKey, oldKey, StringComparison.Ordinal))
            {
                _importObservationDocumentKey = newKey;
                changed = true;
            }
            foreach (var key in _applied.Where(kv =>
                    string.Equals(kv.Value.DocumentKey, oldKey, StringComparison.Ordinal))
                .Select(kv => kv.Key).ToArray())
            {
                // The name index entry is removed under the old record and added back under the
                // updated one. Changing the DocumentKey without this pair would leave the index
                // pointing at the old record.
                RemoveElementNameLocked(key);
                _applied[key] = _applied[key] with { DocumentKey = newKey };
                AddElementNameLocked(key, _applied[key]);
                changed = true;
            }
            // The version is bumped only for the proposal hold, import document or bound elements,
            // because it is checked before the active, home, quarantine and open keys. A rename
            // that touches only those keys returns true without bumping it.
            if (changed) _boundSetVersion++;
            if (string.Equals(_activeDocumentKey, oldKey, StringComparison.Ordinal))
            {
                _activeDocumentKey = newKey;
                changed = true;
            }
            if (string.Equals(_homeDocumentKey, oldKey, StringComparison.Ordinal))
            {
                _homeDocumentKey = newKey;
                changed = true;
            }

            if (string.Equals(_quarantineDocumentKey, oldKey, StringComparison.Ordinal))
            {
                _quarantineDocumentKey = newKey;
                changed = true;
            }
            if (_openDocumentKeys is not null && _openDocumentKeys.Contains(oldKey))
            {
                // A new set replaces the old one instead of being changed in place, so any holder
                // of the previous set keeps seeing it unchanged.
                var openKeys = new HashSet<string>(_openDocumentKeys, StringComparer.Ordinal);
                openKeys.Remove(oldKey);
                openKeys.Add(newKey);
                _openDocumentKeys = openKeys;
                changed = true;
            }
            return changed;
        }
    }

    public void SetHomeDocumentKey(string documentKey)
    {
        lock (_gate)
        {
            _homeDocumentKey = documentKey;
        }
    }

    public static InapplicableIntent PreservationRefusedInapplicableIntent(string name, string requested, IEnumerable<string> effects)
    {
        // A null effects sequence throws. Repeated effects are quoted once, and an empty sequence
        // leaves only the surrounding text.
        ArgumentNullException.ThrowIfNull(effects);
        return new InapplicableIntent(
            name,
            PreservationField,
            requested,
            PreservationNotApplied,
            "Revit refused Lanlafen AI's write: " + string.Join(" ", effects.Distinct(StringComparer.Ordinal)) +
            " Writing it would have changed native state Lanlafen AI may not change, so nothing was written; " +
            "this is Revit refusing Lanlafen AI's own change, not an edit anyone made in Revit. The element " +
            "keeps its previous state, and the change is retried on the next model change");
    }

    // ---- host refusals ----
    public static InapplicableIntent StaleBindingInapplicableIntent(string name, string kind, long elementId) =>
        new(name, BindingField, $"update {kind} '{name}' (bound host element {elementId})",
            $"host element {elementId} is now a different element type — the {kind} it was bound to no longer exists",
            "the bound Revit element was replaced by something else (its id was reused), so the edit cannot be applied safely; re-open or re-import the document to re-match the model, or delete and re-add the entity");

    public static InapplicableIntent RefusedInapplicableIntent(string name, string kind) =>
        new(name, HeldOutField, $"create {kind} '{name}'",
            "dropped after a failed attempt (refused until it or its host changes)",
            "the host could not create this element — the create transaction rolled back, or no level/type/family/geometry was available; check that it fits its host and that a suitable family is loaded");

    /// <summary>
    /// The held-out note for a delete the host refused: the owned element stays present and stays owned, and
    /// the delete is retried on the next model change.
    /// </summary>
    public static InapplicableIntent RefusedDeleteInapplicableIntent(string name, string kind) =>
        new(name, DeleteIntentField, $"delete {kind} '{name}'",
            "still present after a refused delete (held out until the next model change)",
            "the host refused to delete this element — the delete transaction rolled back (e.g. it is joined to neighboring elements); it stays in Revit and stays owned by Lanlafen AI, and the delete is retried on the next model change");

    /// <summary>
    /// The held-out note for an update that was refused: quotes the host's reason when one was given, otherwise
    /// points at the preservation finding and the add-in log.
    /// </summary>
    public static InapplicableIntent RefusedUpdateInapplicableIntent(string name, string kind, string? hostReason = null,
        bool revitRefused = false, bool refusedByFennoRa = false)
    {
        var refusal = HostRefusalReason.Of(hostReason);
        // The add-in's own wording is used only when there is a reason, the add-in refused the
        // write, and Revit raised nothing. Any other reason is quoted as Revit's. With no reason,
        // the text points at the preservation finding and the log.
        return new(name, HeldOutField, $"update {kind} '{name}'",
            "unchanged after a refused update (held out until the next model change)",
            (refusal is not null && refusedByFennoRa && !revitRefused
                    ? "Lanlafen AI did not write the update, and Revit raised no error: \"" + refusal + "\"; "
                    : refusal is not null
                        ? "Revit refused the update: \"" + refusal + "\"; "
                        : "the update rolled back; when the element has a preservation finding, it names the native " +
                          "effect that refused the update, and otherwise the add-in log names Revit's reason; ") +
            "the element keeps its previous state and stays owned by Lanlafen AI, and the update is retried on" +
            " the next model change",
            "high", null, revitRefused && refusal is not null ? "host_refused_write" : null, null);
    }

    public static InapplicableIntent StandInTypeRebuildInapplicableIntent(string name, string kind, string standIn,
        string? missing = null) =>
        new(name, HeldOutField, $"update {kind} '{name}'",
            "unchanged after a refused update (held out until the next model change)",
            "Lanlafen AI refused the update: " + (standIn ?? "the rebuild landed a type the design did not ask for") + "; " +
            (missing == null
                ? "check the host the requested type could not stand in, or load a type of the design's size; "
                : "load the requested family and type into the project or a family library; ") +
            "the element keeps its previous state and stays owned by Lanlafen AI, and the update is retried on" +
            " the next model change", Missing: missing);

    /// <summary>
    /// Publishes a document's levels (name and elevation) and the level moves it refused. An unchanged set is
    /// ignored; otherwise the held-level memo is dropped and the missing-level reports are refreshed.
    /// </summary>
    public void SetLevelHolds(string documentKey, IReadOnlyList<LevelCandidate> documentLevels,
        IReadOnlyCollection<RefusedLevelMove> refused)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentKey);
        ArgumentNullException.ThrowIfNull(documentLevels);
        ArgumentNullException.ThrowIfNull(refused);
        lock (_gate)
        {
            // If the document has no recorded holds, an empty level list counts as unchanged. If
            // it has holds, a list equal to the current one changes nothing.
            if (_levelHolds.TryGetValue(documentKey, out var current)
                    ? current.Same(documentLevels, refused)
                    : documentLevels.Count == 0)
                return;
            // An empty level list removes the document's entry. With no entry, LevelHeldMemoLocked
            // treats nothing as held.
            if (documentLevels.Count == 0) _levelHolds.Remove(documentKey);
            else _levelHolds[documentKey] = new LevelHolds(documentLevels.ToArray(), refused.ToArray());
            // The memo is keyed on the hold set, so any change to the set drops it.
            _levelHeldMemo = null;
            // walk verdicts memoized against the previous level holds are stale for the document
            InvalidateWalkMemosLocked();
            // A new hold set may keep the same elements held while changing what they wait for.
            ReportMissingLevelHoldsLocked();
        }
    }

    /// <summary>Reports the missing-level holds when <paramref name="model"/> is the latest accepted snapshot.</summary>
    private void ReportMissingLevelHolds(RevitAddin.Core.Wire.ModelSnapshot model)
    {
        lock (_gate)
        {
            // Only the latest accepted snapshot reports, so an older pass cannot overwrite newer
            // holds.
            if (IsLatestLocked(model))
                ReportMissingLevelHoldsLocked();
        }
    }

    /// <summary>
    /// Reports each element newly waiting on a missing level, and clears the reports of those no longer waiting.
    /// </summary>
    private void ReportMissingLevelHoldsLocked()
    {
        var waiting = MissingLevelWaitsLocked();
        // ToArray takes a copy first, because the loop removes entries from the set it is
        // iterating.
        foreach (var name in _reportedMissingLevelHolds.Except(waiting.Keys).ToArray())
        {
            _inapplicableIntents?.ReportClean(name, HeldOutField);

            _reportedMissingLevelHolds.Remove(name);
        }
        foreach (var (name, level) in waiting)
            if (_reportedMissingLevelHolds.Add(name))
            {
                _log?.Invoke($"[apply] '{name}' waits: the document has no level for '{level}'");
                _inapplicableIntents?.Report(new InapplicableIntent(name, HeldOutField,
                    $"place '{name}' on level '{level}'", "not placed",
                    $"The document has no level for '{level}', and placing the element on the nearest level would put it on another story. It is written once the level exists.") { Cause = "dependency" });
            }
    }

    /// <summary>
    /// The levels the snapshot provisions plus the temporary datums its pending native writes need.
    /// </summary>
    public IReadOnlyList<LevelSpec> LevelsToProvisionForPass(RevitAddin.Core.Wire.ModelSnapshot snapshot)
        => InventedDatumDemand.ToProvision(ForwardTranslator.LevelsToProvision(snapshot),
            PendingNativeWrites(snapshot, true));

    private IReadOnlyDictionary<string, string> MissingLevelWaitsLocked()
    {
        // This call is made to fill the memo. If no memo exists, the result is an empty map.
        LevelHeldMemoLocked();
        return _levelHeldMemo?.Waits
            ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// A copy is returned so that callers can change it without touching the memoized set.
    /// </summary>
    private HashSet<string> LevelHeldNamesLocked()
        => new(LevelHeldMemoLocked(), StringComparer.Ordinal);

    private bool IsLevelHeldLocked(string name) => LevelHeldMemoLocked().Contains(name);

    private IReadOnlySet<string> LevelHeldMemoLocked()
    {
        // With no active document, no holds for it, or no accepted snapshot, nothing is held and
        // the memo is left untouched.
        if (_activeDocumentKey is not { } doc
            || !_levelHolds.TryGetValue(doc, out var holds)
            || _latest is not { } model)
            return new HashSet<string>(StringComparer.Ordinal);
        // Keyed on the committed snapshot AND the document's hold set: both inputs are static between events,
        // and between them every event that re-matches also recomputes.
        if (_levelHeldMemo is { } memo && ReferenceEquals(memo.Model, model)
            && ReferenceEquals(memo.Holds, holds))
            return memo.Held;
        var commands = DesignCommandsFor(model).All;
        var levels = ForwardTranslator.LevelsToProvision(model);
        var held = LevelHeldCommands.On(commands, holds.DocumentLevels, holds.Refused, levels);
        // The memo stores the snapshot and the hold set by reference, which is what the identity
        // check above compares.
        _levelHeldMemo = (model, holds, held,
            LevelHeldCommands.NamingMissingLevels(commands, holds.DocumentLevels, levels));
        return held;
    }

    // ---- family libraries ----
    /// <summary>
    /// Wires the catalog hub's family index, the loader and the substitute cases, so the apply loop loads
    /// library families itself.
    /// </summary>
    public void UseFamilyLibraries(Func<LibraryFamilyIndex?> index, ILibraryFamilyLoader loader,
        LibrarySubstitutes substitutes)
    {
        _libraryIndex = index ?? throw new ArgumentNullException(nameof(index));
        _libraryLoader = loader ?? throw new ArgumentNullException(nameof(loader));
        _librarySubstitutes = substitutes ?? throw new ArgumentNullException(nameof(substitutes));
    }

    /// <summary>
    /// Loads the library families the pass's family-typed creates and rebinds need that the document does not
    /// hold, limited to <paramref name="writeScope"/> when given. Rebinds whose family failed to load are
    /// remembered, and creates naming a library family are recorded as waiting for user input and suspended.
    /// </summary>
    private void LoadLibraryFamiliesForPass(IReadOnlyList<IElementCommand> toCreate,
        RevitAddin.Core.Wire.ModelSnapshot model, Dictionary<string, BoundElement> bound,
        long passGeneration, List<AppliedElement> applied,
        HashSet<string> suspended, ref bool guardStateChanged, IReadOnlySet<string>? writeScope = null)
    {
        // Nothing is loaded until the libraries are wired.
        if (_libraryIndex is null || _libraryLoader is null) return;
        // This runs before the index is read, so rows the design dropped are retired even when the
        // library is empty.
        ClearLibraryRowsGoneFromTheDesign(model);
        var index = _libraryIndex();
        if (index?.Families is not { Count: > 0 }) return;
        var creates = toCreate.Where(command => writeScope is null || writeScope.Contains(command.SourceName))
            .ToList();
        // Rebinds are document changes too, but their substitute must be established only when the rebind writes.
        var bindings = writeScope is null ? bound
            : bound.Where(item => writeScope.Contains(item.Key)).ToDictionary(StringComparer.Ordinal);
        var rebinds = LibraryRebinds(model, bindings, suspended, index);
        if (creates.Count == 0 && rebinds.Count == 0) return;
        var projected = _libraryLoader.ProjectFamilies();
        if (projected is null) return;
        var plan = LibraryLoadPlanner.Plan(creates.Concat(rebinds), projected, index);
        if (plan.Loads.Count == 0 && plan.Refusals.Count == 0) return;
        // The loader is skipped when the plan holds only refusals. An empty outcome keeps the log
        // line below valid.
        var outcome = plan.Loads.Count > 0
            ? _libraryLoader.Load(plan.Loads)
            : new LibraryLoadOutcome(Array.Empty<string>(), Array.Empty<LibraryLoadFailure>());
        _log?.Invoke($"library families: loaded {outcome.Loaded.Count} of {plan.Loads.Count}, " +
                     $"{outcome.Failures.Count} failed, {plan.Refusals.Count} type(s) named no catalog row " +
                     "the library can give");
        // Only the first failure per family is kept, and names are compared ordinally.
        var failedFamilies = outcome.Failures.GroupBy(failure => failure.FamilyName, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var refused = plan.Refusals.ToDictionary(refusal => refusal.Command, refusal => refusal.Reason);
        lock (_gate)
        {
            // Nothing is recorded when nothing failed or was refused, or when a newer pass has
            // started.
            if (failedFamilies.Count == 0 && refused.Count == 0 || IsStalePass(passGeneration)) return;
        }
        var reportedRows = new HashSet<LibraryRowKey>();
        // Rebinds whose family failed to load are remembered here. LibraryRebinds then filters out
        // the same name, family and type on later passes.
        foreach (var command in rebinds.Where(command => failedFamilies.ContainsKey(LibraryFamilyLoading.AuthoredFamily(command)!)))
            lock (_gate)
            {
                _failedLibraryRebinds.Add(RebindKey(command));
            }
        // Every in-scope create that names a library family is deferred and suspended, not only
        // the ones whose family failed to load.
        foreach (var command in creates.Where(command => NamesALibraryFamily(command, index)))
        {
            RecordAttempt(command.SourceName, command.Kind, 0L,
                ApplyAttempt.FromCreate(CreateResult.DeferredNeedsUserInput), passGeneration, applied,
                ref guardStateChanged, command: command);
            // held for the user's structural choice, exactly as the no-library miss was before libraries.
            suspended.Add(command.SourceName);
        }
    }

    private static bool NamesALibraryFamily(IElementCommand command, LibraryFamilyIndex index) =>
        LibraryFamilyLoading.Find(command, index) is not null;

    private List<IElementCommand> LibraryRebinds(RevitAddin.Core.Wire.ModelSnapshot model,
        Dictionary<string, BoundElement> bound, HashSet<string> suspended, LibraryFamilyIndex index)
    {
        // Without bindings there is nothing to rebind.
        if (bound.Count == 0) return new List<IElementCommand>();
        // A bound target counts as a rebind only if all of these hold: it is not suspended, it has
        // the same command type as its bound command, its authored family or type changed, and it
        // names a library family.
        var wanted = DesignCommandsFor(model).All.Where(target =>
            !suspended.Contains(target.SourceName) &&
            bound.TryGetValue(target.SourceName, out var applied) &&
            applied.Command.GetType() == target.GetType() &&
            RebindKey(applied.Command) != RebindKey(target) && NamesALibraryFamily(target, index)).ToList();
        // A repeated miss stays quiet.
        lock (_gate)
        {
            return wanted.Where(target => !_failedLibraryRebinds.Contains(RebindKey(target))).ToList();
        }
    }

    /// <summary>
    /// A missing authored family becomes an empty string, so keys stay comparable.
    /// </summary>
    private static (string Name, string Family, string Type) RebindKey(IElementCommand command) =>
        (command.SourceName, LibraryFamilyLoading.AuthoredFamily(command) ?? "",
            LibraryFamilyLoading.AuthoredType(command));

    private bool ForgetFailedLibraryRebindsLocked()
    {
        // This returns whether any remembered failure was dropped.
        var forgotMaterialization = _failedLibraryRebinds.Count > 0;
        _failedLibraryRebinds.Clear();
        return forgotMaterialization;
    }

    /// <summary>
    /// An accepted repair settled the host-rejected rebind of this element: forget its substitute so a later
    /// repetition loads afresh, and clear the library row of the command it is bound to.
    /// </summary>
    public void ClearLibraryRowOfHealed(string sourceName)
    {
        _librarySubstitutes?.Forget(sourceName);
        // The binding's material command names the row in hand when it lands, even after the design stops
        // wanting the family — its miss retires where the healed binding does.
        IElementCommand? command;
        lock (_gate)
        {
            // The name is resolved to its bound name first. An element that is not bound yields no
            // command, and no row is cleared for it.
            command = _applied.TryGetValue(BoundSourceNameLocked(sourceName), out var applied) ? applied.Command : null;
        }
        if (command is not null)
            ClearLibraryRowOfPlaced(command);
    }

    /// <summary>
    /// Retires the library rows the design no longer carries and clears their reports; runs once per accepted
    /// snapshot.
    /// </summary>
    private void ClearLibraryRowsGoneFromTheDesign(RevitAddin.Core.Wire.ModelSnapshot model)
    {
        // Row membership can change only when the accepted snapshot changes, so the projection is built
        // outside the lock and published afterwards.
        List<LibraryRowKey> gone;
        // Do not run the membership check again for the same snapshot.
        lock (_gate)
        {
            // The snapshot is marked before the projection is built, so a second call for the same
            // snapshot returns at once.
            if (ReferenceEquals(_libraryRowKeysSnapshot, model)) return;
            _libraryRowKeysSnapshot = model;
        }
        var inDesign = RowKeysOf(model);
        lock (_gate)
        {
            // The gone rows are computed before the design's rows are merged in, so a row still in
            // the design is never retired.
            gone = _libraryRowKeys.Where(key => !inDesign.Contains(key)).ToList();
            _libraryRowKeys.ExceptWith(gone);
            _libraryRowKeys.UnionWith(inDesign);
        }
        // The rows are cleared outside the lock.
        ReportRowsClean(gone);
    }
}
