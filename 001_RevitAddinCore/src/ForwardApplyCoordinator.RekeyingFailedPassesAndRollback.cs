/*
 * Keeps the coordinator's name-to-binding map in step with the design and with failed passes. It
 * moves a binding to a new name when its durable design uid reappears under that name, and carries
 * its divergence, hold and restamp bookkeeping along. Restamps owed by such moves are recorded
 * under the gate and later carried out against Revit outside it. Failed passes are settled by
 * refusing elements, holding a step or parking the proposal. Held-out and unmapped inputs are
 * reported as findings, and a captured rollback can put the bindings back. Methods ending in
 * Locked expect the caller to hold _gate.
 */
using RevitAddin.Core.Wire;
namespace RevitAddin.Core;
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    // --- Identity rekeying ---------------------------------------------------
    /// <summary>
    /// Move every binding whose durable design uid the snapshot now carries under a
    /// new name onto that name. A bound pending deletion whose uid reappears in the
    /// design is turned back into an unjudged baseline of the design's kind.
    /// </summary>
    private void RekeyByStableDesignUidLocked(ModelSnapshot model)
    {
        IReadOnlyDictionary<string, IElementCommand> commandBySourceName = ForwardTranslator.CommandsBySourceName(model);
        // Maps each durable uid to the name the snapshot now gives it. Dictionary.Add throws if
        // two source names report the same uid.
        var currentNameByUid = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string sourceName in commandBySourceName.Keys)
        {
            string uid = ElementBindingIdentity.UidForSnapshot(model, sourceName);
            // Names with a blank or whitespace uid are left out, so their bindings are never
            // rekeyed.
            if (!string.IsNullOrWhiteSpace(uid))
            {
                currentNameByUid.Add(uid, sourceName);
            }
        }
        // Moves and reintroductions are only collected while enumerating _applied, because
        // changing the dictionary mid-loop would throw. They are applied after the loop, so a
        // thrown conflict leaves every binding untouched.
        var moves = new List<(string Previous, string Current)>();
        var reintroduced = new List<(string Name, string Kind)>();
        foreach (KeyValuePair<string, BoundElement> entry in _applied)
        {
            (string name, BoundElement binding) = (entry.Key, entry.Value);
            // Only bindings of the active document and of this snapshot's project take part.
            if (!string.Equals(binding.DocumentKey, _activeDocumentKey, StringComparison.Ordinal)
                || !string.Equals(binding.ProjectId, model.ProjectId, StringComparison.Ordinal))
            {
                continue;
            }
            string? uid = binding.DesignUid;
            // A binding with no uid, or whose uid is absent from this snapshot, stays under its
            // current name.
            if (uid == null || !currentNameByUid.TryGetValue(uid, out string? current))
            {
                continue;
            }
            // This check comes before the same-name test, so a pending deletion is reintroduced
            // even when its uid is still under the old name. It takes the kind of the design's
            // current element.
            if (binding.Command is AcceptedPendingDeletionCommand)
            {
                reintroduced.Add((name, commandBySourceName[current].Kind));
            }
            // The old name is still in the design, so nothing moves even if the uid now also sits
            // under another name.
            if (commandBySourceName.ContainsKey(name))
            {
                continue;
            }
            // A binding moves only when the kind is unchanged, or when it was pending deletion.
            // For example, wall "W1" whose uid is now on wall "W2" moves to "W2", but if "W2" is a
            // door it stays under "W1".
            if (binding.Command is AcceptedPendingDeletionCommand
                || string.Equals(binding.Command.Kind, commandBySourceName[current].Kind, StringComparison.Ordinal))
            {
                // The target name already has its own binding, and moving onto it would overwrite
                // that binding.
                if (_applied.ContainsKey(current))
                {
                    throw new InvalidOperationException("A stable design UID rename conflicts with an existing native binding.");
                }
                moves.Add((name, current));
            }
        }
        // Reintroductions run before moves. If the same name also moves, MoveBindingLocked then
        // rewrites the new baseline's SourceName and carries its unjudged mark to the new name.
        foreach ((string name, string kind) in reintroduced)
        {
            BoundElement binding = _applied[name];
            WriteBindingLocked(name, binding with
            {
                Command = new UnknownBaselineCommand(name, kind, CommandFingerprint.Compute(binding.Command), null)
                {
                    Origin = DivergenceOrigin.PendingDeleteReintroduced,
                },
            });
            _divergedUnjudged.Add(name);
        }
        foreach ((string previous, string current) in moves)
        {
            RekeyBindingLocked(previous, current, model);
        }
    }

    private void RekeyBindingLocked(string previous, string current, ModelSnapshot model)
    {
        // Decided before the move, because NeedsRestampAfterRename reads _applied[previous] and
        // MoveBindingLocked removes that entry.
        bool restamp = NeedsRestampAfterRename(_applied[previous], model, current);
        MoveBindingLocked(previous, current);
        if (restamp)
        {
            // Keyed by the new name with the old name as value; RestampOwedIdentities carries it
            // out later and removes it.
            _restampsOwed[current] = previous;
        }
    }

    /// <summary>
    /// A restamp is skipped only when all three hold: the binding is adopted, the snapshot gives an
    /// explicit IFC GlobalId under the new name, and the accepted identity has no source name. In
    /// every other case it returns true.
    /// </summary>
    private static bool NeedsRestampAfterRename(BoundElement binding, ModelSnapshot model, string current)
    {
        if (binding.Adopted && ElementBindingIdentity.ForSnapshot(model, current).HasExplicitIfcGlobalId)
        {
            return !string.IsNullOrEmpty(binding.AcceptedIdentity?.SourceName);
        }
        return true;
    }

    /// <summary>
    /// Returns null for a name with no binding, otherwise the bound command's kind.
    /// </summary>
    private string? BoundKindLocked(string name)
    {
        if (!_applied.TryGetValue(name, out BoundElement? bound))
        {
            return null;
        }
        return bound.Command.Kind;
    }

    /// <summary>
    /// Move a binding to a successor name, carrying its divergence bookkeeping and
    /// dependency holds with it.
    /// </summary>
    private void MoveBindingLocked(string previous, string current)
    {
        BoundElement binding = _applied[previous];
        // An unknown baseline carries its own source name, so it is rewritten to match the key it
        // will sit under.
        if (binding.Command is UnknownBaselineCommand baseline)
        {
            binding = binding with { Command = baseline with { SourceName = current } };
        }
        // The divergence marks are read before UnbindLocked, which clears them for the old name.
        // The verdict is taken out here directly.
        bool wasUnjudged = _divergedUnjudged.Contains(previous);
        bool hadVerdict = _divergedVerdicts.Remove(previous, out LastWriteVerdict verdict);
        bool lostBehindPost = _divergedRecordsLostBehindAPostInFlight.Contains(previous);
        string? documentKey = binding.DocumentKey;
        // Holds are kept per document. The new name replaces the old one only where the old one
        // was held.
        if (documentKey != null
            && _dependencyHolds.TryGetValue(documentKey, out HashSet<string>? holds)
            && holds.Remove(previous))
        {
            holds.Add(current);
        }
        // Unbind then write: UnbindLocked also drops the element-name index entry and divergence
        // marks for the old name, and WriteBindingLocked sets up the new key.
        UnbindLocked(previous);
        WriteBindingLocked(current, binding);
        // Lifecycle state, refusals and root holds are cleared under both names. The moved binding
        // is then judged afresh under its new name, and nothing stale stays behind under the old
        // one.
        foreach (string name in new[] { previous, current })
        {
            _lifecycle.Remove(name);
            _refusals.Remove(name);
            _refusedByRevit.Remove(name);
            _heldBehindRoot.Remove(name);
        }
        // The captured marks are put back under the new name.
        if (lostBehindPost)
        {
            _divergedRecordsLostBehindAPostInFlight.Add(current);
        }
        if (wasUnjudged)
        {
            _divergedUnjudged.Add(current);
        }
        if (hadVerdict)
        {
            _divergedVerdicts[current] = verdict;
        }
    }

    /// <summary>
    /// Runs in two phases. Under the gate it drops owed entries whose binding is gone, flagged as a
    /// wrong-type anomaly, or provably stale, and collects those for this pass's document. It then
    /// calls Revit without holding the gate. Entries for other documents stay owed.
    /// </summary>
    private List<AppliedElement> RestampOwedIdentities(string passDocumentKey, ModelSnapshot model)
    {
        var owed = new List<(string Name, string Previous, BoundElement Binding)>();
        lock (_gate)
        {
            // A copy is iterated because the loop removes entries from _restampsOwed.
            foreach ((string name, string previous) in _restampsOwed.ToList())
            {
                if (!_applied.TryGetValue(name, out BoundElement? binding)
                    || binding.WrongTypeAnomaly
                    || ProvablyStale(binding.ElementId, binding.UniqueId, binding.DocumentKey, passDocumentKey))
                {
                    _restampsOwed.Remove(name);
                }
                else if (string.Equals(binding.DocumentKey, passDocumentKey, StringComparison.Ordinal))
                {
                    owed.Add((name, previous, binding));
                }
            }
        }
        var applied = new List<AppliedElement>();
        foreach ((string name, string previous, BoundElement binding) in owed)
        {
            // Elements monitored from a linked model are not restamped. Their owed entry is
            // dropped and a finding is reported instead.
            if (MonitoredElementRule.Blocks(_creator.IsMonitoringLinkElement(binding.ElementId)))
            {
                SkipMonitoredRestamp(name, previous, binding, applied);
            }
            else if (_creator.RestampIdentity(binding.ElementId, name, binding.Command.Kind, binding.AcceptedIdentity))
            {
                lock (_gate)
                {
                    _restampsOwed.Remove(name);
                }
                if (binding.AcceptedIdentity is { } accepted)
                {
                    // The target is built from the snapshot's identity and uid for the new name,
                    // together with the binding's element ids and accepted identity.
                    var target = new IdentityStampTarget(ElementBindingIdentity.ForSnapshot(model, name),
                        binding.Command.Kind, binding.DocumentKey, binding.ElementId, binding.UniqueId, accepted)
                    {
                        Uid = ElementBindingIdentity.UidForSnapshot(model, name),
                    };
                    CaptureAcceptedIdentity(name, binding, target);
                }
                // The restamp is reported as an update under the new name.
                applied.Add(new AppliedElement(name, binding.ElementId, binding.Command.Kind, ApplyOp.Updated,
                    null, null, false, null, null, null));
            }
        }
        return applied;
    }

    /// <summary>
    /// Drops the owed entry so it is not retried. When the old name is known, it reports the
    /// element as unchanged under that name with the new name passed alongside, then files an
    /// inapplicable-intent finding for the re-stamp.
    /// </summary>
    private void SkipMonitoredRestamp(string name, string? previous, BoundElement binding, List<AppliedElement> applied)
    {
        lock (_gate)
        {
            _restampsOwed.Remove(name);
        }
        if (previous != null)
        {
            applied.Add(new AppliedElement(previous, binding.ElementId, binding.Command.Kind, ApplyOp.Unchanged,
                null, null, false, null, name, null));
        }
        _inapplicableIntents?.Report(MonitoredElementInapplicableIntent(name, binding.Command.Kind, "re-stamp"));
    }

    /// <summary>
    /// True if any owed restamp belongs to a binding in the active document. Owed names with no
    /// binding do not count.
    /// </summary>
    private bool RestampsOwedHereLocked()
        => _restampsOwed.Keys.Any(name => _applied.TryGetValue(name, out BoundElement? bound)
            && string.Equals(bound.DocumentKey, _activeDocumentKey, StringComparison.Ordinal));

    /// <summary>
    /// Clears every per-name record of a binding. The version is bumped even when the name had no
    /// binding.
    /// </summary>
    private void UnbindLocked(string name)
    {
        _refusedDeleteBindings.Remove(name);
        _inapplicableIntents?.ReportSuperseded(name, DeleteIntentField);
        _roomsAwaitingBoundary.Remove(name);
        // This must run before _applied.Remove, because RemoveElementNameLocked looks up the
        // binding in _applied to find its index key.
        RemoveElementNameLocked(name);
        if (_applied.Remove(name, out BoundElement? removed))
        {
            _boundElementIdsThisPass?.Remove(removed.ElementId);
        }
        _boundSetVersion++;
        _divergedVerdicts.Remove(name);
        _divergedUnjudged.Remove(name);
        _divergedRecordsLostBehindAPostInFlight.Remove(name);
    }

    /// <summary>
    /// Index from (element id, document key) to the names bound to it. Several names can share one
    /// element.
    /// </summary>
    private void AddElementNameLocked(string name, BoundElement binding)
    {
        var key = (binding.ElementId, binding.DocumentKey);
        if (!_boundNamesByElement.TryGetValue(key, out HashSet<string>? names))
        {
            names = new HashSet<string>(StringComparer.Ordinal);
            _boundNamesByElement.Add(key, names);
        }
        names.Add(name);
    }

    private void RemoveElementNameLocked(string name)
    {
        if (_applied.TryGetValue(name, out BoundElement? bound)
            && _boundNamesByElement.TryGetValue((bound.ElementId, bound.DocumentKey), out HashSet<string>? names))
        {
            names.Remove(name);
            // An emptied set is removed, so the index holds no keys without names.
            if (names.Count == 0)
            {
                _boundNamesByElement.Remove((bound.ElementId, bound.DocumentKey));
            }
        }
    }

    // --- Failed passes -------------------------------------------------------
    public FailedPassSettlement SettleFailedPass(ModelSnapshot? attempted, string documentKey, string authorization, Exception failure)
    {
        // Tries the outcomes in order: refuse named elements, hold an independent step, then park
        // the proposal. The first that applies wins. With no attempted snapshot only parking is
        // tried.
        ArgumentNullException.ThrowIfNull(failure);
        if (attempted is not null
            && NativeElementRefusedException.FirstIn(failure) is { } refused
            && refused.SourceNames is { Count: > 0 }
            && RefuseFailedPassElements(attempted, documentKey, refused.SourceNames, refused.Message))
        {
            return FailedPassSettlement.ElementRefused;
        }
        if (attempted is not null
            && IndependentStepRefusedException.FirstIn(failure) is { } stepRefused
            && HoldFailedStep(attempted, documentKey, authorization, stepRefused))
        {
            return FailedPassSettlement.StepHeld;
        }
        if (!ParkFailedProposal(attempted, documentKey, authorization))
        {
            return FailedPassSettlement.NothingToPark;
        }
        return FailedPassSettlement.Parked;
    }

    /// <summary>
    /// Returns false, and lets SettleFailedPass try the next outcome, when the pass was for another
    /// document, when the attempt is not the latest snapshot, or when no named element could be
    /// refused.
    /// </summary>
    private bool RefuseFailedPassElements(ModelSnapshot attempted, string documentKey, IReadOnlyList<string> names, string reason)
    {
        var refusals = new List<(string Name, IElementCommand Command, long ElementId)>();
        long generation;
        lock (_gate)
        {
            if (documentKey != _activeDocumentKey || !IsLatestLocked(attempted))
            {
                return false;
            }
            // The generation is read under the same lock that confirmed the attempt is the latest,
            // and it is passed to each recorded attempt.
            generation = _snapshotGeneration;
            DesignCommands design = DesignCommandsFor(_latest);
            foreach (string name in names)
            {
                // Names whose lifecycle state is not actionable are not refused again.
                if (!ElementLifecycleMachine.IsActionable(CurrentStateLocked(name)))
                {
                    continue;
                }
                // An unbound name gets element id 0. The command comes from the latest design
                // first and from the binding second; a name with neither is skipped.
                long elementId = _applied.TryGetValue(name, out BoundElement? bound) ? bound.ElementId : 0L;
                IElementCommand? command = design.All.FirstOrDefault(c => c.SourceName == name) ?? bound?.Command;
                if (command != null)
                {
                    refusals.Add((name, command, elementId));
                }
            }
        }
        var applied = new List<AppliedElement>();
        bool recorded = false;
        foreach ((string name, IElementCommand command, long elementId) in refusals)
        {
            // Recorded outside the gate. A bound element gets a refused-update finding; an unbound
            // one gets a failed-creation finding.
            RecordAttempt(name, command.Kind, elementId, ApplyAttempt.Rejected(reason), generation, applied, ref recorded,
                elementId != 0L
                    ? RefusedUpdateInapplicableIntent(name, command.Kind, reason, false, false)
                    : FailedPassRefusalInapplicableIntent(name, command.Kind, reason),
                command, null);
        }
        return refusals.Count > 0;
    }

    /// <summary>
    /// Finding for an element whose change Revit refused, marked "high", with Revit's reason
    /// appended. The element is held out until it or its host changes.
    /// </summary>
    public static InapplicableIntent FailedPassRefusalInapplicableIntent(string name, string kind, string reason)
        => new InapplicableIntent(name, HeldOutField, $"create {kind} '{name}'",
            "not applied (held out until it or its host changes)",
            "Revit could not finish Lanlafen AI's change to this element, so that change rolled back; the rest of the design is applied without it. Revit's reason: "
                + HostRefusalReason.Of(reason),
            "high", null, null, null);

    // --- Held elements -------------------------------------------------------
    private HashSet<string> UnbindableWhenGoneLocked()
    {
        // Names held for a person, less those whose hold is a delete.
        HashSet<string> names = HeldForAPersonNamesLocked();
        names.ExceptWith(HeldDeleteNamesLocked());
        return names;
    }

    /// <summary>
    /// The binding is read under the gate, but the staleness check and the drop run outside it. A
    /// stale pairing is dropped as UnboundMissing.
    /// </summary>
    private void DropHeldPairingIfGone(string name, string passDocumentKey, List<AppliedElement> applied)
    {
        BoundElement? binding;
        lock (_gate)
        {
            _applied.TryGetValue(name, out binding);
        }
        if (binding is not null
            && ProvablyStale(binding.ElementId, binding.UniqueId, binding.DocumentKey, passDocumentKey))
        {
            DropPairing(name, binding.ElementId, binding.Command.Kind, ApplyOp.UnboundMissing, applied, null);
        }
    }

    private void ReleaseWhatFreedRootsHeldLocked()
    {
        WakeRoomsWhoseBoundaryLandedLocked();
        // Dependents that are no longer blocked lose their root entry first, and the method
        // returns early when none remain.
        foreach (string name in _heldBehindRoot.Keys.Where(name => CurrentStateLocked(name) != ElementState.Blocked).ToList())
        {
            _heldBehindRoot.Remove(name);
        }
        if (_heldBehindRoot.Count == 0)
        {
            return;
        }
        // Freeing a root resets the coordinated component cursor and bumps its version, so a
        // captured rollback will not restore an older cursor.
        HashSet<string> freed = FreedHeldRootsLocked(NonActionableNamesLocked(false));
        if (freed.Count > 0)
        {
            _coordinatedComponentCursor = 0;
            _coordinatedCursorVersion++;
        }
        // Dependents of freed roots lose their lifecycle state and hold, so they are evaluated
        // again.
        foreach (string name in _heldBehindRoot.Where(entry => freed.Contains(entry.Value.Name)).Select(entry => entry.Key).ToList())
        {
            _lifecycle.Remove(name);
            _heldBehindRoot.Remove(name);
        }
    }

    /// <summary>
    /// A root counts as freed when a blocked dependent still points at it but HoldCauseLocked finds
    /// no cause for it. The root's command comes from the dependents memo first, then from its
    /// binding, and a root with no command counts as freed.
    /// </summary>
    private HashSet<string> FreedHeldRootsLocked(HashSet<string> heldOut)
        => _heldBehindRoot
            .Where(entry => CurrentStateLocked(entry.Key) == ElementState.Blocked)
            .Select(entry => entry.Value.Name)
            .Distinct(StringComparer.Ordinal)
            .Where(root =>
            {
                IElementCommand? command = _dependentsMemo?.Item2.CommandOf(root)
                    ?? _applied.GetValueOrDefault(root)?.Command;
                return command == null
                    || !HoldCauseLocked(root, _applied.GetValueOrDefault(root), heldOut, command).HasValue;
            })
            .ToHashSet(StringComparer.Ordinal);

    // --- Findings ------------------------------------------------------------
    private List<string> ReportHeldOutReconcileInputs(ModelSnapshot model)
    {
        // Reports held-out constraint relations and group receipts, and returns the element name
        // of each finding.
        var findings = new List<InapplicableIntent>();
        findings.AddRange(ConstraintPlan.GovernedFrom(model).HeldOut
            .Select(entity => ParseDropInapplicableIntent.ForRelation(entity)));
        findings.AddRange(ModelGroupPlan.ReadReceipts(model.Entities).HeldOut
            .Select(entity => ParseDropInapplicableIntent.ForReceipt(entity)));
        foreach (InapplicableIntent finding in findings)
        {
            _inapplicableIntents?.Report(finding);
        }
        return findings.Select(finding => finding.Element).ToList();
    }

    private List<string> ReportHeldOutLevels(ModelSnapshot model)
    {
        var names = new List<string>();
        // Each held-out level is reported with its read error, and its name is returned.
        foreach (HeldOutLevel level in ForwardTranslator.LevelsHeldOut(model))
        {
            names.Add(level.DslName);
            _inapplicableIntents?.Report(ParseDropInapplicableIntent.ForLevel(level.DslName, level.ReadError));
        }
        return names;
    }

    private HashSet<string> ReportParseDrops(IReadOnlyList<ForwardTranslator.DroppedEntity> dropped)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (ForwardTranslator.DroppedEntity entity in dropped)
        {
            // Entities of unsupported types are only logged. They are neither reported nor
            // returned.
            if (!entity.TypeSupported)
            {
                NoteObservedUnsupportedType(entity.Type);
            }
            else
            {
                names.Add(entity.Name);
                _inapplicableIntents?.Report(ParseDropInapplicableIntent.For(entity.Name, entity.Type,
                    IsBoundName(entity.Name), entity.ReadError));
            }
        }
        return names;
    }

    /// <summary>
    /// Names reported as parse drops last time but not dropping now are cleared. The stored set is
    /// then replaced by the current drops.
    /// </summary>
    private void RetireHealedParseDrops(HashSet<string> stillDropping)
    {
        List<string> healed;
        lock (_gate)
        {
            healed = _parseDropReported.Where(name => !stillDropping.Contains(name)).ToList();
            _parseDropReported.Clear();
            _parseDropReported.UnionWith(stillDropping);
        }
        foreach (string name in healed)
        {
            _inapplicableIntents?.ReportClean(name, HeldOutField);
        }
    }

    private void NoteObservedUnsupportedType(string type)
    {
        bool first;
        lock (_gate)
        {
            // HashSet.Add returns true only the first time, so each unsupported type is logged
            // once.
            first = _observedUnsupportedTypes.Add(type);
        }
        if (first)
        {
            _log?.Invoke("[apply] observing DSL entity type '" + type
                + "': this add-in builds no Revit element for it, so entities of that type are left alone");
        }
    }

    /// <summary>
    /// The parse walk is memoised per snapshot key. It runs outside the gate, and ModelWalkCount
    /// counts only walks that actually ran.
    /// </summary>
    private IReadOnlyList<ForwardTranslator.DroppedEntity> DroppedAtParseForPass(SnapshotKey key, ModelSnapshot model)
    {
        lock (_gate)
        {
            if (_parseDropMemo is { } memo && memo.Item2 != null && memo.Item1 == key)
            {
                return memo.Item2;
            }
        }
        IReadOnlyList<ForwardTranslator.DroppedEntity> dropped = ForwardTranslator.NamedEntitiesDroppedAtParse(model);
        lock (_gate)
        {
            ModelWalkCount++;
            _parseDropMemo = (key, dropped);
        }
        return dropped;
    }

    private bool IsBoundName(string name)
    {
        lock (_gate)
        {
            return _applied.ContainsKey(name);
        }
    }

    private void ReportUnusableBoundaries(ModelSnapshot model)
    {
        foreach ((string name, string detail) in ForwardTranslator.SketchesWithUnusableBoundary(model))
        {
            _inapplicableIntents?.Report(UnusableBoundaryInapplicableIntent.For(name, detail));
        }
    }

    private void ReportUnmappedCoverings(ModelSnapshot model)
    {
        IReadOnlyList<string> coverings = ForwardTranslator.CoveringsWithNoRevitElement(model);
        // When flooring support is off, bound flooring elements are added to the untranslated
        // coverings. The combined names are deduplicated and sorted ordinally.
        if (!FlooringCoveringSupport.Enabled)
        {
            var names = new HashSet<string>(coverings, StringComparer.Ordinal);
            lock (_gate)
            {
                names.UnionWith(_applied.Values
                    .Where(bound => FlooringCoveringSupport.IsFlooring(bound.Command))
                    .Select(bound => bound.Command.SourceName));
            }
            coverings = names.Order(StringComparer.Ordinal).ToList();
        }
        // With no coverings left, the combined "coverings" finding is cleared rather than
        // reported.
        if (coverings.Count == 0)
        {
            _inapplicableIntents?.ReportClean("coverings", HeldOutField);
            return;
        }
        _inapplicableIntents?.Report(UnmappedCoveringInapplicableIntent.For(coverings));
    }

    private void ClearMissingFamilyIfAny(IElementCommand command)
    {
        // Only commands that LoadableFamilyInapplicableIntent maps to a family kind clear that
        // family's missing-family finding.
        if (LoadableFamilyInapplicableIntent.ForCommand(command) is { } familyKind)
        {
            _inapplicableIntents?.ReportClean(LoadableFamilyInapplicableIntent.ElementFor(familyKind), "family_loaded");
        }
    }

    // --- Rollback ------------------------------------------------------------
    /// <summary>
    /// Capture the bindings and their bookkeeping now; the returned action puts them back.
    /// </summary>
    public Action CaptureRollback()
    {
        // The arrays are filled now, so changes made to the dictionaries after capture do not
        // reach them. Only the collections copied here, and the cursor, are put back.
        lock (_gate)
        {
            KeyValuePair<string, BoundElement>[] bindings = _applied.ToArray();
            KeyValuePair<string, (long, string)>[] claims = _reverseAdopt.ToArray();
            KeyValuePair<string, RefusedDelete>[] deleteReceipts = _refusedDeleteBindings.ToArray();
            KeyValuePair<string, LastWriteVerdict>[] verdicts = _divergedVerdicts.ToArray();
            string[] unjudged = _divergedUnjudged.ToArray();
            int coordinatedCursor = _coordinatedComponentCursor;
            long coordinatedCursorVersion = _coordinatedCursorVersion;
            CoordinatedPlan coordinatedPlan = _coordinatedPlan;
            return () =>
            {
                lock (_gate)
                {
                    _batchEvidence = null;
                    _wallRuns = null;
                    // The cursor is restored only if the plan object and cursor version are
                    // unchanged since capture. Otherwise it restarts at 0, for example after
                    // ReleaseWhatFreedRootsHeldLocked bumped the version.
                    _coordinatedComponentCursor = ReferenceEquals(coordinatedPlan, _coordinatedPlan)
                        && coordinatedCursorVersion == _coordinatedCursorVersion
                            ? coordinatedCursor
                            : 0;
                    // This runs before _applied is cleared, so it checks the current bindings. A
                    // captured claim is re-added only if it is missing now and the name is still
                    // bound to the same element id. Existing claims are not touched.
                    foreach (KeyValuePair<string, (long, string)> claim in claims)
                    {
                        if (!_reverseAdopt.ContainsKey(claim.Key)
                            && _applied.TryGetValue(claim.Key, out BoundElement? bound)
                            && bound.ElementId == claim.Value.Item1)
                        {
                            _reverseAdopt[claim.Key] = claim.Value;
                        }
                    }
                    // The element-name index is rebuilt from the captured bindings so it matches
                    // _applied again.
                    _applied.Clear();
                    _boundNamesByElement.Clear();
                    foreach ((string name, BoundElement binding) in bindings)
                    {
                        _applied.Add(name, binding);
                        AddElementNameLocked(name, binding);
                    }
                    RestoreDeleteFindingReceiptsLocked(deleteReceipts);
                    _divergedVerdicts.Clear();
                    foreach ((string name, LastWriteVerdict verdict) in verdicts)
                    {
                        _divergedVerdicts.Add(name, verdict);
                    }
                    _divergedUnjudged.Clear();
                    _divergedUnjudged.UnionWith(unjudged);
                    // The bound-set version is bumped, and the per-pass element id set is dropped.
                    _boundSetVersion++;
                    _boundElementIdsThisPass = null;
                }
            };
        }
    }
}
