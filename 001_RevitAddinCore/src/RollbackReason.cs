namespace RevitAddin.Core;

/// <summary>
/// Describes a rollback in terms of the rejection Revit captured itself. A rolled-back
/// operation commits nothing, so its <c>TransactionStatus</c> can only ever be
/// <c>RolledBack</c>; the Revit document warnings, captured mid-rollback for the
/// transaction that just failed, are what say <i>why</i> Revit refused the change.
/// </summary>
public static class RollbackReason
{
    /// <summary>
    /// The result is always one readable sentence: the bare status, or the warnings Revit gave when
    /// they can be tied to this transaction.
    /// </summary>
    public static string Describe(
        string transactionName, string status, string? capturedFor, IReadOnlyList<string> reasons)
    {
        var baseline = $"the transaction ended {status}, not Committed";

        // These warnings belong to one operation only, one rollback can overwrite
        // them, and a rolled-back operation needs no observer to revert anything.
        // Anything but a warning captured for this very rollback's transaction
        // would blame it for a failure it did not cause.
        if (capturedFor is null || !string.Equals(capturedFor, transactionName, StringComparison.Ordinal))
        {
            return baseline;
        }

        // Blank warnings are dropped. If none remain, the baseline is returned rather than an
        // empty "Revit refused it:".
        var present = reasons.Where(reason => !string.IsNullOrWhiteSpace(reason)).ToList();
        return present.Count == 0
            ? baseline
            : "Revit refused it: " + string.Join("; ", present);
    }
}
