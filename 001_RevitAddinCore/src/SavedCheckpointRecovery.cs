/*
 * Drives recovery of native Revit changes saved against an accepted checkpoint. The delta is built
 * once, and each call to Next either answers with a gate, asks the caller to Submit, or asks it to
 * adopt a model that already reflects the changes. After Submit, the caller runs Prepare, then
 * BeginSubmission, then Submitted. Prepare needs the model captured by BeforeSubmit,
 * BeginSubmission needs the precondition stored by Prepare, and BeginSubmission sets Enqueued.
 * Conclude stores the outbox conclusion through a volatile write, and later Next calls judge it in
 * AfterEnqueue. Once a gate is settled into Final, Next returns that gate unchanged.
 */
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>Forward-seeds one atomically accepted native checkpoint exactly once.</summary>
public sealed class SavedCheckpointRecovery
{
    public const string UnsettledPriorIncarnationReason =
        "A prior native incarnation has an unsettled recovery operation. Resolve that existing operation before recovering again; no new retry identity was created.";
    public const string UnreadableCheckpointReason = "The saved checkpoint is unreadable; review its native evidence.";
    public const string NativeChangesArrivedReason =
        "Native changes arrived during saved-checkpoint recovery. Review and requalify the current native state before forward seeding.";
    public const string NoServerModelReason = "Read the current project model before reconciling the saved native delta.";
    public const string OperationRefusedReason =
        "The saved recovery operation was refused or its outcome is uncertain. Preserve the native state and resolve that operation; no new retry identity was generated.";
    public const string AwaitingReceiptReason =
        "Saved native changes remain protected until the existing recovery operation has a receipt and a matching model represents every recovered effect.";
    public const string ModelNotAcceptedBaseReason =
        "The project model is on another branch, before the saved checkpoint's revision, or at that revision with another source. Preserve the native changes and review or recompute recovery; no new operation was generated.";
    public const string NoMatchingSessionReason =
        "Connect this Revit document to its matching project to reconcile the saved native changes.";
    public const string ProjectBindingMismatchReason = "The native project binding does not match the saved recovery project.";
    public const string MissingNativeElementReason =
        "A measured native recovery element is no longer available.";
    public const string EmptyBatchReason =
        "Recovery reported native changes without a representable human edit batch.";
    public const string NoLastWriteRecordReason =
        "A recovered element carries no readable record of Lanlafen AI's last write, so posting its saved change would leave the reverse sync to post Revit's other values as the person's. Preserve the native state and review it.";
    public const string EnqueueFailedReason =
        "The saved native recovery operation could not be prepared. Preserve the native state and review the failure; do not create a replacement retry.";
    public const string QueuedReason =
        "Saved native changes were queued once against the current design revision; forward seeding waits for their receipt and matching model effects.";
    public const string OutcomesUnlistedReason =
        "The server answered the saved recovery without listing every item it did not take, so which of the person's changes the design holds is unknown. Preserve the native state and review it.";
    public const string StructuralChangeNotTakenReason =
        "The server did not take a recovered deletion or addition, so Revit and the design disagree about which elements exist. Preserve the native state and review it.";
    public const string RequiresReviewPrefix = "Saved native recovery requires review: ";
    public const string UnreadableOpeningOriginReason =
        "The saved wall opening origin has no trusted authored/native pair. Preserve its native geometry and review the opening origin.";
    /// <summary>
    /// A shared Hold gate with that reason; it is not marked Settled here and carries no
    /// checkpoint.
    /// </summary>
    public static readonly SavedRecoveryGate UnsettledPriorIncarnation = new(
        SavedRecoveryStatus.Hold, UnsettledPriorIncarnationReason);

    private readonly string _projectId;
    private readonly long _nativeRevision;
    /// <summary>
    /// The plan's State and Reason decide early settlement, and its Distrusted and Deleted entries
    /// are published on every gate built by Gate.
    /// </summary>
    private readonly AcceptedCheckpointRecovery _plan;
    /// <summary>
    /// Maps native unique ids to element ids. Prepare refuses when a changed entry has no mapping,
    /// and afterwards indexes the map directly.
    /// </summary>
    private readonly IReadOnlyDictionary<string, long> _nativeElementIds;
    private readonly IReadOnlyList<SavedCheckpointAddition> _additions;
    /// <summary>
    /// Used only by the first delta creation, then cleared.
    /// </summary>
    private Func<NativeCheckpointEntry, WallOpeningOriginEvidence?>? _openingOriginEvidence;
    /// <summary>
    /// Written by Conclude and read by AfterEnqueue through Volatile, so the two may run on
    /// different threads.
    /// </summary>
    private HumanEditConclusion? _conclusion;
    /// <summary>
    /// The server model captured when BeforeSubmit chooses Submit; Prepare builds its precondition
    /// from it.
    /// </summary>
    private Wire.ModelSnapshot? _target;
    /// <summary>
    /// Set only when Prepare succeeds; BeginSubmission throws without it.
    /// </summary>
    private Wire.SavedCheckpointPrecondition? _precondition;
    /// <summary>
    /// Source names of changed entries the server did not take, filled on adoption and folded into
    /// DistrustedSourceNames.
    /// </summary>
    private IReadOnlyList<string> _notTaken = Array.Empty<string>();

