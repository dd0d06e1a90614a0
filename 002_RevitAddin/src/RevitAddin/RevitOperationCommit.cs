/*
 * Keeps a Revit TransactionGroup from ending in an unconfirmed state: it either commits after
 * checks pass or ends in a rollback that Revit confirms. Watch attaches the group to the current
 * audit and returns a scope whose disposal rolls back a group left open. Complete runs the persist
 * step, then verification, then validation and the write demand, and only then commits. If any
 * step fails, it goes through RollBack. RollBack only accepts a rollback that Revit reports as
 * done. Otherwise it calls RefuseUncertainEvidence and throws.
 */
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Native close/rollback evidence. A rollback is reported done only when Revit
/// reports rollback done. A close may be reported committed only after the
/// required mutation actions and independent verification accepted its effects.
/// </summary>
internal static class RevitOperationCommit
{
    /// <summary>
    /// Call this when the group starts, and dispose the returned scope so that a group left open is
    /// rolled back. When there is no current audit, Attach is skipped and the scope still works.
    /// </summary>
    internal static IDisposable Watch(
        Document document,
        TransactionGroup group,
        Action? restoreAfterRollback = null)
    {
        RevitDocumentWriteGuard.CurrentAudit(document)?.Attach(group);
        return new RollbackScope(document, group, restoreAfterRollback);
    }

    /// <summary>Rolls back the group and confirms that Revit reports it rolled back.</summary>
    internal static void RollBack(Document document, TransactionGroup group)
    {
        try
        {
            var initialStatus = group.GetStatus();
            // A group that is already RolledBack counts as confirmed. Only a Started group is
            // asked to roll back, so Committed or Uninitialized fall through to the throw.
            if (initialStatus == TransactionStatus.RolledBack)
            {
                RevitDocumentWriteGuard.AuditFor(document, group)?.ConfirmRolledBack();
                return;
            }
            if (initialStatus == TransactionStatus.Started &&
                group.RollBack() == TransactionStatus.RolledBack)
            {
                RevitDocumentWriteGuard.AuditFor(document, group)?.ConfirmRolledBack();
                return;
            }

            // The catch below also catches this throw. So every path without a confirmed rollback
            // calls RefuseUncertainEvidence, and the cause ends up as the inner exception.
            throw new InvalidOperationException(
                "The native operation did not reach a confirmed rollback.");
        }
        catch (Exception exception)
        {
            RevitDocumentWriteGuard.RefuseUncertainEvidence(document);
            throw new InvalidOperationException(
                "Native rollback could not be confirmed. Lanlafen AI changes remain on hold.",
                exception);
        }
    }

    /// <summary>
    /// Seals the required mutation actions, demands independent verification
    /// over the exact sealed facts, and only then closes the public group.
    /// </summary>
    internal static void Complete(
        Document document,
        TransactionGroup group,
        Action persistRequired,
        Func<string?> verifyEffects,
        Func<TransactionStatus>? commit = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(persistRequired);
        ArgumentNullException.ThrowIfNull(verifyEffects);

        try
        {
            // Unlike Watch and RollBack, Complete treats a missing audit as an error. Acceptance
            // cannot go ahead without one.
            var audit = RevitDocumentWriteGuard.CurrentAudit(document)
                ?? throw new InvalidOperationException(
                    "Native acceptance requires a complete operation effect audit.");
            audit.Attach(group);
            if (!audit.Owns(group))
                throw new InvalidOperationException(
                    "Native acceptance does not own the current effect scope.");
            if (group.GetStatus() != TransactionStatus.Started)
                throw new InvalidOperationException("The native operation group is not open.");

            // The order matters: persist runs before verification, so verifyEffects checks the
            // facts just sealed. A non-null string from verifyEffects is the failure message.
            persistRequired();
            string? verificationFailure;
            using (RevitDocumentWriteGuard.AuditCost.Begin())
                verificationFailure = verifyEffects();
            if (verificationFailure is not null)
                throw new InvalidOperationException(verificationFailure);

            audit.RequireValidated();
            RevitDocumentWriteGuard.Demand(document);
            // A caller-supplied commit delegate replaces Assimilate. Both the returned status and
            // a fresh read of the group must be Committed before ConfirmTerminal runs.
            var status = commit is null ? group.Assimilate() : commit();
            if (status != TransactionStatus.Committed ||
                group.GetStatus() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException(
                    $"The native operation did not reach a confirmed commit ({status}).");
            }
            audit.ConfirmTerminal();
        }
        catch (Exception completionFailure)
        {
            // On any failure the group is rolled back. If the rollback also fails, both exceptions
            // are wrapped in an AggregateException. Otherwise the original exception is rethrown
            // unchanged.
            try
            {
                RollBack(document, group);
            }
            catch (Exception rollbackFailure)
            {
                throw new InvalidOperationException(
                    "Native acceptance failed and rollback could not be confirmed.",
                    new AggregateException(completionFailure, rollbackFailure));
            }
            throw;
        }
    }

    /// <summary>Restores the caller's capture once rollback has closed the group.</summary>
    private sealed class RollbackScope : IDisposable
    {
        private readonly Document _document;
        private readonly TransactionGroup _group;
        private readonly Action? _restoreAfterRollback;
        private bool _restored;

        public RollbackScope(Document document, TransactionGroup group, Action? restoreAfterRollback)
        {
            _document = document;
            _group = group;
            _restoreAfterRollback = restoreAfterRollback;
        }

        public void Dispose()
        {
            TransactionStatus status;
            try
            {
                // If the status cannot be read, the outcome is unknown. Further writes are refused
                // before the exception propagates.
                status = _group.GetStatus();
            }
            catch
            {
                RevitDocumentWriteGuard.RefuseUncertainEvidence(_document);
                throw;
            }
            // Uninitialized, RolledBack and Committed groups are left alone. Any other status,
            // such as Started, is rolled back here. If that rollback is not confirmed it throws,
            // so the restore below is skipped.
            switch (status)
            {
                case TransactionStatus.Uninitialized:
                    break;
                case TransactionStatus.RolledBack:
                    break;
                case TransactionStatus.Committed:
                    break;
                default:
                    RollBack(_document, _group);
                    break;
            }
            // This uses the status read before the switch. A group rolled back in the default case
            // has already been confirmed inside RollBack.
            if (status == TransactionStatus.Uninitialized || status == TransactionStatus.RolledBack)
                RevitDocumentWriteGuard.AuditFor(_document, _group)?.ConfirmRolledBack();

            // _restored makes the restore run at most once if Dispose is called again. The status
            // is read again, so the restore follows a rollback made just above but never follows a
            // commit.
            if (!_restored)
            {
                var currentStatus = _group.GetStatus();
                if (currentStatus is TransactionStatus.Uninitialized or TransactionStatus.RolledBack)
                {
                    // Rollback has confirmed the native scope is closed. Any
                    // restore failure is a hard write stop and never permits a retry.
                    try
                    {
                        _restoreAfterRollback?.Invoke();
                        _restored = true;
                    }
                    catch
                    {
                        RevitDocumentWriteGuard.RefuseUncertainEvidence(_document);
                        throw;
                    }
                }
            }
        }
    }
}
