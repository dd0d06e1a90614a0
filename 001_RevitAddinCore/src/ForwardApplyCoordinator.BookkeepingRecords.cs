using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>Accepted material for one late stream creator; cleanup frees the accepted evidence
/// and the signature walk records acknowledgment.</summary>
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>A rail whose carrier died at the commit gate: the REVISION-12 rest shape created
    /// the rail as an unhosted earth point in the main transaction and had to retire it in a
    /// sibling and re-create on the next pass. An uncommanded DELETE facing that shape would run
    /// against a rail about to vanish; this record is the coordinator saying "wait, this delete
    /// is the loss path still in flight" until the re-create path reaches a valid result.</summary>
    private sealed record PendingRailRetirement(
        string Carrier,
        long CarrierId,
        string CarrierUniqueId,
        long RailId,
        string RailUniqueId);

    /// <summary>An uncommanded Revit DELETE the driver wrote under <c>Refused</c> and the next
    /// document signature attests discarded, plus what Revit reported at that time. Held rather
    /// than forgotten: Revit was seen to RESTORE the deleted element when the
    /// transaction rolled back, and forgetting the finding at rollback left a receipt that
    /// claimed a binding the document had already un-deleted. A black-highlight finding cited by
    /// the standalone summary only, with no durable marker on the element and nothing re-finding
    /// it after a reopen, is the finding that is not there.</summary>
    private sealed record RefusedDelete(BoundElement Receipt, InapplicableIntent Finding);

    /// <summary>What the import gate rejected: its descriptor reason and severity. The module
    /// receives the descriptor tree, never A1's observations, so its rejection rides to the gate
    /// through the coordinator (the module does
    /// not publish A1's ImportObservations). Bounded by the distinct finding pairs the gate can
    /// raise — a handful.</summary>
    private sealed record ImportObservation(string Reason, string Severity);

    /// <summary>The Levels the pass bound, with the moves the module reported refusing. Boundary
    /// holds close after the iteration that materialised them, so a pass's skipped move is
    /// recorded against the levels it actually bound.</summary>
    private sealed record LevelHolds(
        IReadOnlyList<LevelCandidate> DocumentLevels,
        IReadOnlyCollection<RefusedLevelMove> Refused)
    {
        /// <summary>
        /// Levels must match in order and count, but refused moves compare as sets, so their order
        /// and any repeats are ignored. Both sides rely on each element type's own equality.
        /// </summary>
        public bool Same(
            IReadOnlyList<LevelCandidate> documentLevels,
            IReadOnlyCollection<RefusedLevelMove> refused) =>
            DocumentLevels.SequenceEqual(documentLevels) && Refused.ToHashSet().SetEquals(refused);
    }

    /// <summary>The walk's memoisation identity: one ledger answer means deferrals rest on the
    /// same already-gated delivery. Greenfield types create from templates, and template file
    /// bytes are not in the identity.</summary>
    private readonly record struct WalkKey(
        long LatestVersion, long SnapshotGeneration, long BoundSetVersion, bool CreatesGated)
        : IEquatable<WalkKey>;

    /// <summary>Bookkeeping for a document this pass belongs to.</summary>
    private readonly record struct SnapshotKey(long LatestVersion, long SnapshotGeneration)
        : IEquatable<SnapshotKey>;

    /// <summary>
    /// Record equality compares ReachedCreateNames with the set's own Equals, not by its contents.
    /// Two contexts holding equal names in separate set instances are therefore equal only if that
    /// set type defines value equality. A null set never equals an empty one.
    /// </summary>
    internal readonly record struct PassEndContext(
        long PassGeneration,
        bool HasActiveDocument,
        bool CreatesGated,
        int CreatesReached,
        IReadOnlySet<string>? ReachedCreateNames = null)
        : IEquatable<PassEndContext>;

    private readonly partial record struct AbandonedDefer(IElementCommand Command, DeferStanding Standing)
        : IEquatable<AbandonedDefer>
    {
        /// <summary>
        /// Declaring these properties explicitly stops the compiler from generating them from the
        /// parameters. Without these initialisers, Command and Standing would never be assigned and
        /// would stay default.
        /// </summary>
        public IElementCommand Command { get; init; } = Command;
        public DeferStanding Standing { get; init; } = Standing;
    }
}