    public SavedCheckpointRecovery(
        string incarnation,
        long nativeRevision,
        string projectId,
        AcceptedCheckpoint checkpoint,
        AcceptedCheckpointRecovery plan,
        IReadOnlyDictionary<string, long> nativeElementIds,
        IReadOnlyList<SavedCheckpointAddition> additions,
        Func<NativeCheckpointEntry, WallOpeningOriginEvidence?>? openingOriginEvidence = null)
    {
        // Only incarnation and plan are null-checked; the other arguments are stored as given.
        ArgumentNullException.ThrowIfNull(incarnation);
        ArgumentNullException.ThrowIfNull(plan);
        Incarnation = incarnation;
        _nativeRevision = nativeRevision;
        _projectId = projectId;
        Checkpoint = checkpoint;
        _plan = plan;
        _nativeElementIds = nativeElementIds;
        _additions = additions;
        _openingOriginEvidence = openingOriginEvidence;
    }

    public string Incarnation { get; }
    public AcceptedCheckpoint? Checkpoint { get; }
    public SavedCheckpointDelta? Delta { get; private set; }
    public SavedRecoveryGate? Final { get; private set; }
    public bool Enqueued { get; private set; }

    /// <summary>True while another incarnation's unsettled outcome protects this one.</summary>
    public bool Blocks(string incarnation) => Incarnation != incarnation && Enqueued && Final?.Status != SavedRecoveryStatus.Ready;

    /// <summary>Server keys Lanlafen marked owned whose native elements no longer exist.</summary>
    public IEnumerable<string> MissingOwnedServerKeys(Func<string, bool> nativeElementExists)
    {
        ArgumentNullException.ThrowIfNull(nativeElementExists);
        // With no checkpoint the inventory is empty, so no keys result. The query is lazy, so
        // nativeElementExists runs during enumeration, not here.
        return (Checkpoint?.Inventory ?? Array.Empty<NativeCheckpointEntry>())
            .Where(accepted => accepted.Owned && !nativeElementExists(accepted.NativeUniqueId))
            .Select(accepted => accepted.ServerKey);
    }

    /// <summary>Settles recovery that has no readable checkpoint from already-loaded startup proof.</summary>
    public void SettleWithoutCheckpoint(
        bool checkpointSchemaPresent,
        Func<string> missingCheckpointRefusal)
    {
        ArgumentNullException.ThrowIfNull(missingCheckpointRefusal);
        // A retired plan has no refusal and settles Ready. Otherwise a present schema uses the
        // plan's reason, or the unreadable reason when that is null. Only when the schema is
        // absent is missingCheckpointRefusal called.
        var refusal = _plan.State != CheckpointRecoveryState.Retired
            ? checkpointSchemaPresent ? _plan.Reason ?? UnreadableCheckpointReason : missingCheckpointRefusal()
            : null;
        // Storing the settled gate in Final makes every later Next return it immediately.
        Final = new SavedRecoveryGate(refusal is null ? SavedRecoveryStatus.Ready : SavedRecoveryStatus.Hold, refusal)
        { Settled = true };
    }

