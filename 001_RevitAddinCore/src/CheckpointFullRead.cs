using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The service's decision inputs for one merged Revit batch.
/// <para>
/// These are the host's own observations only — its own transaction names,
/// the entries' own names, this service's ledgers.
/// </para>
/// </summary>
public sealed record CheckpointBatchFacts(
    bool PriorExists,
    bool PriorOwesFullRead,
    bool TouchesKnown,
    bool OutsideChange,
    bool RemovedPreexisting,
    int BlockerCount,
    int PendingChangeCount,
    bool PendingRemoval,
    bool Scoped = false,
    bool NeverSettles = false,
    bool DeferCompletionRead = false)
{
    /// <summary>First evidence that this document + branch has an accepted checkpoint.</summary>
    public bool PriorExists { get; init; } = PriorExists;

    /// <summary>
    /// The prior checkpoint still owes a full completion read, as its
    /// manifest says.
    /// </summary>
    public bool PriorOwesFullRead { get; init; } = PriorOwesFullRead;

    /// <summary>
    /// Whether the watcher's change set since the accepted checkpoint is
    /// known. False before any accepted checkpoint.
    /// </summary>
    public bool TouchesKnown { get; init; } = TouchesKnown;

    /// <summary>
    /// Forces a whole read unless the task never settles, and rules out the targeted read with
    /// blockers.
    /// </summary>
    public bool OutsideChange { get; init; } = OutsideChange;

    /// <summary>A removed element that existed before this batch — the one removal that must become a full read rather than vanishing silently.</summary>
    public bool RemovedPreexisting { get; init; } = RemovedPreexisting;

    public int BlockerCount { get; init; } = BlockerCount;

    public int PendingChangeCount { get; init; } = PendingChangeCount;

    public bool PendingRemoval { get; init; } = PendingRemoval;

    public bool Scoped { get; init; } = Scoped;

    public bool NeverSettles { get; init; } = NeverSettles;

    /// <summary>
    /// Matters only when PendingChangeCount is zero.
    /// </summary>
    public bool DeferCompletionRead { get; init; } = DeferCompletionRead;
}

/// <summary>The batch-level read target, before scoping and confirmation settlement.</summary>
public sealed record CheckpointReadPlan(
    CheckpointReadMode Mode,
    bool OwesFullRead,
    bool BlockersCountAsTouched,
    string? EveryEntryReason)
{
    public CheckpointReadMode Mode { get; init; } = Mode;

    public bool OwesFullRead { get; init; } = OwesFullRead;

    /// <summary>
    /// A blocker is a closure, not post-batch truth. Count its refs as
    /// touched only when no current model change can absorb them.
    /// </summary>
    public bool BlockersCountAsTouched { get; init; } = BlockersCountAsTouched;

    /// <summary>
    /// Null for targeted plans and for the every-entry read that blockers force.
    /// </summary>
    public string? EveryEntryReason { get; init; } = EveryEntryReason;
}

/// <summary>
/// When the next task is a whole-document read, and when it may settle it
/// (§7.4, §7.1).
/// <para>
/// The decision is made from what the batch can be seen to touch, and only
/// from direct reads of committed Revit state and this engine's own journal.
/// </para>
/// </summary>
public static class CheckpointFullRead
{
    public static CheckpointReadPlan ForBatch(CheckpointBatchFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var plan = Plan(facts);
        // && binds tighter than ||. A task that never settles always owes a full read, and a
        // scoped batch carries forward a debt the prior checkpoint still owes.
        return facts.NeverSettles
               || facts.Scoped && facts.PriorOwesFullRead
               ? plan with { OwesFullRead = true }
               : plan;
    }

    /// <summary>
    /// Whether a task's settlement is due after a save: the stored outcome
    /// owes a full read and the task is not one that never settles (§7.1).
    /// </summary>
    public static bool SettleDueAfterSave(bool storedOwes, bool neverSettles = false) =>
        storedOwes && !neverSettles;

