/*
 * Checks how a document's project binding combines several inputs into one state and sync refusal:
 * a bound project id, the host claim verdict, a central connection and a stored-state problem. It
 * then checks how ReverseChannelGates.Decide turns that binding and the session facts into the
 * gate for posting edits back. The last test runs the uid refresh against writers that refuse two
 * walls and expects each refusal to come back as a finding.
 */
using System.Text.Json;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The gates a document's project binding puts on applying and on posting its edits.</summary>
public class BindingIdentityGateTests
{
    /// <summary>
    /// A held claim with no central connection gives Open here, because the session's project id
    /// "p-1" matches the bound one and no session runs on another document.
    /// </summary>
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
        // A whitespace id returns the shared Unstamped instance itself rather than a new binding,
        // and Unstamped does not refuse sync.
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

        // A central connection added after a refused claim changes both the state and the gate to
        // ConnectedToCentral, and the bound project id "p-1" is kept.
        var central = copy.WithCentralConnection(true);
        Assert.Equal(DocumentBindingState.ConnectedToCentral, central.State);
        Assert.Equal("p-1", central.BoundProjectId);
        Assert.Equal(ReverseChannelGate.ConnectedToCentral, ReverseChannelGates.Decide(central, false, true, "p-1", "p-1", false));
    }

    [Fact]
    public void An_unreadable_stored_state_is_kept_over_a_later_claim_and_names_its_problem()
    {
        var problem = new StoredProjectProblem("checkpoint", "digest mismatch");
        // The stored problem is added before the refused claim, yet the unreadable state wins and
        // the refusal quotes the problem's detail. An Unbound binding ignores a claim and stays
        // the same instance.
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

        // The gates in the order the cases show: the first flag gives HeldForWireSchema even with
        // no session, and the second flag false gives NoSession. A session project "p-2" gives
        // AnotherProject, and the last flag gives AnotherDocument. An Unbound binding gives
        // Disconnected.
        Assert.Equal(ReverseChannelGate.HeldForWireSchema, ReverseChannelGates.Decide(bound, true, false, "p-1", null, false));
        Assert.Equal(ReverseChannelGate.NoSession, ReverseChannelGates.Decide(bound, false, false, "p-1", null, false));
        Assert.Equal(ReverseChannelGate.AnotherProject, ReverseChannelGates.Decide(bound, false, true, "p-1", "p-2", false));
        Assert.Equal(ReverseChannelGate.AnotherDocument, ReverseChannelGates.Decide(bound, false, true, "p-1", "p-1", true));
        Assert.Equal(ReverseChannelGate.Disconnected, ReverseChannelGates.Decide(DocumentBinding.Unbound, false, true, "p-1", "p-1", false));
        // Open carries no reason text, so asking for one throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => ReverseChannelGates.Reason(ReverseChannelGate.Open));
    }

    [Fact]
    public void A_uid_refresh_the_Revit_writers_refuse_is_reported_as_a_finding_by_the_state_the_refusal_names()
    {
        // The payload's writers name a wall gone from its bound id Gone and one not proven the add-in's
        // own Refused; the refresh reports each as a finding instead of stopping the pass.
        var document = new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument(Autodesk.Revit.DB.UnitSystem.Metric);
        // Maps "gone" to id 900001 and every other name to 900002; the predicate handed to the
        // writer is true only for 900001.
        long? Bound(string name) => name == "gone" ? 900_001 : 900_002;
        var writer = RevitNativeAuxiliarySteps.PreservedUidWriter(document, new RevitElementCreator(Serilog.Core.Logger.None),
            RevitElementIdentityStamp.UidWriter(document, Serilog.Core.Logger.None), id => id == 900_001, Bound, (_, _) => null);
        // Two walls, each with a fennora_element_uid of "u-" plus its name. The $$ prefix makes
        // single braces literal JSON, and Clone detaches the element from its JsonDocument.
        var design = new RevitAddin.Core.Wire.ModelSnapshot
        {
            BaseHash = "h1",
            Entities = [.. new[] { "gone", "foreign" }.Select(name => new RevitAddin.Core.Wire.WireEntity
            {
                Type = "WallInstance", Name = name,
                Data = JsonDocument.Parse($$"""{"name":"{{name}}","fennora_element_uid":"u-{{name}}"}""").RootElement.Clone(),
            })],
        };

        var outcome = new ElementUidRefresh(new ListInapplicableIntentSink()).Apply(design, Bound, writer, () => false);

        // Finished stays true; both refusals appear in Surfaced, one per element, with reasons
        // naming the state each writer reported.
        Assert.True(outcome.Finished);
        Assert.Contains("no element stands at its bound Revit id 900001", outcome.Surfaced.Single(f => f.Element == "gone").Reason);
        Assert.Contains("could not confirm the element is its own to write now", outcome.Surfaced.Single(f => f.Element == "foreign").Reason);
    }
}