    /// <summary>Classifies one complete owned native snapshot once.</summary>
    public SavedRecoveryStep Next(long currentNativeRevision, Wire.ModelSnapshot? serverModel)
    {
        // A settled gate is final; no further classification happens.
        if (Final is { } finalGate) return Answer(finalGate);
        // An empty plan settles Ready without building a delta.
        if (_plan.State is CheckpointRecoveryState.Empty) return Answer(Settle(SavedRecoveryStatus.Ready));
        if (Delta is null)
        {
            // The evidence delegate is cleared even if Create throws; Delta then stays null and a
            // later call creates it without evidence.
            try
            {
                Delta = SavedCheckpointDelta.Create(
                    Checkpoint!, _plan, _additions, _openingOriginEvidence);
            }
            finally
            {
                _openingOriginEvidence = null;
            }
        }
        if (Delta.Reason is { } refusal)
        {
            // Settle has already stored a gate without the held ids. The copy with
            // HoldNativeUniqueIds and PersonMayAccept replaces it as Final, so callers see the
            // full hold.
            // A refusal the person may accept is Delayed: it waits for their acceptance (or the next
            // change), which the pane offers for it.
            var personMayAccept = Delta.AcceptableByPerson && Checkpoint is not null;
            var blockedGate = Settle(personMayAccept ? SavedRecoveryStatus.Delayed : SavedRecoveryStatus.Hold, refusal) with
            {
                HoldNativeUniqueIds = Delta.HoldNativeUniqueIds
            };
            blockedGate.PersonMayAccept = personMayAccept;
            Final = blockedGate;
            return Answer(blockedGate);
        }
        // Nothing to post settles Ready, even if the native revision has moved since the
        // checkpoint.
        if (Delta.PostsNothing) return Answer(Settle(SavedRecoveryStatus.Ready));
        // A native revision drift only matters once there is something to post, and it settles a
        // final Hold.
        if (currentNativeRevision != _nativeRevision) return Answer(Settle(SavedRecoveryStatus.Hold, NativeChangesArrivedReason));
        // Pending is not settled, so Final stays unset and the next call re-evaluates once a model
        // is read.
        if (serverModel is null) return Answer(Gate(SavedRecoveryStatus.Pending, NoServerModelReason));
        // Enqueued routes every call after BeginSubmission to judging the conclusion rather than
        // submitting again.
        return Enqueued ? AfterEnqueue(Delta, serverModel) : BeforeSubmit(Delta, serverModel);
    }

    /// <summary>Settles forward seeding because a same-checkpoint model already represents the recovery.</summary>
    public SavedRecoveryGate SettleReflected() => Settle(SavedRecoveryStatus.Ready);

    /// <summary>Reports that the matching model view has not been bound yet.</summary>
    public SavedRecoveryGate AwaitSession() => Gate(SavedRecoveryStatus.Pending, NoMatchingSessionReason);

    /// <summary>Builds the one stable, checkpoint-scoped operation.</summary>
    public SavedRecoverySubmission Prepare(
        string boundProjectId,
        ReverseReadBaseline baseline,
        ReverseLevelNames levelNames,
        Func<NativeCheckpointEntry, long, bool> loadLastWrite,
        string? documentIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(loadLastWrite);
        // A different bound project yields a settled Hold and no pass or precondition.
        if (boundProjectId != _projectId) return Refused(ProjectBindingMismatchReason);
        // _target exists only after Next returned Submit.
        var target = _target ?? throw new InvalidOperationException("Prepare follows a Submit step.");
        // ContentRevision must be present on the captured model; a null value throws here.
        var precondition = new Wire.SavedCheckpointPrecondition
        {
            BaseHash = target.BaseHash,
            BranchId = target.BranchId,
            ContentRevision = target.ContentRevision!.Value
        };
        // Every change is checked before anything is built, so one missing element or unreadable
        // last-write record refuses the whole operation and settles Final.
        foreach (var change in Delta!.Changes)
        {
            if (!_nativeElementIds.TryGetValue(change.Entry.NativeUniqueId, out var elementId))
                return Refused(MissingNativeElementReason);
            if (!loadLastWrite(change.Entry, elementId)) return Refused(NoLastWriteRecordReason);
        }
        // With no document identity, the opening-origin lookup yields null for each entry it is
        // asked about.
        Delta = SavedCheckpointOpeningOrigins.Project(Checkpoint!, Delta, entry =>
            documentIdentity is null
                ? null
                : baseline.WallOpeningOriginForReadback(documentIdentity, entry.ServerKey,
                    _nativeElementIds[entry.NativeUniqueId]));
        // Only a delta from an owed checkpoint is marked as a reopen difference.
        var pass = new HumanEditPass(baseline, null, levelNames)
        {
            Origin = Delta.FromOwedCheckpoint ? Wire.HumanEditBatchPayloadOrigin.ReopenDifference : null
        };
        // Changes, fields and deletions are ordered ordinally so the batch order is stable;
        // additions keep their given order.
        foreach (var changed in Delta.Changes.OrderBy(change => change.Entry.NativeUniqueId, StringComparer.Ordinal))
        {
            var elementId = _nativeElementIds[changed.Entry.NativeUniqueId];
            // Only fields that have a posted value are kept. measured carries the native value and
            // recorded the posted one: Height measured 3000 but posted 2800 gives 3000 in measured
            // and 2800 in recorded.
            var measured = changed.Fields
                .Where(field => changed.PostedFields.ContainsKey(field.Key))
                .OrderBy(field => field.Key, StringComparer.Ordinal)
                .Select(field => new ChangedField(changed.Entry.ServerKey, field.Key, field.Value, elementId))
                .ToArray();
            var recorded = measured
                .Select(field => field with { Value = changed.PostedFields[field.Field] })
                .ToArray();
            pass.AddMeasuredFieldOverrides(measured, recorded, elementId);
        }
        foreach (var entry in Delta.Deleted.OrderBy(entry => entry.ServerKey, StringComparer.Ordinal))
            pass.AddElementDeleted(entry.ServerKey);
        foreach (var addition in Delta.Additions) pass.AddElementAdded(addition.Spec, addition.Spec);
        // An empty pass is refused, preferring the opening-origin reason when any change had an
        // unreadable origin.
        if (pass.Items.Count == 0) return Refused(Delta.Changes.Any(change => change.OriginUnreadable)
            ? UnreadableOpeningOriginReason : EmptyBatchReason);
        // Stored only on success, which unlocks BeginSubmission.
        _precondition = precondition;
        return new SavedRecoverySubmission(null, pass, precondition);
    }

