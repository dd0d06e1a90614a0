using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads and writes the one shape of element the location-line editor serves:
/// a <see cref="LocationCurve"/>. The added member of the pair is
/// <see cref="RevitCreatorSupport.ToElementAxis"/>; <see cref="Read"/> is the
/// read-back a result is judged against.
/// </summary>
internal static class RevitLocationLine
{
    /// <summary>The curve ends as the one wire shape: ends plus an optional pole.</summary>
    public static ElementAxis? Read(Element element)
    {
        // Point-located or unlocated elements have no centerline to read.
        if (element.Location is not LocationCurve locationCurve)
        {
            return null;
        }

        return RevitCreatorSupport.ToElementAxis(locationCurve.Curve);
    }

    /// <summary>
    /// One apply under the editor's own transaction name, and the editor's
    /// whole decision: is what landed what the proposal said? False when the
    /// element has no location curve or the result does not match.
    /// </summary>
    public static bool Write(
        Document doc, Element element, ElementAxis target, LocationLineRule rule, string category, string subject)
    {
        if (element.Location is not LocationCurve locationCurve)
        {
            return false;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc, FennoRaTransactionName.For(TransactionOp.EditPolicyColumn, category, subject));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        locationCurve.Curve = RevitCreatorSupport.ToRevitCurve(target);
        // Regenerate first so the read-back sees the curve after Revit settles its joins.
        doc.Regenerate();
        // On a mismatch Commit never runs, and disposing the uncommitted transaction rolls the
        // edit back. A commit that does not end as Committed also returns false.
        return rule.MatchesAfterJoins(Read(element), target) && transaction.Commit() == TransactionStatus.Committed;
    }
}
