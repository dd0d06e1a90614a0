using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// What the reverse channel hands to the Revit thread: an add the server turned out to hold
/// nowhere loses its claim, and a sweep asked for without a document waits for a pass that has one.
/// </summary>
public sealed class ReverseReadBaselineInboxTests
{
    [Fact]
    public void AnAddTheServerHoldsNowhereLosesItsClaimAtTheNextApply()
    {
        var ledger = new BindingLedger();
        ledger.RecordCreated(42, ElementBindingIdentity.From("Wall 7"));
        var inbox = new ReverseReadBaselineInbox(new ReverseReadBaseline(), ledger);

        inbox.AddClaimsNotHeld([new ReverseAddClaim(0, "Wall 7", 42)]);
        Assert.True(ledger.IsOwned(42));
        inbox.Apply(null);

        Assert.False(ledger.IsOwned(42));
    }

    [Fact]
    public void ASweepAskedForWithoutADocumentIsArmedByTheFirstPassThatHasOne()
    {
        var baseline = new ReverseReadBaseline();
        var inbox = new ReverseReadBaselineInbox(baseline, new BindingLedger());

        inbox.RequestSweep();
        inbox.Apply(null);
        Assert.False(baseline.SweepPending("document"));
        inbox.Apply("document");

        Assert.True(baseline.SweepPending("document"));
        Assert.Equal(inbox.Requested, inbox.Armed);
    }
}