    /// <summary>Records the single transport attempt of the operation returned by <see cref="Prepare"/>.</summary>
    public string BeginSubmission(ReverseReadBaseline baseline, string documentKey,
        HumanEditPass pass)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(pass);
        var precondition = _precondition ?? throw new InvalidOperationException("BeginSubmission follows Prepare.");
        var ev = pass.BuildEvent();
        // The capture is reported with empty element id lists.
        baseline.HumanChangeCaptured(documentKey, Array.Empty<long>(), Array.Empty<long>());
        // Set before the operation id is computed and before Submitted reports the outbox result.
        // From here on, Next routes to AfterEnqueue and Blocks can be true.
        Enqueued = true;
        // The id is derived from the checkpoint and the built event with the stored precondition
        // attached.
        return SavedCheckpointRequest.OperationId(Checkpoint!,
            ev with { Payload = ev.Payload with { RecoveryPrecondition = precondition } });
    }

    /// <summary>Records whether the outbox accepted the one operation.</summary>
    public SavedRecoveryGate Submitted(bool queued) => queued
        ? Gate(SavedRecoveryStatus.Pending, QueuedReason)
        : Settle(SavedRecoveryStatus.Hold, EnqueueFailedReason);

    /// <summary>Records the authenticated outbox conclusion for this operation incarnation.</summary>
    public void Conclude(HumanEditConclusion conclusion) => Volatile.Write(ref _conclusion, conclusion);

    /// <summary>Publishes a settled recovery for a checkpoint that could not be adopted.</summary>
    public static SavedRecoveryGate Fail(SavedCheckpointRecovery? recovery, string message)
    {
        // Static, so it can publish a gate even when no recovery exists; the gate carries the
        // recovery's checkpoint or null.
        var gate = new SavedRecoveryGate(SavedRecoveryStatus.Hold, RequiresReviewPrefix + message, recovery?.Checkpoint)
        {
            Settled = true
        };
        // Assigning Final makes that recovery's Next return this gate from now on.
        if (recovery is not null) recovery.Final = gate;
        return gate;
    }

    private SavedRecoveryStep AfterEnqueue(SavedCheckpointDelta delta, Wire.ModelSnapshot serverModel)
    {
        var conclusion = Volatile.Read(ref _conclusion);
        // Only an Applied conclusion with a receipt can lead to adoption.
        if (conclusion is { Conclusion: SendConclusion.Applied, Receipt: { } receipt })
        {
            // An answer that omitted items it did not take cannot be matched to the person's
            // changes, so it settles Hold.
            if (conclusion.Applied?.ToldOmittedCount is > 0)
                return Answer(Settle(SavedRecoveryStatus.Hold, OutcomesUnlistedReason));
            // Every outcome element that was not Absorbed counts as not taken, compared ordinally.
            var notTaken = new HashSet<string>((conclusion.Applied?.Outcomes ?? Array.Empty<Wire.HumanEditResult>())
                .Where(result => result.Outcome is not Wire.HumanEditResultOutcome.Absorbed)
                .Select(result => result.Element), StringComparer.Ordinal);
            // Deleted entries with a not-taken name must still pass DeletionsAbsentFrom against
            // the model, and any not-taken addition name holds as well.
            if (!SavedCheckpointDelta.DeletionsAbsentFrom(serverModel,
                    [.. delta.Deleted.Where(entry => SavedCheckpointDelta.Names(entry).Any(notTaken.Contains))]) ||
                delta.Additions.Any(addition => notTaken.Contains(addition.Spec.Name)))
            {
                return Answer(Settle(SavedRecoveryStatus.Hold, StructuralChangeNotTakenReason));
            }
            if (delta.ReflectedBy(serverModel, receipt, notTaken))
            {
                // A reflected model still settles Hold when any change's opening origin was
                // unreadable.
                if (delta.Changes.Any(change => change.OriginUnreadable))
                    return Answer(Settle(SavedRecoveryStatus.Hold, UnreadableOpeningOriginReason));
                // Remembers which changed sources were not taken so later gates list them as
                // distrusted. Adoption returns without setting Final.
                _notTaken = delta.Changes
                    .Where(change => SavedCheckpointDelta.Names(change.Entry).Any(notTaken.Contains))
                    .Select(change => change.Entry.SourceName)
                    .ToArray()
                    .AsReadOnly();
                return new SavedRecoveryStep(SavedRecoveryAction.AdoptReflected);
            }
        }
        // No conclusion yet, or Applied but not yet reflected, keeps waiting unsettled. Any other
        // conclusion settles a final Hold.
        return Answer(conclusion is null || conclusion.Conclusion is SendConclusion.Applied
            ? Gate(SavedRecoveryStatus.Pending, AwaitingReceiptReason)
            : Settle(SavedRecoveryStatus.Hold, OperationRefusedReason));
    }

    private SavedRecoveryStep BeforeSubmit(SavedCheckpointDelta delta, Wire.ModelSnapshot serverModel)
    {
        // A model already holding the changes is adopted without submitting.
        if (delta.AlreadyReflectedBy(serverModel))
            return new SavedRecoveryStep(SavedRecoveryAction.AdoptReflected);
        // This Hold is not settled, so a later Next can retry against a newer model.
        if (!delta.MaySubmitAgainst(serverModel))
            return Answer(Gate(SavedRecoveryStatus.Hold, ModelNotAcceptedBaseReason));
        _target = serverModel;
        return new SavedRecoveryStep(SavedRecoveryAction.Submit);
    }

    /// <summary>
    /// A refusal always settles Final and carries neither pass nor precondition.
    /// </summary>
    private SavedRecoverySubmission Refused(string reason)
        => new(Settle(SavedRecoveryStatus.Hold, reason), null, null);

    /// <summary>
    /// Distrusted names are the distinct union of plan-distrusted sources, not-taken sources and
    /// unreadable-origin sources, or empty when all three are empty. Deleted native ids are
    /// published only on Ready gates whose plan has deletions.
    /// </summary>
    private SavedRecoveryGate Gate(SavedRecoveryStatus status, string? reason) => new(status, reason, Checkpoint)
    {
        DistrustedSourceNames = _plan.Distrusted.Count == 0 && _notTaken.Count == 0 &&
            Delta?.Changes.Any(change => change.OriginUnreadable) != true
            ? Array.Empty<string>()
            : _plan.Distrusted.Select(entry => entry.SourceName)
                .Concat(_notTaken).Concat(Delta?.Changes
                .Where(change => change.OriginUnreadable)
                .Select(change => change.Entry.SourceName) ?? Array.Empty<string>())
                .Distinct(StringComparer.Ordinal).ToArray().AsReadOnly(),
        ReflectedDeletedNativeUniqueIds = status is SavedRecoveryStatus.Ready && _plan.Deleted.Count > 0
            ? _plan.Deleted.Select(entry => entry.NativeUniqueId).ToArray().AsReadOnly()
            : Array.Empty<string>()
    };

    private SavedRecoveryGate Settle(SavedRecoveryStatus status, string? reason = null)
    {
        // Every settled gate also becomes Final.
        var gate = Gate(status, reason) with { Settled = true };
        return Final = gate;
    }

    /// <summary>
    /// Wraps a gate as an Answer step with no other action.
    /// </summary>
    private static SavedRecoveryStep Answer(SavedRecoveryGate gate)
        => new(SavedRecoveryAction.Answer, gate);
}
