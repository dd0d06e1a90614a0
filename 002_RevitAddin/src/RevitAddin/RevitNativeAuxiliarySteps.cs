using Autodesk.Revit.DB;
using RevitAddin.Core;
using System;
using System.Collections.Generic;
using Element = Autodesk.Revit.DB.Element;
using IdentityStampValues = RevitAddin.Core.IdentityStampValues;
using UidRefresh = RevitAddin.Core.UidRefresh;
using UidStampTarget = RevitAddin.Core.UidStampTarget;
using UidWriteOutcome = RevitAddin.Core.UidWriteOutcome;

namespace RevitAddin;

internal static class RevitNativeAuxiliarySteps
{
    /// <summary>
    /// The native pin target for one live element, or none when its pin already
    /// coincides: exactly the instance-own pin refuses to write. The binding's
    /// unique id is kept for the write revalidation.
    /// </summary>
    internal static NativePinTarget? PinTargetOf(Element element, bool desired) =>
        RevitTrackedFieldReader.OwnPinOf(element) is { } current && current != desired
            ? new NativePinTarget(element.Id.Value, element.UniqueId, desired) : null;

    /// <summary>
    /// Applies a native pin batch as one preserved, reverting author step: every
    /// target is revalidated (the binding is still owned and the same element),
    /// the exact pin is written, the batch is read back, and each writer alias's
    /// observation is accepted only through the step's proof — every value
    /// listed. A native refusal reverts through the atomic unwind.
    /// </summary>
    internal static string? ApplyPinStep(Document document, RevitElementCreator creator,
        IReadOnlyList<NativePinTarget> targets, Func<long, bool> owns)
    {
        // The step succeeds only when the body returns null; any non-null string is the failure
        // reason and is passed through unchanged.
        return creator.ExecutePreservedStep(
            FennoRaTransactionName.For(TransactionOp.Modified, "Reconcile Pins", null),
            () =>
            {
                // Observations are captured before any write and are accepted only after every
                // target reads back, so a failed batch accepts none of them.
                var observations = new List<RevitNativePreservation.Observation>();
                foreach (var (elementId, uniqueId, _) in targets)
                {
                    // A recycled element id is rejected by requiring a non-empty unique id that
                    // still matches the live element.
                    if (!owns(elementId) || document.GetElement(new ElementId(elementId)) is not { } element
                        || string.IsNullOrEmpty(uniqueId) || element.UniqueId != uniqueId)
                        return "Pin reconciliation cannot prove the exact native binding identity.";
                    if (RevitWorksharing.WriteRefusal(document, element) != StampTarget.Writable)
                        return "Pin reconciliation cannot write this native ownership or group scope.";
                    observations.Add(creator.CaptureNativeFields(element,
                        [ElementField.Pinned]));
                }
                using (var transaction = RevitDocumentWriteGuard.NewTransaction(document,
                    FennoRaTransactionName.For(TransactionOp.Modified, "Reconcile Pins", null)))
                {
                    transaction.Start();
                    RevitInPlaceWrite.Suppress(transaction);
                    foreach (var (elementId, _, desired) in targets)
                    {
                        // Ownership is rechecked inside the open transaction. Returning here
                        // leaves the transaction uncommitted and fails the step.
                        if (!owns(elementId)) return "The native pin binding changed before the write.";
                        document.GetElement(new ElementId(elementId)).Pinned = desired;
                    }
                    if (transaction.Commit() != TransactionStatus.Committed)
                        return "The native pin transaction did not commit.";
                }
                // The read-back compares the unique id as well as the pin, so an element replaced
                // under the same id fails.
                foreach (var (elementId, uniqueId, desired) in targets)
                {
                    Element? current = document.GetElement(new ElementId(elementId));
                    if (current is null || current.UniqueId != uniqueId || current.Pinned != desired)
                        return "The requested native pin state did not read back.";
                }
                foreach (var observation in observations)
                    creator.AcceptNativeObservation(observation);
                return null;
            }, reason => reason is null, reason => reason);
    }

    /// <summary>
    /// The native uid step's writer: while the step transaction is OPEN it
    /// re-proves every binding current (the identity binding's registry id
    /// still maps to exactly this element — a rebuild/replay never touches it)
    /// and revalidates the uid payload on the live element, then writes through
    /// the backend without committing; the existing step machinery accepts and
    /// commits the author write and undoes the whole group on any failure. The
    /// termination declaration makes exact repetition declared-terminal instead
    /// of a second native mutation.
    /// </summary>
    internal static IUidStampWriter PreservedUidWriter(Document document, RevitElementCreator creator,
        IUidStampWriter writer, Func<long, bool> owns, Func<string, long?> boundId,
        Func<long, string, IdentityStampValues?> acceptedIdentity,
        Action<long, string, string>? confirmedWrite = null)
    {
        ArgumentNullException.ThrowIfNull(acceptedIdentity);
        return new NativeUidStepWriter(document, creator, writer, owns, boundId, acceptedIdentity,
            confirmedWrite);
    }

