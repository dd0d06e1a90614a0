/*
 * Builds a per-element record of whether a reconciled binding's persisted stamp agrees with the
 * server key. ForBinding looks up the element, checks the persisted baselines for a pending or
 * lagging stamp, and for rooms asks whether recovery needs judgment. When a binding written this
 * run has an unreadable stamp or a distrusted seed, it tells the coordinator to distrust the
 * seeded binding. Rooms also report recovery, their number and unplaced status to the coordinator
 * before the record is returned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

// How one element's persisted stamp reads now, relative to the server key.
internal readonly record struct PersistedStampLoad(
    long ElementId,
    string Key,
    bool InLockstep,
    bool LeftPending,
    bool StampLags = false
)
{
    internal static PersistedStampLoad ForBinding(
        Document document,
        ForwardApplyCoordinator coordinator,
        ReconciledBinding binding,
        string serverKey,
        IReadOnlyDictionary<string, AppliedBaselineRecord> persistedBaselines,
        bool recoveryDistrustsBinding,
        bool pendingDeletion
    )
    {
        // A binding counts as written this run when the coordinator holds a last written command
        // for its source name.
        bool writtenThisRun = coordinator.LastWrittenCommand(binding.SourceName) is not null;
        Element? element = document.GetElement(new ElementId(binding.ElementId));
        bool stampLeftPending = AppliedBaselineWrite.StampLeftPending(
            persistedBaselines,
            binding.SourceName,
            binding.ElementId
        );
        bool roomRecoveryNeedsJudgment = element is Room candidateRoom &&
            RoomNumberReconcile.RecoveryNeedsJudgment(
                FennoRaReverseReadBaselineStamp.Read(element),
                serverKey,
                stampLeftPending
            );
        // Rooms skip this readability check; their stamp is judged through the room recovery path
        // above.
        bool stampUnreadable = writtenThisRun && element is not Room
            && RevitReverseReadBaselines.StampUnreadable(element);
        bool seedDistrusted = writtenThisRun
            && (roomRecoveryNeedsJudgment || recoveryDistrustsBinding);
        if (stampUnreadable || seedDistrusted)
        {
            // The flag is true only when distrust comes solely from recoveryDistrustsBinding, not
            // from an unreadable stamp or room judgment.
            coordinator.DistrustSeededBinding(
                binding.SourceName,
                !stampUnreadable && !roomRecoveryNeedsJudgment
            );
        }
        if (element is Room room)
        {
            RevitRecoveredRoomObservations.ObserveRecovery(
                coordinator,
                room,
                serverKey,
                !pendingDeletion && roomRecoveryNeedsJudgment
            );
            // An element pending deletion does not report its recovered room number.
            if (!pendingDeletion)
            {
                coordinator.ObserveRecoveredRoomNumber(binding, room.Number);
            }
            if (room.Location is not LocationPoint)
            {
                coordinator.ObserveUnplacedOwnedRoom(binding.SourceName);
            }
        }
        // An unreadable stamp is reported as lagging even when the persisted baselines do not mark
        // it so.
        return new PersistedStampLoad(
            binding.ElementId,
            serverKey,
            // Only a written element whose stamp read back and whose seed is
            // still trusted can speak for its key.
            InLockstep: writtenThisRun && !stampUnreadable && !seedDistrusted,
            LeftPending: stampLeftPending,
            StampLags: stampUnreadable
                || AppliedBaselineWrite.StampLags(
                    persistedBaselines,
                    binding.SourceName,
                    binding.ElementId
                )
        );
    }
}