    /// <summary>
    /// Whether the decision at the sync's end is a settle (§7.4): a read is
    /// owed, no work remains, the task may settle and no coordinator pass
    /// is still open.
    /// </summary>
    public static bool SettleDueAtTheSyncsEnd(bool owes, bool workRemains, bool neverSettles, string? passGap) =>
        owes && !workRemains && !neverSettles && passGap is null;

    /// <summary>
    /// Whether the document's current acceptance renews the stored one
    /// (§7.4): a full read is owed and the stored checkpoint is not the
    /// accepted design.
    /// </summary>
    public static bool ReacceptanceDue(bool owesFullRead, bool sameAcceptedDesign) =>
        owesFullRead && !sameAcceptedDesign;

    /// <summary>
    /// Whether the design is the one the stored checkpoint accepted: the same
    /// base and, when the design names one, the same operation.
    /// </summary>
    public static bool IsTheAcceptedDesign(AcceptedCheckpointOutcome stored, ModelSnapshot design)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(design);
        // A design that names no operation matches on the base hash alone.
        return stored.AcceptedBaseHash == design.BaseHash
               && (design.OperationId is null || design.OperationId == stored.OperationId);
    }

    /// <summary>
    /// Why an accepted settle may not write its checkpoint, or null when it
    /// may (§7.4).
    /// </summary>
    public static string? SettleRefusal(
        bool sameDocumentAndBranch,
        bool sameAcceptedDesign,
        string? coordinatorGap,
        bool operationOpen,
        bool humanEditsUnread,
        bool changesKnown = true) =>
        !sameDocumentAndBranch
            ? "the stored checkpoint is not this document's and branch's"
            : !sameAcceptedDesign
                ? "the stored checkpoint is not the latest accepted design"
                : !changesKnown
                    ? "this session has not recorded a checkpoint yet; its first batch reads every entry"
                    : coordinatorGap ?? (operationOpen
                        ? "a Revit operation is open"
                        : (humanEditsUnread ? "a person's change has not been read yet" : null));

    private static CheckpointReadPlan Plan(CheckpointBatchFacts facts)
    {
        // These checks run in this order, so the first failing fact names the reason every entry
        // is read.
        if (!facts.TouchesKnown)
            return EveryEntry("what changed since the last checkpoint is unknown");
        if (!facts.PriorExists)
            return EveryEntry("no prior checkpoint of this scope");
        if (facts.RemovedPreexisting)
            return EveryEntry("the batch removed an element that existed before it");
        // Never true for a task that never settles. Otherwise a whole read is needed when nothing
        // is pending and the completion read is not deferred, on a pending removal, or on an
        // outside change.
        var movementNeedsWholeRead =
            !facts.NeverSettles
            && (facts.PendingChangeCount == 0 && !facts.DeferCompletionRead
                || facts.PendingRemoval || facts.OutsideChange);

        if (facts.BlockerCount > 0)
        {
            // OutsideChange is tested again so it also keeps a never-settling task off the
            // targeted path. A targeted read with blockers owes a full read and counts blocker
            // refs as touched. A scoped batch with blockers reads every entry, with no reason
            // given.
            return !(facts.OutsideChange || movementNeedsWholeRead)
                   && !facts.Scoped
                ? new CheckpointReadPlan(CheckpointReadMode.Targeted, true, true, null)
                : EveryEntry();
        }

        // A targeted read passes on whatever full read the prior checkpoint still owed.
        return facts.PriorOwesFullRead && movementNeedsWholeRead
            ? EveryEntry("a full read was owed")
            : new CheckpointReadPlan(CheckpointReadMode.Targeted, facts.PriorOwesFullRead, false, null);
    }

    /// <summary>
    /// A whole-document read owes nothing further itself, though ForBatch may still set
    /// OwesFullRead.
    /// </summary>
    private static CheckpointReadPlan EveryEntry(string? reason = null) =>
        new(CheckpointReadMode.EveryEntry, false, false, reason);
}
