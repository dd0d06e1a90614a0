using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Names currently reported under UncarriedSystemEvidence.Field, kept so they can be cleaned
    /// when the evidence disappears.
    /// </summary>
    private readonly HashSet<string> _reportedUncarriedSystemEvidence = new(StringComparer.Ordinal);

    private string BindingIdentityGapLocked()
    {
        if (RestampsOwedHereLocked())
        {
            return "Renamed native identities were not fully restamped in this batch.";
        }
        // An _applied entry whose key differs from its command's SourceName is a rename whose
        // baseline is still unfinished. Restamps are checked first; null means no gap.
        return _applied.Any(pair => pair.Value.Command.SourceName != pair.Key)
            ? "Renamed element baselines did not finish in this batch."
            : null;
    }

    private void QueueObservationReportsLocked(ModelSnapshot model)
    {
        // The caller records `latest` before invoking this report; arrival
        // itself queues work even when the imported-file name is unchanged.
        _importObservationNeedsReport |= ImportedObservationNamesLocked(model).Count > 0
            || _reportedImportObservations.Count > 0;
        _importObservationNeedsReport |= SourceBodyRefusalsLocked(model).Count > 0
            || _reportedSourceBodies.Count > 0;
        _importObservationNeedsReport |= MeshHoleHoldsLocked(model).Count > 0
            || _reportedMeshHoleHolds.Count > 0;
        _importObservationNeedsReport |= CurtainQualificationRefusalsLocked(model).Count > 0
            || _reportedCurtainQualifications.Count > 0;
    }

    // Hot path: per-pass model generation.
    private IReadOnlyDictionary<string, string> SourceBodyRefusalsLocked(ModelSnapshot model)
    {
        // The cache is keyed by snapshot reference, and the same dictionary instance is cleared
        // and refilled for each new snapshot, so a result held by a caller changes when another
        // snapshot is evaluated. A null model leaves the map empty and is cached as the current
        // snapshot.
        if (ReferenceEquals(model, _sourceBodySnapshot)) return _sourceBodyNames;
        _sourceBodyNames.Clear();
        if (model != null)
        {
            foreach (var entity in model.Entities)
            {
                if (string.IsNullOrWhiteSpace(entity.Name)) continue;
                var reason = SourceBodyRefusal(entity);
                if (reason != null) _sourceBodyNames[entity.Name] = reason;
            }
        }
        _sourceBodySnapshot = model;
        return _sourceBodyNames;
    }

    private static string SourceBodyRefusal(WireEntity entity)
    {
        // Types other than beam and member instances, or non-object data, are never refused here.
        if ((entity.Type != "BeamInstance" && entity.Type != "MemberInstance")
            || entity.Data.ValueKind != JsonValueKind.Object)
        { return null; }

        var hasBody = entity.Data.TryGetProperty("source_structural_body", out var body);
        var hasProfile = entity.Data.TryGetProperty("profile", out var profile)
            && profile.ValueKind != JsonValueKind.Null;
        if (!hasBody)
        {
            // Without a body, only an authored i_shape gets the strict decode. Other cases check
            // projected dimensions, where a missing one passes and a present one must be valid.
            if (hasProfile && WireJson.StringProperty(profile, "kind") == "i_shape")
                return StatedSectionRefusal(entity);

            return ProjectedSectionValid(entity.Data, required: false) ? null
                : "The rectangular section must have finite, positive width and depth.";
        }

        // A body value that is present but not a string, including JSON null, is invalid rather
        // than absent.
        if (body.ValueKind != JsonValueKind.String)
            return "Source body measurement is invalid.";

        var measurement = body.GetString();
        if (measurement == "unmeasured")
        {
            return "The source has no measured physical section; moving its axis does not establish one.";
        }
        if (measurement == "mesh")
        {
            return "The measured source mesh cannot be represented by this host's framing writer.";
        }
        if (measurement != "section")
            return "Source body measurement is invalid.";

        // Only members are checked. A present rotation must be an object whose "value" is a number
        // exactly 0; a missing value, a non-number or 1e-9 is refused.
        if (entity.Type == "MemberInstance"
            && entity.Data.TryGetProperty("cross_section_rotation", out var rotation)
            && (rotation.ValueKind != JsonValueKind.Object
                || !rotation.TryGetProperty("value", out var angle)
                || angle.ValueKind != JsonValueKind.Number
                || !angle.TryGetDouble(out var radians)
                || radians != 0))
            return "The source section rotation cannot be represented by this host's member writer.";
        // A profile that is present but JSON null counts as absent here, so both projected
        // dimensions become mandatory.
        if (!hasProfile)
        {
            // Projected dimensions must be present and finite/no-zero when no author-stated shape exists.
            return ProjectedSectionValid(entity.Data, required: true) ? null
                : "The rectangular section must have finite, positive width and depth.";
        }
        return StatedSectionRefusal(entity);
    }

    private static string StatedSectionRefusal(WireEntity entity)
    {
        // Use the same strict data decoder as data application: a dictionary
        // with the right type string but malformed profile/dimension fields is
        // an unrepresentable source, never a successful section carrier.
        var profile = ForwardTranslator.ReadEntityData(entity).Data switch
        {
            BeamInstance beam => beam.Profile,
            MemberInstance member => member.Profile,
            _ => null,
        };
        // Each guarded arm must precede its unguarded type arm, which catches that shape's invalid
        // dimensions. A null or unrecognised profile falls to the final arm.
        return profile switch
        {
            RectangularProfile rectangular when ValidSectionDimension(rectangular.Width)
                && ValidSectionDimension(rectangular.Depth) => null,
            RectangularProfile => "The rectangular section must have finite, positive width and depth.",
            IShapeProfile iShape when ISectionDimensions.FromProfile(iShape) != null => null,
            IShapeProfile => "The I-section must have valid flange and web dimensions.",
            _ => "The authored source section shape cannot be represented by this host's framing writer.",
        };
    }

    private static bool ProjectedSectionValid(JsonElement data, bool required)
    {
        foreach (var property in new[] { "cross_section_width", "cross_section_depth" })
        {
            if (!data.TryGetProperty(property, out var value))
            {
                if (required)
                    return false;
                continue;
            }

            // TryGetDouble fails for numbers that do not fit a double, which refuses the section
            // as well.
            if (value.ValueKind != JsonValueKind.Number
                || !value.TryGetDouble(out var projected)
                || !ValidSectionDimension(projected))
                return false;
        }
        return true;
    }

    /// <summary>
    /// NaN and both infinities fail, as do 0 and negatives; 0.3 passes.
    /// </summary>
    private static bool ValidSectionDimension(double value) => double.IsFinite(value) && value > 0;

    private void ReportSourceBodyRefusals(ModelSnapshot model)
    {
        lock (_gate)
        {
            // A superseded snapshot neither reports nor cleans anything.
            if (!IsLatestLocked(model))
            {
                return;
            }
            var current = SourceBodyRefusalsLocked(model);
            // Refusals that no longer hold are cleaned before current ones are re-reported.
            // ToArray snapshots the set so it can be modified in the loop.
            foreach (var stale in _reportedSourceBodies.Except(current.Keys).ToArray())
            {
                _inapplicableIntents?.ReportClean(stale, "source_body");
                _reportedSourceBodies.Remove(stale);
            }
            // Every current refusal is reported again on each call, not only new ones.
            foreach (var (target, reason) in current)
            {
                _inapplicableIntents?.Report(new InapplicableIntent(target,
                    "source_body",
                    "apply this object's physical section in Revit",
                    "source geometry and native element preserved; geometry write held",
                    $"{reason} Supply a section this host can represent before applying the geometry.",
                    "high"));
                _reportedSourceBodies.Add(target);
            }
        }
    }

    // The terminal pass boundary's strike waiver would let one unsatisfiable
    // apply repeat forever: a wasted pass is "no change", and the model hash
    // is unchanged. A deadline-cut pass attempted nothing and is not presumed
    // evidence of its own unchanged world from a tiny sample.
    private static bool HasChangedThisPass(bool guardStateChanged,
        IReadOnlyList<AppliedElement> applied)
        => guardStateChanged || applied.Any(e => e.Op != ApplyOp.Unchanged);

    /// <summary>
    /// The strike is waived only when nothing was attempted and the deadline expired, pin work is
    /// pending, or no work remains.
    /// </summary>
    private bool NoNetChangeStrikeWaived(bool attemptedAny, bool deadlineExpired, bool pinWorkPending)
        => !attemptedAny && (deadlineExpired || pinWorkPending || !HasPendingWork());

    internal bool PassExhaustedCheck(
        CancellationToken token, PassDeadline passDeadline, bool guardStateChanged,
        IReadOnlyList<AppliedElement> applied, string nextKind = null)
    {
        // Cancellation and an expired deadline end the pass before input or budget are considered.
        if (token.IsCancellationRequested || passDeadline.Expired(_clock.Now))
        {
            return true;
        }

        if (_inputPending != null
            && InputYieldPolicy.ShouldYield(_inputPending.UserInputWaiting(),
                HasChangedThisPass(guardStateChanged, applied)))
        {
            return true;
        }

        // A spent per-pass budget stops the walk; remaining work re-arms via
        // the standing trigger instead of deferring inside a transaction.
        return nextKind != null && !_elementCost.ShouldStart(
            nextKind, passDeadline.RemainingMilliseconds(_clock.Now),
            HasChangedThisPass(guardStateChanged, applied));
    }

    private void RecordPassOutcome(int appliedCount, bool changed, TimeSpan elapsed)
    {
        lock (_gate)
        {
            _lastPassOutcome = new PassOutcome(appliedCount, changed, _noNetChangePasses, elapsed);
            // While a mass-delete hold stands, its finding is kept; the outcome is recorded either
            // way.
            if (_massDeleteHold != null)
            {
                return;
            }
            _inapplicableIntents?.ReportClean("forward-sync", "mass_delete");
        }
    }

    private void ReconcileDivergenceFinding(int previousStrikes, int newStrikes)
    {
        // The stall finding is reported only when strikes cross from below 3 to 3 or more, for
        // example 2 to 3 but not 3 to 4. Any count below 3 cleans it.
        if (previousStrikes < NoNetChangePassLimit
            && newStrikes >= NoNetChangePassLimit)
        {
            _inapplicableIntents?.Report(DivergenceInapplicableIntent.Stalled(PendingCount(), NeverAttemptedCount()));
        }
        else if (newStrikes < NoNetChangePassLimit)
        {
            _inapplicableIntents?.ReportClean("forward-sync", "divergence");
        }
    }

    // A Defer that exhausted its period while entirely unsatisfiable still
    // gets its finding, logged the settled-action way (every earlier re-defer
    // was log-silent -- a thousand-cycle loop said nothing).
    private void HoldOutUnsatisfiableDefers(
        List<IElementCommand> transientDefers, long passGeneration,
        List<AppliedElement> applied)
    {
        // Each transient defer enters Unsatisfiable as HeldOut with element id 0.
        foreach (var command in transientDefers)
        {
            EnterStateWithFinding(command.SourceName, ElementState.Unsatisfiable, passGeneration,
                UnsatisfiableDeferInapplicableIntent(command.SourceName, command.Kind),
                new AppliedElement(command.SourceName, 0, command.Kind, ApplyOp.HeldOut, null),
                applied, command);
        }
    }

    private void HandleStaleBinding(
        string name, long elementId, IElementCommand target, UpdateOutcome outcome,
        string boundDocumentKey, string passDocumentKey, List<AppliedElement> applied)
    {
        // When the pass document is not confirmed, an open binding document keeps the binding
        // untouched. Only a closed one drops it.
        if (!DocumentConfirmed(boundDocumentKey, passDocumentKey))
        {
            if (!BindingDocumentClosed(boundDocumentKey))
            {
                // Attribution is neither healthy nor destroyed here.  Revit's
                // native binding remains the durable witness while its home
                // document is unavailable; never recreate on a different model.
                return;
            }
            lock (_gate) { UnbindLocked(name); }
            _inapplicableIntents?.ReportClean(name, KeptField);
            applied.Add(new AppliedElement(name, elementId, target.Kind,
                ApplyOp.UnboundMissing, null, RecreateReason: null, WillRecreate: true));
            return;
        }

        // A confirmed document that lacks the element drops the binding the same way as a closed
        // document.
        if (outcome == UpdateOutcome.ElementMissing)
        {
            lock (_gate) { UnbindLocked(name); }
            _inapplicableIntents?.ReportClean(name, KeptField);
            applied.Add(new AppliedElement(name, elementId, target.Kind, ApplyOp.UnboundMissing, null, RecreateReason: null, WillRecreate: true));
            return;
        }

        bool guardStateChanged;
        lock (_gate)
        {
            // A wrong-type element keeps its binding but is flagged, and the bound-set version
            // moves so readers of the bound set see the change.
            if (_applied.TryGetValue(name, out var stale))
            {
                _applied[name] = stale with { WrongTypeAnomaly = true };
                _boundSetVersion++;
            }

            var before = CurrentStateLocked(name);
            var transition = ElementLifecycleMachine.EnterDeviation(before, ElementState.Corrupt);
            _lifecycle[name] = transition.State;
            guardStateChanged = transition.GuardStateMoved;
        }
        // The finding is reported only when the guard state moved, so repeated wrong-type outcomes
        // do not report it again.
        if (guardStateChanged)
            _inapplicableIntents?.Report(StaleBindingInapplicableIntent(name, target.Kind, elementId));
        applied.Add(new AppliedElement(name, elementId, target.Kind,
            ApplyOp.WrongElementType, null,
            RecreateReason: null, WillRecreate: false));
    }

    // Report every absorbed name while its carrier is still unapplied — including
    // pass-guard skips, which can be consecutive. The set union makes each
    // complete report idempotent; no pass needs every report to succeed.
    private void ReportAbsorbedBehind(string carrierName, IElementCommand carrier)
    {
        if (carrier == null)
        {
            return;
        }
        var absorbed = ForwardTranslator.AbsorbedElements(carrier);
        if (absorbed.Count == 0 || _inapplicableIntents == null)
        {
            return;
        }
        lock (_gate)
        {
            // Once the carrier is applied, its absorbed elements are no longer reported as held
            // behind it.
            if (_applied.ContainsKey(carrierName))
            {
                return;
            }
            if (!_absorbedReported.TryGetValue(carrierName, out var merged))
            {
                merged = [];
                _absorbedReported[carrierName] = merged;
            }
            foreach (var e in absorbed)
            {
                // The merged list accumulates every name ever reported for this carrier,
                // deduplicated ordinally, so later cleaning reaches all of them.
                if (!merged.Contains(e.SourceName, StringComparer.Ordinal)) merged.Add(e.SourceName);
            }
        }
        foreach (var e in absorbed)
        {
            _inapplicableIntents.Report(AgedDeferInapplicableIntent.RidingALostCarrier(
                e.SourceName, e.Kind, carrierName));
        }
    }

    private void ClearAbsorbedFindings(string carrierName)
    {
        List<string> names;
        lock (_gate)
        {
            // Removal happens under _gate; the cleaning reports run after it is released.
            if (!_absorbedReported.Remove(carrierName, out names)) return;
        }
        CleanEach(names);
    }

    // For callers already holding _gate: remove and CLEAN while still holding,
    // so a concurrent report on the same name can never be erased afterward.
    private void ClearAbsorbedFindingsLocked(string carrierName)
    {
        if (_absorbedReported.Remove(carrierName, out var names)) CleanEach(names);
    }

    private void CleanEach(List<string> names)
    {
        foreach (var name in names)
        {
            _inapplicableIntents?.ReportClean(name, HeldOutField);
        }
    }

    /// <summary>
    /// With no lifecycle entry, a bound name reads as Applied and any other name as Pending.
    /// </summary>
    private ElementState CurrentStateLocked(string name) =>
        _lifecycle.TryGetValue(name, out var state)
            ? state
            : (_applied.ContainsKey(name) ? ElementState.Applied : ElementState.Pending);

    private void NoteAuthoredValueBlock(string name, bool blocked)
    {
        lock (_gate)
        {
            if (blocked) _blockedOnAuthoredValue.Add(name);
            else _blockedOnAuthoredValue.Remove(name);
        }
    }

    // A genuinely new model invalidates holds derived from the prior model's
    // parameters; every transient state is reset. _applied (successful
    // bindings) is unaffected, and the strike counter deliberately survives
    // so a persistent failure loop still escalates instead of being reset.
    private void ResetLifecycleLocked()
    {
        // Each held name's HeldOutField finding is cleaned before _heldBehindRoot is cleared,
        // because once the map is empty those names are no longer known and their findings could
        // never be cleaned.
        _lifecycle.Clear();
        foreach (var name in _heldBehindRoot.Keys)
        {
            _inapplicableIntents?.ReportClean(name, HeldOutField);
        }
        _heldBehindRoot.Clear();
        _coordinatedPlan = null;
        _refusals.Clear();
        _refusedByRevit.Clear();
        _deferAges.Clear();
        _massDeleteHold = null;
        _inapplicableIntents?.ReportClean("forward-sync", "mass_delete");
        _blockedOnAuthoredValue.Clear();
        ReleaseDivergedHoldsLocked();
    }

    private void RecordRefusedSituationLocked(string name, string hostName)
    {
        // The fingerprint is computed against _latest, not the snapshot of the pass being walked.
        var fingerprint = RefusalFingerprint.Compute(RefusalIndexLocked(_latest), name, hostName);
        // A fingerprint that changed since the standing skip (a qualifying
        // native property edit) is new evidence and earns one fresh settle-wake.
        var spent = _refusals.TryGetValue(name, out var prior)
            && prior.SettleWakeSpent
            && string.Equals(prior.Fingerprint, fingerprint, StringComparison.Ordinal);
        // The settle wake stays spent only when the prior entry was spent and its fingerprint is
        // ordinal-equal to the new one; any fingerprint change resets it to unspent.
        _refusals[name] = new RefusedSituation(fingerprint, hostName, spent);
    }

    private IReadOnlyDictionary<string, WireEntity> RefusalIndexLocked(ModelSnapshot snapshot)
    {
        // A single-entry cache keyed by snapshot reference; RefusalIndexBuildCount counts each
        // rebuild.
        if (_refusalIndex is { } cached && ReferenceEquals(cached.Item1, snapshot))
        {
            return cached.Item2;
        }
        var index = RefusalFingerprint.IndexByName(snapshot);
        _refusalIndex = (snapshot, index);
        RefusalIndexBuildCount++;
        return index;
    }

    // A pass boundary: context that provably moved underneath a standing
    // skip re-qualifies it BEFORE the walk, not after -- the walk consults
    // the authoritative criterion (IsStanding), so a vetoed supplier or a
    // relabeled carrier retries on this very pass instead of waiting a tick.
    private void ReviveChangedSituationsLocked(ModelSnapshot incoming)
    {
        // Standing skips must be collected before ResetLifecycleLocked, which clears _refusals;
        // after the reset there would be nothing left to carry over.
        var standing = new List<KeyValuePair<string, RefusedSituation>>();
        if (_refusals.Count > 0)
        {
            var byName = RefusalIndexLocked(incoming);
            standing = LiveRefusalsLocked().Where(kv =>
                    SituationHolds(byName, kv.Key, kv.Value.Fingerprint, kv.Value.HostName))
                .ToList();
        }
        ResetLifecycleLocked();
        // Skips whose situation still holds stay refused across the reset.
        foreach (var (name, entry) in standing)
        {
            _lifecycle[name] = ElementState.Refused;
            _refusals[name] = entry;
        }
    }

    public bool ReviveVetoedGrid(string documentKey, long elementId, string uniqueId)
    {
        lock (_gate)
        {
            if (!_boundNamesByElement.TryGetValue((elementId, documentKey), out var names))
                return false;
            var revived = false;
            foreach (var name in names)
            {
                // Every name in _boundNamesByElement is expected to have an _applied entry; the
                // indexer throws if one is absent.
                var bound = _applied[name];
                if (bound.Command is CreateGridCommand
                    && bound.UniqueId == uniqueId
                    && _lifecycle.TryGetValue(name, out var state)
                    && ElementLifecycleMachine.RevivedByNativeUnpin(state))
                {
                    _lifecycle.Remove(name);
                    revived = true;
                }
            }
            // A revival resets the no-net-change strike count so the revived work is not stalled
            // by earlier strikes.
            if (revived) _noNetChangePasses = 0;
            return revived;
        }
    }

    /// <summary>
    /// Settle-waits expire once per standing skip per
    /// fingerprint. Returns true when
    /// any skip was revived so the caller arms a pass.
    /// </summary>
    public bool ReviveRefusedOnceSettled()
    {
        var armed = false;
        lock (_gate)
        {
            foreach (var kv in LiveRefusalsLocked().ToList())
            {
                var name = kv.Key;
                var entry = kv.Value;
                // Each standing skip is woken once. Its _refusals entry is kept with the flag set,
                // so re-recording the same fingerprint keeps it spent.
                if (entry.SettleWakeSpent)
                {
                    continue;
                }
                _lifecycle.Remove(name);
                _refusals[name] = entry with { SettleWakeSpent = true };
                armed = true;
            }
            if (armed) _noNetChangePasses = 0;
        }
        if (armed)
        {
            _inapplicableIntents?.ReportClean("forward-sync", "divergence");
        }
        return armed;
    }

    public bool ReattemptSuspendedForInput()
    {
        bool armed;
        lock (_gate)
        {
            // Names blocked on an authored value or held behind a root are not revived by input.
            var suspended = _lifecycle
                .Where(kv => ElementLifecycleMachine.RevivedByFamilyLoad(kv.Value))
                .Select(kv => kv.Key)
                .Where(name => !_blockedOnAuthoredValue.Contains(name)
                    && !_heldBehindRoot.ContainsKey(name))
                .ToList();
            foreach (var name in suspended)
            {
                _lifecycle.Remove(name);
                _deferAges.Remove(name);
            }
            // The same hand releases a review-blocked failed rebind: editing a
            // value may be the person's route around the rejected type.
            armed = suspended.Count > 0 || ForgetFailedLibraryRebindsLocked();
            if (armed) _noNetChangePasses = 0;
        }
        if (armed)
        {
            _inapplicableIntents?.ReportClean("forward-sync", "divergence");
        }
        // Returns whether work is pending at all, not whether anything was revived here.
        return HasPendingWork();
    }

    // A finding is a claim about elements in the CURRENT snapshot. Once the
    // snapshot removes them, the claim describes deleted carriers.
    // Remove stale followUp findings whose element vanished from the incoming
    // snapshot.
    private void CleanStaleHeldOutInapplicableIntents(ModelSnapshot incoming)
    {
        // Structural short-circuit BEFORE any name extraction: a cycle that
        // ends with an empty card set must not pay a full-model unique-name
        // scan just to learn it has nothing to clean.
        var any = _lifecycle.Count > 0 || _parseDropReported.Count > 0
            || _heldForDoorFamily.Count > 0;
        // Without a finding sink nothing is pruned, including the parse-drop and held-door sets.
        if (!any || _inapplicableIntents == null) return;
        var entityNames = new HashSet<string>(
            incoming.Entities.Select(e => e.Name ?? string.Empty).Where(n => !string.IsNullOrWhiteSpace(n)),
            StringComparer.Ordinal);
        CleanDeletedParseDropsLocked(entityNames);
        CleanDeletedAbsorbedLocked(entityNames);
        foreach (var name in _heldForDoorFamily.Keys.Where(name => !entityNames.Contains(name)).ToList())
        {
            ForgetHeldDoor(name);
        }

        foreach (var (name, state) in _lifecycle)
        {
            if (ElementLifecycleMachine.CarriesHeldOutFieldFinding(state) && !_applied.ContainsKey(name))
            {
                // Fan-out names are kept while their parent entity still exists.
                if (!entityNames.Contains(FanOutKey.ParentOf(name) ?? name))
                {
                    _inapplicableIntents.ReportClean(name, HeldOutField);
                    ClearAbsorbedFindingsLocked(name);
                }
            }
        }
    }

    // A held door whose element is already bound stops being held once the
    // incoming pass no longer updates it.
    private void CleanCanceledHeldDoorRecreatesLocked(ModelSnapshot incoming)
    {
        // Only held doors that are already bound are candidates; unbound held doors are left
        // alone.
        var boundHeld = _heldForDoorFamily.Keys.Where(_applied.ContainsKey).ToList();
        if (boundHeld.Count == 0)
        {
            return;
        }
        var boundCommands = _applied.ToDictionary(
            entry => entry.Key, entry => entry.Value.Command, StringComparer.Ordinal);
        var changingNames = new HashSet<string>(
            ElementsToUpdateForPass(
                    CurrentWalkKeyLocked(DocumentMismatch(_homeDocumentKey, _activeDocumentKey)),
                    incoming, boundCommands)
                .Select(update => update.Item1),
            StringComparer.Ordinal);
        foreach (var name in boundHeld.Where(name => !changingNames.Contains(name)))
        {
            ForgetHeldDoor(name);
        }
    }

    private void CleanDeletedAbsorbedLocked(HashSet<string> incomingNames)
    {
        foreach (var carrierName in _absorbedReported.Keys.ToList())
        {
            var carrierGone = !incomingNames.Contains(carrierName);
            var reported = _absorbedReported[carrierName];
            // If the carrier is gone, every name reported for it is cleaned. Otherwise only
            // vanished absorbed names are: reported [a, b] with b gone cleans b and keeps [a].
            var gone = carrierGone
                ? reported
                : reported.Where(name => !incomingNames.Contains(name)).ToList();
            if (gone.Count == 0) continue;
            CleanEach(gone);
            if (carrierGone || gone.Count == reported.Count)
            {
                _absorbedReported.Remove(carrierName);
            }
            else
            {
                _absorbedReported[carrierName] = reported.Except(gone, StringComparer.Ordinal).ToList();
            }
        }
    }

    private void CleanDeletedParseDropsLocked(HashSet<string> incomingNames)
    {
        foreach (var name in _parseDropReported.Where(name => !incomingNames.Contains(name)).ToList())
        {
            _parseDropReported.Remove(name);
            _inapplicableIntents?.ReportClean(name, HeldOutField);
        }
    }

    private void ReportUncarriedSystemEvidence(ModelSnapshot model)
    {
        ModelSnapshot previous;
        lock (_gate) { previous = _systemEvidenceSnapshot; }
        // Computation runs without the lock; the evidence maps are written and cleared under _gate.
        var current = ReferenceEquals(model, previous) ? null : UncarriedSystemEvidence.Of(model);
        lock (_gate)
        {
            if (current != null)
            {
                _systemEvidence = current;
                _systemEvidenceSnapshot = model;
            }
            // Names absent from the current evidence are cleaned before current entries are
            // processed.
            foreach (var name in _reportedUncarriedSystemEvidence
                .Where(name => !_systemEvidence.ContainsKey(name)).ToArray())
            {
                _inapplicableIntents?.ReportClean(name, UncarriedSystemEvidence.Field);
                _reportedUncarriedSystemEvidence.Remove(name);
            }
            foreach (var (name, intent) in _systemEvidence)
            {
                // A null intent marks the name as explicitly clean.
                if (intent is null)
                {
                    _inapplicableIntents?.ReportClean(name, UncarriedSystemEvidence.Field);
                    _reportedUncarriedSystemEvidence.Remove(name);
                }
                else
                {
                    _inapplicableIntents?.Report(intent);
                    _reportedUncarriedSystemEvidence.Add(name);
                }
            }
            return;
        }
    }
}