    /// <summary>
    /// One pin write target: the element id, its unique id (the write
    /// revalidation) and the desired pin state.
    /// </summary>
    internal readonly record struct NativePinTarget(long ElementId, string UniqueId, bool Desired);

    private sealed class NativeUidStepWriter(
        Document document,
        RevitElementCreator creator,
        IUidStampWriter writer,
        Func<long, bool> owns,
        Func<string, long?> boundId,
        Func<long, string, IdentityStampValues?> acceptedIdentity,
        Action<long, string, string>? confirmedWrite) : IUidStampWriter
    {
        /// <summary>
        /// Both checks are needed: the element must be owned, and the source name must still map to
        /// exactly this element id.
        /// </summary>
        private bool IsCurrent(UidRefresh refresh) =>
            owns(refresh.ElementId) && boundId(refresh.SourceName) == refresh.ElementId;

        public UidStampTarget Probe(UidRefresh refresh)
        {
            // Any exception while probing is treated as a refusal rather than propagated.
            try
            {
                if (!IsCurrent(refresh)) return UidStampTarget.Refused;
                UidStampTarget target = writer.Probe(refresh);
                // Only an Absent result gets the extra payload check. Every other result from the
                // inner writer passes through unchanged.
                return target == UidStampTarget.Absent
                       && (document.GetElement(new ElementId(refresh.ElementId)) is not { } element
                           || !MayWriteUid(refresh, element))
                    ? UidStampTarget.Refused
                    : target;
            }
            catch { return UidStampTarget.Refused; }
        }

        private bool MayWriteUid(UidRefresh refresh, Element element)
        {
            IdentityStampValues? accepted = acceptedIdentity(refresh.ElementId, element.UniqueId);
            string currentUid = RevitElementIdentityStamp.ReadUid(element) ?? string.Empty;
            // A missing accepted identity always refuses. The stored uid (null counts as empty)
            // must equal the accepted uid or already equal the requested one, so repeating the
            // same refresh is allowed.
            return accepted is not null && (
                string.Equals(currentUid, accepted.Uid ?? string.Empty, StringComparison.Ordinal)
                || string.Equals(currentUid, refresh.Uid, StringComparison.Ordinal));
        }

        public UidWriteOutcome Write(IReadOnlyList<UidRefresh> refreshes)
        {
            var written = new List<(long ElementId, string UniqueId, string Uid)>();
            var outcome = creator.ExecutePreservedStep(
                FennoRaTransactionName.For(TransactionOp.Modified, "Refresh uid", null), () =>
                {
                    // Prove the whole batch before one element is stamped.
                    var prepared = new List<(UidRefresh Refresh, string UniqueId,
                        RevitNativePreservation.Observation Observation)>();
                    foreach (UidRefresh refresh in refreshes)
                    {
                        // The carrier must be a writable string parameter. One failing refresh
                        // refuses the whole batch before anything is written.
                        if (!IsCurrent(refresh)
                            || document.GetElement(
                                    new ElementId(refresh.ElementId)) is not { } element
                            || !MayWriteUid(refresh, element)
                            || RevitElementIdentityStamp.UidCarrier(element) is not { } carrier
                            || carrier.IsReadOnly
                            || carrier.StorageType != StorageType.String)
                            return UidWriteOutcome.Refused;
                        prepared.Add((refresh, element.UniqueId,
                            creator.CaptureNativeMetadata([element], new HashSet<Guid>(), new HashSet<Guid> { carrier.GUID })));
                    }
                    // The inner writer stamps the whole batch at once. Any outcome other than
                    // Written fails the step and is returned as it is.
                    UidWriteOutcome batch = writer.Write(refreshes);
                    if (batch != UidWriteOutcome.Written) return batch;
                    foreach ((UidRefresh refresh, string uniqueId, RevitNativePreservation.Observation observation)
                             in prepared)
                    {
                        // After the write, each element must be the same element, and UidToWrite
                        // must return null for the requested and stored uid.
                        if (!IsCurrent(refresh)
                            || document.GetElement(
                                    new ElementId(refresh.ElementId)) is not { } element
                            || element.UniqueId != uniqueId
                            || ElementIdentityStamp.UidToWrite(
                                    refresh.Uid, RevitElementIdentityStamp.ReadUid(element)) is not null)
                            return UidWriteOutcome.Refused;
                        creator.AcceptNativeObservation(observation);
                        written.Add((refresh.ElementId, uniqueId, refresh.Uid));
                    }
                    return UidWriteOutcome.Written;
                },
                outcome => outcome == UidWriteOutcome.Written,
                _ => UidWriteOutcome.Refused);
            // Confirmation callbacks run only after the whole step reports Written, once per
            // refreshed element, in batch order.
            if (outcome == UidWriteOutcome.Written)
                foreach (var write in written)
                    confirmedWrite?.Invoke(write.ElementId, write.UniqueId, write.Uid);
            return outcome;
        }
    }
}
