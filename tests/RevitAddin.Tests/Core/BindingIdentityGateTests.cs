using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The gates a document's project binding puts on applying and on posting its edits.</summary>
public class BindingIdentityGateTests
{
    [Fact]
    public void A_bound_document_with_a_held_claim_syncs_and_opens_the_reverse_channel()
    {
        var binding = DocumentBinding.BoundTo("p-1").WithClaim(HostDocumentClaimVerdict.Held).WithCentralConnection(false);

        Assert.Equal(DocumentBindingState.Bound, binding.State);
        Assert.False(binding.RefusesSync);
        Assert.Null(binding.SyncRefusal);
        Assert.Equal(ReverseChannelGate.Open,
            ReverseChannelGates.Decide(binding, false, true, "p-1", "p-1", sessionOnAnotherDocument: false));
    }

    [Fact]
    public void A_blank_project_id_binds_nothing()
    {
        Assert.Same(DocumentBinding.Unstamped, DocumentBinding.BoundTo("  "));
        Assert.False(DocumentBinding.Unstamped.RefusesSync);
    }

    [Fact]
    public void A_refused_claim_holds_the_copy_and_a_central_connection_outranks_it()
    {
        var copy = DocumentBinding.BoundTo("p-1").WithClaim(HostDocumentClaimVerdict.Refused);

        Assert.Equal(DocumentBindingState.ClaimNotHeld, copy.State);
        Assert.True(copy.RefusesSync);
        Assert.Contains("belongs to another file", copy.SyncRefusal);
        Assert.Equal(ReverseChannelGate.ClaimNotHeld, ReverseChannelGates.Decide(copy, false, true, "p-1", "p-1", false));

        var central = copy.WithCentralConnection(true);
        Assert.Equal(DocumentBindingState.ConnectedToCentral, central.State);
        Assert.Equal("p-1", central.BoundProjectId);
        Assert.Equal(ReverseChannelGate.ConnectedToCentral, ReverseChannelGates.Decide(central, false, true, "p-1", "p-1", false));
    }

    [Fact]
    public void An_unreadable_stored_state_is_kept_over_a_later_claim_and_names_its_problem()
    {
        var problem = new StoredProjectProblem("checkpoint", "digest mismatch");
        var unreadable = DocumentBinding.BoundTo("p-1").WithStoredProblem(problem).WithClaim(HostDocumentClaimVerdict.Refused);

        Assert.Equal(DocumentBindingState.StoredStateUnreadable, unreadable.State);
        Assert.True(unreadable.RefusesSync);
        Assert.Contains("digest mismatch", unreadable.SyncRefusal);
        Assert.Same(DocumentBinding.Unbound, DocumentBinding.Unbound.WithClaim(HostDocumentClaimVerdict.Refused));
    }

    [Fact]
    public void The_reverse_channel_stays_shut_for_a_missing_session_another_project_or_another_document()
    {
        var bound = DocumentBinding.BoundTo("p-1");

        Assert.Equal(ReverseChannelGate.HeldForWireSchema, ReverseChannelGates.Decide(bound, true, false, "p-1", null, false));
        Assert.Equal(ReverseChannelGate.NoSession, ReverseChannelGates.Decide(bound, false, false, "p-1", null, false));
        Assert.Equal(ReverseChannelGate.AnotherProject, ReverseChannelGates.Decide(bound, false, true, "p-1", "p-2", false));
        Assert.Equal(ReverseChannelGate.AnotherDocument, ReverseChannelGates.Decide(bound, false, true, "p-1", "p-1", true));
        Assert.Equal(ReverseChannelGate.Disconnected, ReverseChannelGates.Decide(DocumentBinding.Unbound, false, true, "p-1", "p-1", false));
        Assert.Throws<ArgumentOutOfRangeException>(() => ReverseChannelGates.Reason(ReverseChannelGate.Open));
    }
}
