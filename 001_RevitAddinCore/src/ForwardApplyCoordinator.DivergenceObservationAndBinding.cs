/*
 * Keeps the bindings between design names and live Revit elements, judges bindings whose baseline
 * is unknown ("diverged") against evidence of the last write, and takes in model snapshots.
 * Observe refuses disconnected, foreign or quarantined snapshots, notices new content by its base
 * hash and reports whether a forward pass has work. Bind and WriteBindingLocked keep _applied and
 * the element-to-names index in step, and put unknown-baseline names into the unjudged queue.
 * JudgeDivergedBindings drains that queue through RecordDivergedVerdict. Every shared collection
 * is guarded by _gate, while evidence callbacks, stamp reads and logging run outside it.
 */
using System.Collections;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// Moves the designer's approved changes onto a host's live model.
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Takes the due names under the lock, then judges them one by one outside it until the
    /// deadline runs out. Returns true only when the caller says a human change awaits the drain
    /// and at least one stored verdict is RevitShowsLastWrite.
    /// </summary>
    public bool JudgeDivergedBindings(PassDeadline deadline, bool humanChangeAwaitsTheDrain)
    {
        string[] due;
        lock (_gate)
        {
            _divergedWritesWaitForTheDrain = humanChangeAwaitsTheDrain;
            // Names whose delivered post is still waiting for a snapshot that shows it are
            // skipped. If no snapshot has been observed, both branch and revision are null.
            var awaitingTheirSnapshot = _deliveredDivergedPosts.Held(_latest?.BranchId, _latest?.ContentRevision, null);
            var heldDeletes = HeldDeleteNamesLocked();
            due = _divergedUnjudged
                .Where(name => !awaitingTheirSnapshot.Contains(name) && !heldDeletes.Contains(name))
                .ToArray();
        }

        bool postsAwaitTheReverseRead = false;
        foreach (var name in due)
        {
            // Names left over when the deadline expires stay in _divergedUnjudged, because only
            // RecordDivergedVerdict removes them, so the next call picks them up.
            if (deadline.Expired(_clock.Now)) break;
            if (TryGetBoundElementId(name) is { } elementId)
            {
                // With no evidence callback the evidence falls back to NoLastWrite, which lands in
                // the default branch of RecordDivergedVerdict and never asks for a reverse
                // reconcile.
                var evidence = LastWriteEvidenceOf?.Invoke(name, elementId) ?? LastWriteEvidence.NoLastWrite;
                // The |= keeps the flag once set. A name counts only when its binding stays held
                // (true from RecordDivergedVerdict) and its evidence says the reverse read posts.
                postsAwaitTheReverseRead |= RecordDivergedVerdict(name, elementId, evidence, false) && evidence.ReverseReadPosts;
            }
        }
        // Raised at most once per call, after every judgment, and outside the lock.
        if (postsAwaitTheReverseRead) RequestReverseReconcile?.Invoke(ReverseReconcileReason.General);

        lock (_gate)
            return humanChangeAwaitsTheDrain && _divergedVerdicts.ContainsValue(LastWriteVerdict.RevitShowsLastWrite);
    }

    /// <summary>
    /// Called when a person's edit to some fields of a bound element is queued. It turns the
    /// binding into an UnknownBaselineCommand whose origin is the person's post, and marks it
    /// ChangedSinceLastWrite. Returns false when the name is not bound to that element in the
    /// active document.
    /// </summary>
    public bool HoldForQueuedHumanFields(string name, long elementId, IReadOnlyCollection<string> fields)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(fields);
        lock (_gate)
        {
            if (!_applied.TryGetValue(name, out var binding)
                || binding.ElementId != elementId
                || DocumentMismatch(binding.DocumentKey, _activeDocumentKey))
                return false;

            if (binding.Command is not UnknownBaselineCommand)
            {
                // The known command is kept only when the list is non-empty and no element command
                // carries any of its fields. With a kept command, a later RevitShowsLastWrite
                // verdict can restore the binding to it.
                bool retain = fields.Count > 0 && fields.All(FieldsNoElementCommandCarries.Contains);
                // Readback frames and LastWriteBeforeAPersonsPost are taken from the last written
                // command, so later judgments compare against what was written before the post.
                WriteBindingLocked(name, binding with
                {
                    Command = new UnknownBaselineCommand(name, binding.Command.Kind, CommandFingerprint.Compute(binding.FingerprintedCommand), retain ? binding.Command : null)
                    {
                        RailingReadbackFrame = RailingReadback.PathFrame(binding.LastWritten as CreateRailingCommand),
                        WallOpeningReadbackFrame = WallOpeningReadback.Frame(binding.LastWritten),
                        RoofReadbackEdges = binding.LastWritten as CreateRoofCommand,
                        Origin = DivergenceOrigin.PersonsPost,
                        LastWriteBeforeAPersonsPost = binding.LastWritten,
                    },
                });
            }
            else if (binding.Command is UnknownBaselineCommand diverged)
            {
                // All() is true on an empty list, so an empty field list never drops a retained
                // command. One field that an element command carries drops it.
                bool dropRetained = diverged.Retained is not null && !fields.All(FieldsNoElementCommandCarries.Contains);
                // An earlier LastWriteBeforeAPersonsPost is kept. If there is none and a command
                // was retained, the held-back record is used, falling back to the retained command
                // itself.
                var held = diverged with
                {
                    Retained = dropRetained ? null : diverged.Retained,
                    Origin = DivergenceOrigin.PersonsPost,
                    LastWriteBeforeAPersonsPost = diverged.LastWriteBeforeAPersonsPost
                        ?? (diverged.Retained is null ? null : binding.HeldBack?.Record ?? diverged.Retained),
                };
                // Dropping the retained command goes through WriteBindingLocked. A change of
                // origin only, with the element id unchanged, rewrites _applied in place and bumps
                // the version. An equal record skips both.
                if (dropRetained)
                    WriteBindingLocked(name, binding with { Command = held });
                else if (held != diverged)
                {
                    _applied[name] = binding with { Command = held };
                    _boundSetVersion++;
                }
            }

            // Removing the name from the unjudged queue keeps JudgeDivergedBindings off it until
            // DivergedPostConcluded, NewestPostDidNotLand or ReleaseDivergedHoldsLocked queues it
            // again.
            DestructiveHolds.PersonsEditQueued(name, fields);
            _divergedUnjudged.Remove(name);
            _divergedVerdicts[name] = LastWriteVerdict.ChangedSinceLastWrite;
            return true;
        }
    }

    /// <summary>
    /// The judgment made by the reverse drain. Because byTheReverseRead is true, a verdict equal to
    /// the stored one is ignored and nothing is logged.
    /// </summary>
    public void JudgedByTheReverseRead(string name, long elementId, LastWriteEvidence evidence)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(evidence);
        RecordDivergedVerdict(name, elementId, evidence, true);
    }

    /// <summary>
    /// Keeps the order of the given keys and returns only those whose stored verdict is
    /// ChangedSinceLastWrite.
    /// </summary>
    public IReadOnlyList<string> DivergedKeysHeldForAPersonsEdit(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        lock (_gate)
            return keys.Where(key => _divergedVerdicts.GetValueOrDefault(key) == LastWriteVerdict.ChangedSinceLastWrite).ToArray();
    }

    /// <summary>
    /// Acts only when the conclusion is the enum's default value. The lost-record tracking is
    /// cleared even when the name has stopped being diverged.
    /// </summary>
    public void DivergedPostConcluded(string key, HumanEditConclusion outcome)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(outcome);
        if (outcome.Conclusion != default) return;
        lock (_gate)
        {
            _divergedRecordsLostBehindAPostInFlight.Remove(key);
            // A post with no receipt leaves the stored verdict alone.
            if (!IsDivergedBindingLocked(key) || outcome.Receipt is null) return;
            _divergedVerdicts.Remove(key);
            _divergedUnjudged.Add(key);
            // Holding the delivered post makes JudgeDivergedBindings skip the name for as long as
            // Held reports it for the latest snapshot. Re-queueing it above lets it be judged once
            // that hold lifts.
            _deliveredDivergedPosts.Hold(key);
            _deliveredDivergedPosts.Conclude(key, outcome);
        }
    }

    public void NewestPostDidNotLand(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        lock (_gate)
        {
            // Acts only on a name flagged as lost behind a post in its latest judgment that is
            // still diverged. Remove() returns false for any other name, so nothing is queued.
            if (!_divergedRecordsLostBehindAPostInFlight.Remove(key) || !IsDivergedBindingLocked(key)) return;
            _divergedVerdicts.Remove(key);
            _divergedUnjudged.Add(key);
        }
        _log?.Invoke("[apply] diverged '" + key + "': the person's post it was held for did not land, so the record Lanlafen AI's write lost behind it is no record; the next judgment holds it with the HIGH finding");
    }

    /// <summary>
    /// Returns true when the binding stays held for a person's post: its last-write record was lost
    /// behind a post, or it changed since the last write. Returns false when the name is not a
    /// diverged binding of that element, when a reverse read repeats the stored verdict, for
    /// RevitShowsLastWrite, and for any other verdict.
    /// </summary>
    private bool RecordDivergedVerdict(string name, long elementId, LastWriteEvidence evidence, bool byTheReverseRead)
    {
        string kind;
        DivergenceOrigin origin;
        bool backInLockstep = false;
        bool lostBehindAPost;
        LastWriteVerdict verdict;
        lock (_gate)
        {
            if (!_applied.TryGetValue(name, out var binding)
                || binding.Command is not UnknownBaselineCommand diverged
                || binding.ElementId != elementId)
                return false;

            kind = diverged.Kind;
            origin = diverged.Origin;
            // A record lost behind a post in flight overrides the evidence and forces
            // ChangedSinceLastWrite.
            lostBehindAPost = TrackRecordLostBehindAPostLocked(name, evidence);
            verdict = lostBehindAPost ? LastWriteVerdict.ChangedSinceLastWrite : evidence.Verdict;
            // Only the reverse drain skips repeats. The forward pass re-records and logs every
            // time.
            if (byTheReverseRead && _divergedVerdicts.TryGetValue(name, out var previous) && previous == verdict)
                return false;

            _divergedUnjudged.Remove(name);
            _divergedVerdicts[name] = verdict;
            // With a retained command, RevitShowsLastWrite puts that command back as the binding
            // and drops the verdict. Without one, the verdict stays stored, which
            // ReleaseDivergedHoldsLocked keeps and JudgeDivergedBindings' return value reads.
            if (verdict == LastWriteVerdict.RevitShowsLastWrite && diverged.Retained is { } retained)
            {
                WriteBindingLocked(name, binding with { Command = retained });
                _divergedVerdicts.Remove(name);
                backInLockstep = true;
            }
            // Only a divergence that came from a person's post releases its destructive hold when
            // Revit shows the write.
            if (verdict == LastWriteVerdict.RevitShowsLastWrite && origin == DivergenceOrigin.PersonsPost)
                DestructiveHolds.PersonsEditAbsorbed(name, elementId);
        }

        // The message is built after the lock is released, from values copied inside it.
        var when = byTheReverseRead ? "by the reverse drain before it posts" : "before the forward pass writes";
        var heading = $"[apply] diverged {kind} '{name}' (element {elementId}), judged {when}";
        if (lostBehindAPost)
        {
            _log?.Invoke(heading + ": a Lanlafen AI write dropped the record of its last write while a person's post of this element is in flight; held for that post, nothing posted, and judged again once the design shows it");
            return true;
        }

        switch (verdict)
        {
            case LastWriteVerdict.RevitShowsLastWrite:
                _log?.Invoke(heading + ": " + RevitShowsLastWriteBecause(origin, backInLockstep));
                return false;
            case LastWriteVerdict.ChangedSinceLastWrite:
                _log?.Invoke(heading + ": "
                    + (evidence.ChangedFields.Count > 0
                        ? "a person changed " + string.Join(", ", evidence.ChangedFields.Select(field => field.Field))
                        : "Lanlafen AI cannot tell who changed it")
                    + (evidence.FieldsNoLongerRead.Count > 0
                        ? "; Revit no longer shows " + string.Join(", ", evidence.FieldsNoLongerRead) + " as Lanlafen AI last wrote them"
                        : string.Empty)
                    + "; held, the fields a post can carry are posted, and it is judged again once the design shows them");
                // Fields Revit no longer shows as last written are also reported as an
                // inapplicable intent.
                if (evidence.FieldsNoLongerRead.Count > 0)
                    _inapplicableIntents?.Report(FieldsNoLongerReadInapplicableIntent(name, kind, evidence.FieldsNoLongerRead));
                return true;
            // Any other verdict, NoLastWrite among them, is reported as inapplicable. It returns
            // false, so no reverse reconcile is requested for it.
            default:
                _log?.Invoke(heading + ": no record of Lanlafen AI's last write to compare against; neither written nor posted (a Revit edit to it is not posted either), held, and judged again at the next design change");
                _inapplicableIntents?.Report(NoLastWriteInapplicableIntent(name, kind));
                return false;
        }
    }

    /// <summary>
    /// The origin picks the first clause and backInLockstep picks the ending. For example,
    /// PersonsPost with true reads "...the design now holds; the binding takes that last write
    /// back...".
    /// </summary>
    internal static string RevitShowsLastWriteBecause(DivergenceOrigin origin, bool backInLockstep)
    {
        string because = origin switch
        {
            DivergenceOrigin.PersonsPost => "Revit shows the person's posted change, which the design now holds",
            DivergenceOrigin.PendingDeleteReintroduced => "Revit still shows Lanlafen AI's last write, and the design brings back this element whose delete was pending",
            _ => "Revit still shows Lanlafen AI's last write, so the design changed while Revit was closed",
        };
        if (!backInLockstep) return because + "; it is written with every gate moving, and nothing is posted";
        return because + "; the binding takes that last write back, the design is compared against it, and nothing is posted";
    }

    /// <summary>
    /// Rewritten on every judgment: evidence without the flag clears the name. NewestPostDidNotLand
    /// therefore acts only on names flagged by their latest judgment.
    /// </summary>
    private bool TrackRecordLostBehindAPostLocked(string name, LastWriteEvidence evidence)
    {
        if (!evidence.RecordLostBehindAPostInFlight)
        {
            _divergedRecordsLostBehindAPostInFlight.Remove(name);
            return false;
        }
        _divergedRecordsLostBehindAPostInFlight.Add(name);
        return true;
    }

    /// <summary>
    /// Every verdict other than RevitShowsLastWrite goes back to the unjudged queue. The ToArray
    /// copy is needed because the loop removes entries from the dictionary it reads.
    /// </summary>
    private void ReleaseDivergedHoldsLocked()
    {
        foreach (var name in _divergedVerdicts
                     .Where(verdict => verdict.Value != LastWriteVerdict.RevitShowsLastWrite)
                     .Select(verdict => verdict.Key)
                     .ToArray())
        {
            _divergedVerdicts.Remove(name);
            _divergedUnjudged.Add(name);
        }
    }

    /// <summary>
    /// Unjudged names are cleared along with the verdicts, so a diverged binding is judged again
    /// only after something queues it, such as Bind.
    /// </summary>
    private void ForgetDivergedJudgmentsLocked()
    {
        DestructiveHolds.ForgetDue();
        _divergedVerdicts.Clear();
        _divergedUnjudged.Clear();
        _deliveredDivergedPosts.ClearDelivered();
    }

    /// <summary>The content identity the machine cannot turn into this model, or <c>null</c>
    /// while it believes it can. Remembered so the same content is not retried and
    /// reported again every pass, and so a newer proposal can replace it.</summary>
    public string QuarantinedBaseHash { get { lock (_gate) return _quarantinedBaseHash; } }

    /// <summary>
    /// Read under the lock, like the other properties here.
    /// </summary>
    public string FreshDocumentReason { get { lock (_gate) return _freshDocumentReason; } }

    /// <summary>Snapshots turned away as SMALLER than the model this session last applied.
    /// Every one of them would otherwise have read as a mass delete.</summary>
    public int StaleSnapshotsRefused { get { lock (_gate) return _staleSnapshotsRefused; } }

    /// <summary>Snapshots refused because they belong to a project this model is not bound to.</summary>
    public int ForeignSnapshotsRefused { get { lock (_gate) return _foreignSnapshotsRefused; } }

    /// <summary>Snapshots refused because no living session assertion binds the live document.</summary>
    public int DisconnectedSnapshotsRefused { get { lock (_gate) return _disconnectedSnapshotsRefused; } }

    /// <summary>
    /// A null argument sets the set to null, which is not the same as an empty set. Otherwise the
    /// keys are copied with an ordinal comparer.
    /// </summary>
    public void SetOpenDocumentKeys(IEnumerable<string> openDocumentKeys)
    {
        lock (_gate)
        {
            _openDocumentKeys = openDocumentKeys is null
                ? null
                : new HashSet<string>(openDocumentKeys, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Returns whether a forward pass has work. A refused snapshot, a held seeding and a parked
    /// proposal each return false. Refused snapshots leave _latest unchanged, although their source
    /// revision is still recorded.
    /// </summary>
    private bool Observe(RevitAddin.Core.Wire.ModelSnapshot? model, bool waitForOpenPass)
    {
        ArgumentNullException.ThrowIfNull(model);
        ElementBindingIdentity.ValidateSnapshot(model);
        bool levelsMoved, rootFacts, modelGroupWork, sinceLastPass, parked;
        bool newDesign = false;
        bool supersededDeletesRetired = false;
        bool importNeedsReport, hasPendingWork;
        lock (_gate)
        {
            RecordSourceRevision(model);
            // The foreign-project check runs first, so the disconnected or foreign counter goes up
            // even when the content is also quarantined.
            if (RefuseForeignProject(model) || RefuseQuarantinedContent(model)
                || (waitForOpenPass && WaitForTheOpenPassLocked(model))) return false;
            LowerFreshDocumentBarrier(model);
            var levels = LevelKeys(model);
            // A snapshot with no levels never counts as moved. Levels {A, B} against a previous
            // {A} count as moved.
            levelsMoved = levels.Count > 0 && !levels.SetEquals(LevelKeys(_latest));
            rootFacts = !SameRootFacts(ProjectInformationCarriers.FromSnapshot(model), _latest);
            // The same instance, or an equal non-empty base hash, counts as old content. A
            // snapshot with an empty hash always counts as new.
            bool newContent = !ReferenceEquals(model, _latest) && !SameContentLocked(model);
            modelGroupWork = false;
            if (newContent)
            {
                modelGroupWork = ModelGroupWorkLocked(model);
                supersededDeletesRetired = ObserveNewDesignLocked(model);
                newDesign = true;
            }
            // _latest and its version move forward on every accepted snapshot, even when the
            // content is the same.
            _latest = model;
            RecordOutgoingIdentity(model);
            _latestVersion++;
            if (newContent) CleanCanceledHeldDoorRecreatesLocked(model);
            // Once _noNetChangePasses reaches the limit, ordinary pending work stops starting
            // passes. ObserveNewDesignLocked resets the count to 0.
            sinceLastPass = _noNetChangePasses < NoNetChangePassLimit;
            parked = CurrentProposalParkedLocked;
            importNeedsReport = _importObservationNeedsReport;
            // The snapshot is still recorded while the seeding hold is on. New content clears the
            // hold in ObserveNewDesignLocked before this check.
            if (_seedingHeld) return false;
        }

        // Reported outside the lock, and only for new content.
        if (newDesign) _inapplicableIntents?.ReportClean("forward-sync", "divergence");
        if (parked) return false;

        // HasPendingWork is evaluated only while under the no-net-change limit.
        hasPendingWork = sinceLastPass && HasPendingWork();
        if (newDesign && CountsEachNewDesign) PendingCount();

        // Pin, phase and identity-repair work, an import report and retired deletes start a pass
        // even past the no-net-change limit.
        return (sinceLastPass && (hasPendingWork || levelsMoved || rootFacts || modelGroupWork || MassDeleteQuestionPending))
            || HasPinWork() || HasPhaseWork() || HasIdentityRepairWork
            || importNeedsReport || supersededDeletesRetired;
    }

    /// <summary>
    /// A missing or empty hash never matches, so such snapshots are always treated as new content.
    /// </summary>
    private bool SameContentLocked(RevitAddin.Core.Wire.ModelSnapshot model)
        => _latest is not null
           && !string.IsNullOrEmpty(model.BaseHash)
           && string.Equals(model.BaseHash, _latest.BaseHash, StringComparison.Ordinal);

    /// <summary>
    /// Reports work when this snapshot or the previous named one had ModelGroupInstance entities,
    /// so the snapshot that removes the last group still starts a pass. Snapshots without named
    /// entities leave the remembered flag alone.
    /// </summary>
    private bool ModelGroupWorkLocked(RevitAddin.Core.Wire.ModelSnapshot model)
    {
        if (!model.HasNamedEntities()) return false;
        bool hasReceipts = model.Entities.Any(entity => entity.Type == "ModelGroupInstance");
        bool work = hasReceipts || _lastNamedSnapshotHadModelGroupReceipts;
        _lastNamedSnapshotHadModelGroupReceipts = hasReceipts;
        return work;
    }

    /// <summary>
    /// Runs once per new content. It resets the no-net-change count, bumps the snapshot generation,
    /// releases the seeding hold, and returns whether superseded deletes were retired.
    /// </summary>
    private bool ObserveNewDesignLocked(RevitAddin.Core.Wire.ModelSnapshot model)
    {
        IdentityRepairHost?.IdentityRepairs.ObserveDesign(model.Entities
            .Where(entity => !string.IsNullOrEmpty(entity.Name))
            .Select(entity => entity.Name)
            .ToHashSet(StringComparer.Ordinal));
        CleanStaleHeldOutInapplicableIntents(model);
        bool retired = RetireSupersededDeletesLocked(model);
        ReviveChangedSituationsLocked(model);
        _noNetChangePasses = 0;
        _snapshotGeneration++;
        QueueObservationReportsLocked(model);
        _seedingHeld = false;
        return retired;
    }

    /// <summary>
    /// A binding that refuses sync counts as disconnected. Otherwise the snapshot is refused only
    /// when both project ids are present and differ under ordinal comparison.
    /// </summary>
    private bool RefuseForeignProject(RevitAddin.Core.Wire.ModelSnapshot model)
    {
        if (_activeBinding.RefusesSync)
        {
            _disconnectedSnapshotsRefused++;
            return true;
        }
        string? boundProject = _activeBinding.BoundProjectId;
        if (boundProject is null
            || string.IsNullOrWhiteSpace(model.ProjectId)
            || string.Equals(model.ProjectId, boundProject, StringComparison.Ordinal))
            return false;
        _foreignSnapshotsRefused++;
        return true;
    }

    /// <summary>
    /// Moves a family binding from the deleted element to its replacement. Every guard must pass,
    /// and because || short-circuits, stamp is invoked last, under the lock, and only when all
    /// other checks hold.
    /// </summary>
    public bool ReplaceOwnedFamily(string documentKey, FamilyReplacement replacement, string uniqueId, BindingLedger ledger, Func<string, bool> stamp)
    {
        lock (_gate)
        {
            if (string.IsNullOrEmpty(uniqueId)
                || replacement.DeletedId == replacement.AddedId
                || !string.Equals(documentKey, _activeDocumentKey, StringComparison.Ordinal)
                || !_applied.TryGetValue(replacement.Identity.SourceName, out var binding)
                || binding.ElementId != replacement.DeletedId
                || binding.Command.Kind != "family"
                || string.IsNullOrEmpty(binding.UniqueId)
                || !string.Equals(binding.DocumentKey, documentKey, StringComparison.Ordinal)
                || ledger.IdentityForElement(replacement.DeletedId) != replacement.Identity
                || ledger.IdentityForElement(replacement.AddedId) is not null
                || ElementBindingIdentity.ForSnapshot(_latest, replacement.Identity.SourceName) != replacement.Identity
                || !string.Equals(_creator.TryGetUniqueId(replacement.AddedId), uniqueId, StringComparison.Ordinal)
                || !stamp.Invoke(binding.UniqueId))
            {
                return false;
            }
            // WriteBindingLocked re-indexes the name under the new element id. The ledger then
            // forgets the old element and records the new one.
            WriteBindingLocked(replacement.Identity.SourceName, binding with { ElementId = replacement.AddedId, UniqueId = uniqueId });
            ledger.Forget(replacement.DeletedId, replacement.Identity.ServerKey);
            ledger.RecordCreated(replacement.AddedId, replacement.Identity);
            HumanDeletes.CancelCaptured(replacement.DeletedId);
            return true;
        }
    }

    /// <summary>Whether some element the forward cycle holds a binding to sits in
    /// <paramref name="documentKey"/>, carrying its own Lanlafen AI Unique ID. This is
    /// evidence the statement rests on element identity — never a name alone.</summary>
    public bool OwnsLiveElement(string? documentKey, long elementId, string sourceName)
    {
        // The unique id is copied under the lock, and the staleness check runs outside it.
        string? uid;
        lock (_gate)
        {
            if (documentKey is null || !_applied.TryGetValue(sourceName, out var binding)
                || binding.ElementId != elementId
                || !string.Equals(binding.DocumentKey, documentKey, StringComparison.Ordinal))
                return false;
            uid = binding.UniqueId;
        }
        return !ProvablyStale(elementId, uid, documentKey, documentKey);
    }

    /// <summary>Whether ANY name in this cycle's own bookkeeping binds it to this live
    /// element in this document — the one judgment that needs no model name at all.
    /// Same evidence discipline as OwnsLiveElement: the Lanlafen AI Unique ID the stamp
    /// carries, never the element's label. The lowest name wins when more than one
    /// binds the element, so the choice does not depend on hash order.</summary>
    public bool OwnsLiveElement(string? documentKey, long elementId) => OwnedLiveName(documentKey, elementId) is not null;

    /// <summary>The lowest name this cycle's own bookkeeping binds to the element —
    /// the SAME choice OwnsLiveElement judges against, returned rather than
    /// judged. Callers that record a provenance class read THIS name, not a list's
    /// order and not a second bookkeeping's pick, so identical duplicated evidence
    /// cannot be labelled differently depending on where in the set a read began.</summary>
    public string? OwnedLiveName(string? documentKey, long elementId)
    {
        // Names are tried in ordinal order. Names whose binding has since moved to another element
        // or document are skipped. Only the first match is checked for staleness, so a stale
        // lowest name gives null rather than the next name.
        if (documentKey is null) return null;
        string? live = null;
        string? liveUid = null;
        lock (_gate)
        {
            if (_boundNamesByElement.TryGetValue((elementId, documentKey), out var names))
            {
                foreach (var name in names.Order(StringComparer.Ordinal))
                    if (_applied.TryGetValue(name, out var binding)
                        && binding.ElementId == elementId
                        && string.Equals(binding.DocumentKey, documentKey, StringComparison.Ordinal))
                    { live = name; liveUid = binding.UniqueId; break; }
            }
        }
        return live is not null && !ProvablyStale(elementId, liveUid, documentKey, documentKey) ? live : null;
    }

    /// <summary>The observer adopted a model that already carries design content that was
    /// not proposed. Until that content changes, hold every forward write.</summary>
    public void HoldSeedingUntilChange()
    { lock (_gate) _seedingHeld = true; }

    /// <summary>Opens the adopted-content hold. Returns whether a hold was open.</summary>
    public bool ReleaseSeedingHold()
    {
        // Returns the hold's previous state and always leaves it off.
        lock (_gate) { bool was = _seedingHeld; _seedingHeld = false; return was; }
    }

    /// <summary>
    /// The public entry always waits for the open pass.
    /// </summary>
    public bool Observe(RevitAddin.Core.Wire.ModelSnapshot? model) { return Observe(model, waitForOpenPass: true); }

    /// <summary>
    /// Rebinding the same element (same id, unique id and active document) keeps its adopted flag
    /// and accepted identity. A different element takes the accepted identity of retainedIdentity,
    /// or none.
    /// </summary>
    private void Bind(string name, long elementId, IElementCommand baseline, string uniqueId, bool adopted = false,
        HeldBack? heldBack = null, RevitAddin.Core.Wire.ModelSnapshot? identitySnapshot = null, BoundElement? retainedIdentity = null)
    {
        BoundElement binding;
        bool captureIdentity;
        lock (_gate)
        {
            _applied.TryGetValue(name, out var existing);
            bool sameElement = existing?.ElementId == elementId
                && existing.UniqueId == uniqueId
                && string.Equals(existing.DocumentKey, _activeDocumentKey, StringComparison.Ordinal);
            bool wasAdopted = adopted || (sameElement && existing!.Adopted);
            var snapshot = identitySnapshot ?? _latest;
            binding = new BoundElement(
                elementId,
                baseline,
                _activeDocumentKey,
                uniqueId,
                false,
                wasAdopted,
                heldBack,
                ElementBindingIdentity.UidForSnapshot(snapshot, name),
                snapshot?.ProjectId,
                sameElement ? existing!.AcceptedIdentity : retainedIdentity?.AcceptedIdentity);
            // The identity is read only for a new element with no retained identity and a known
            // baseline. The read happens after the lock is released, because it calls the host.
            captureIdentity = !sameElement && retainedIdentity is null && baseline is not UnknownBaselineCommand;
            WriteBindingLocked(name, binding);
            if (baseline is not UnknownBaselineCommand)
                NoteBindingForRoomsAwaitingBoundaryLocked(name, baseline);
            _heldBehindRoot.Remove(name);
            if (baseline is not UnknownBaselineCommand)
            {
                _refusedDeleteBindings.Remove(name);
                _inapplicableIntents?.ReportSuperseded(name, DeleteIntentField);
            }
            // An unknown baseline queues the name for judgment. A known baseline clears all
            // diverged tracking for it.
            _divergedVerdicts.Remove(name);
            if (baseline is UnknownBaselineCommand)
                _divergedUnjudged.Add(name);
            else
            {
                _divergedUnjudged.Remove(name);
                _divergedRecordsLostBehindAPostInFlight.Remove(name);
            }
        }
        if (captureIdentity) CaptureAcceptedIdentity(name, binding);
    }

    /// <summary>
    /// Checks, reads the stamp outside the lock, then checks again. ReferenceEquals leaves alone a
    /// binding replaced in between, or one whose document stopped being active.
    /// </summary>
    private void CaptureAcceptedIdentity(string name, BoundElement expected, IdentityStampTarget? confirmedWrite = null)
    {
        lock (_gate)
        {
            if (!_applied.TryGetValue(name, out var current)
                || !ReferenceEquals(current, expected)
                || !string.Equals(_activeDocumentKey, expected.DocumentKey, StringComparison.Ordinal))
                return;
        }
        var accepted = ReadAcceptedIdentity(expected.ElementId, expected.UniqueId, expected.DocumentKey);
        lock (_gate)
        {
            if (_applied.TryGetValue(name, out var current)
                && ReferenceEquals(current, expected)
                && string.Equals(_activeDocumentKey, expected.DocumentKey, StringComparison.Ordinal))
            {
                UpdateAcceptedIdentityLocked(name, current,
                    accepted is not null && confirmedWrite is not null
                        ? IdentityStampRepairs.AcceptedAfterWrite(confirmedWrite, accepted)
                        : accepted);
            }
        }
    }

    /// <summary>
    /// Returns an identity only when every name bound to the element has this native unique id and
    /// the same non-null accepted identity. Any mismatch, or no names at all, gives null.
    /// </summary>
    public IdentityStampValues? ReadAcceptedIdentityForWrite(string documentKey, long elementId, string nativeUniqueId)
    {
        if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(nativeUniqueId)) return null;
        lock (_gate)
        {
            if (!_boundNamesByElement.TryGetValue((elementId, documentKey), out var names)) return null;
            IdentityStampValues? accepted = null;
            foreach (var name in names)
            {
                if (!_applied.TryGetValue(name, out var binding)
                    || binding.UniqueId != nativeUniqueId
                    || binding.AcceptedIdentity is null)
                    return null;
                if (accepted is not null && accepted != binding.AcceptedIdentity) return null;
                accepted = binding.AcceptedIdentity;
            }
            return accepted;
        }
    }

    /// <summary>
    /// Only the Uid of an existing accepted identity changes. A binding with no accepted identity
    /// stays without one.
    /// </summary>
    public void ConfirmUidWrite(string documentKey, long elementId, string nativeUniqueId, string uid)
        => ConfirmCarrierWrite(documentKey, elementId, nativeUniqueId,
            accepted => accepted is null ? null : accepted with { Uid = uid });

    public void ConfirmIdentityWrite(string documentKey, long elementId, string nativeUniqueId, IdentityStampValues values)
        => ConfirmCarrierWrite(documentKey, elementId, nativeUniqueId, _ => values);

    /// <summary>
    /// Updates every name bound to the element whose native unique id matches, and leaves the rest
    /// untouched.
    /// </summary>
    private void ConfirmCarrierWrite(string documentKey, long elementId, string nativeUniqueId, Func<IdentityStampValues?, IdentityStampValues?> acceptedAfterWrite)
    {
        if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(nativeUniqueId)) return;
        lock (_gate)
        {
            if (!_boundNamesByElement.TryGetValue((elementId, documentKey), out var names)) return;
            foreach (var name in names.ToArray())
            {
                if (_applied.TryGetValue(name, out var binding) && binding.UniqueId == nativeUniqueId)
                    UpdateAcceptedIdentityLocked(name, binding, acceptedAfterWrite(binding.AcceptedIdentity));
            }
        }
    }

    /// <summary>
    /// _applied is rewritten in place without re-indexing, which is enough because the element id
    /// does not change.
    /// </summary>
    private void UpdateAcceptedIdentityLocked(string name, BoundElement binding, IdentityStampValues? values)
    {
        _applied[name] = binding with { AcceptedIdentity = values };
        _boundSetVersion++;
    }

    /// <summary>
    /// A stamp counts only when its unique id and document key both match the binding's.
    /// </summary>
    private IdentityStampValues? ReadAcceptedIdentity(long elementId, string? uniqueId, string? documentKey)
    {
        if (string.IsNullOrWhiteSpace(uniqueId) || string.IsNullOrWhiteSpace(documentKey)) return null;
        var stamp = IdentityRepairHost?.ReadIdentityStamp(elementId);
        if (stamp is null
            || !string.Equals(stamp.UniqueId, uniqueId, StringComparison.Ordinal)
            || !string.Equals(stamp.DocumentKey, documentKey, StringComparison.Ordinal))
            return null;
        return stamp.Values;
    }

    /// <summary>
    /// The old index entry is removed first, so a binding that moves to another element is not left
    /// indexed under its old id. Per-name defer, blocked and held-door state starts fresh.
    /// </summary>
    private void WriteBindingLocked(string name, BoundElement binding)
    {
        RemoveElementNameLocked(name);
        _applied[name] = binding;
        AddElementNameLocked(name, binding);
        _boundSetVersion++;
        _boundElementIdsThisPass?.Add(binding.ElementId);
        _deferAges.Remove(name);
        _blockedOnAuthoredValue.Remove(name);
        ForgetHeldDoor(name);
    }

    /// <summary>
    /// Rekeys by stable design uid only when the snapshot has a project id. Declared rekeys then
    /// apply only to bindings in the active document.
    /// </summary>
    private void RekeyBindingsLocked(RevitAddin.Core.Wire.ModelSnapshot? model)
    {
        if (model is null) return;
        if (!string.IsNullOrWhiteSpace(model.ProjectId)) RekeyByStableDesignUidLocked(model);
        foreach (var (from, to) in RemovalDeclarations.Rekeys(model, BoundKindLocked))
        {
            if (string.Equals(_applied[from].DocumentKey, _activeDocumentKey, StringComparison.Ordinal))
                RekeyBindingLocked(from, to, model);
        }
    }
}
