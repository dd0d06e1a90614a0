using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The one-time retirement of old shared-parameter fire-rating carriers. Only elements the
/// connector still owns are considered; where the current carrier is missing and a retired
/// value exists, the decided text is stamped onto the current carrier.
/// </summary>
internal static class RevitFireRatingMigration
{
    internal static void Run(
        Document document,
        ForwardApplyCoordinator coordinator,
        RevitElementCreator creator,
        IInapplicableIntentSink findings,
        ILogger log)
    {
        var projectKey = RevitDocumentKeys.KeyFor(document, log);
        // The snapshot is taken once before the loop. Every planned item is checked against it.
        var ownedNow = coordinator.CreateOwnershipSnapshot(projectKey);
        foreach (var item in FireRatingMigration.Plan(coordinator.OwnedElementsIn(projectKey)))
        {
            // An id absent from the ownership snapshot is not a candidate.
            if (!ownedNow(item.ElementId)) continue;

            // An element with no migration read is skipped.
            if (FireRatingParameter.ReadForMigration(document, item.ElementId) is not { } read) continue;
            var current = read.Current;
            // Only a missing current carrier with a retired value left behind is migrated.
            if (current.State != FireRatingState.Missing || !read.Retired.HasValue) continue;
            var retired = read.Retired.Value;
            // When Decide gives no stamp text, the element is skipped without a write.
            if (FireRatingMigration.Decide(current, item.Hours, retired.Hours) is not
                { StampText: { } text } step)
                continue;

            // A vanished element throws, which ends the whole run and leaves later items
            // unmigrated.
            var element = document.GetElement(new ElementId(item.ElementId))
                ?? throw new InvalidOperationException(
                    $"The legacy fire-rating element '{item.SourceName}' is unavailable.");
            // A migration write is preserved like any other write; a refusal is raised.
            creator.ExecutePreservedStepKeepingRefusal(
                FennoRaTransactionName.For(TransactionOp.Apply, "Fire rating migration"),
                () => {
                    var observation = creator.CaptureNativeFields(
                        element,
                        [ElementField.FireRating]);
                    // The transaction is opened inside the preserved step, after the native fields
                    // are captured.
                    using var txn = RevitDocumentWriteGuard.NewTransaction(
                        document,
                        FennoRaTransactionName.For(TransactionOp.Apply, "Fire rating migration", item.SourceName));
                    // A failed start, stamp or commit, or a read-back text that differs from the
                    // stamped text, throws. The refusal handler rethrows as well.
                    if (txn.Start() != TransactionStatus.Started
                        || !FireRatingParameter.StampText(element, text)
                        ||
                        txn.Commit() != TransactionStatus.Committed
                        || FireRatingParameter.ReadCarrier(element).Text != text)
                    {
                        throw new InvalidOperationException(
                            $"Could not preserve the legacy fire rating on {item.SourceName}.");
                    }
                    // The observation is accepted only after the commit and read-back succeed.
                    creator.AcceptNativeObservation(observation);
                    return true;
                },
                static landed => landed,
                static refusal => throw new InvalidOperationException(refusal.Message, refusal),
                null);
            // This is reached only after a verified write, since every failure throws first.
            if (step.RetiredDisagrees && findings is not null)
                findings.Report(FireRatingMigration.RetiredDisagreementFinding(
                    item.SourceName, retired.Text, retired.Hours, item.Hours));
        }
    }
}
