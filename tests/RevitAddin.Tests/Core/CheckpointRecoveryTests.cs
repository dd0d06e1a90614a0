/*
 * Checks the accepted checkpoint a document keeps and the saved recovery built on it. This covers
 * the checkpoint's JSON round trip under a digest, its comparison with the current document and
 * native census, and the gates a recovery answers with each time it is asked. It also covers the
 * helpers around it: the read baseline stamp, the last-write comparison, binding identity checks,
 * replace order and unexpected removals, parameter carry-over, the dialog block watch and which
 * writes move related elements. The helpers at the top build a checkpoint and a recovery with
 * fixed ids that the tests then vary.
 */
using System.Text.Json;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>
/// The accepted checkpoint a document keeps, how a saved one is compared and recovered, the
/// identity a binding is held to, and what a create-then-delete replace carries over.
/// </summary>
public class CheckpointRecoveryTests
{
    /// <summary>
    /// The outcome's base "base-1" must equal the snapshot's BaseHash; Create throws
    /// FormatException when they differ.
    /// </summary>
    private static readonly AcceptedCheckpointOutcome Outcome = new("native-op-1", "op-1", "intent-1", "base-1");

    /// <summary>
    /// A checkpoint on branch main at revision 3 with no entities, no native entries and an empty
    /// id map.
    /// </summary>
    private static AcceptedCheckpoint EmptyCheckpoint(string documentKey = "doc-1") => AcceptedCheckpoint.Create(
        documentKey,
        new ModelSnapshot { BaseHash = "base-1", ProjectId = "p-1", BranchId = "main", ContentRevision = 3, Entities = [] },
        [],
        new Dictionary<string, Guid?>(),
        Outcome);

    /// <summary>
    /// A plan with only a state and a reason; its three lists are empty.
    /// </summary>
    private static AcceptedCheckpointRecovery Plan(CheckpointRecoveryState state, string? reason = null) =>
        new(state, reason, [], [], []);

    /// <summary>
    /// Sets incarnation "incarnation-1" and the number 7. Next calls passing 7 match it, while 8
    /// gives NativeChangesArrivedReason. Tests that need no checkpoint pass null through the
    /// non-nullable parameter.
    /// </summary>
    private static SavedCheckpointRecovery Recovery(AcceptedCheckpointRecovery plan, AcceptedCheckpoint? checkpoint = null) =>
        new("incarnation-1", 7, "p-1", checkpoint!, plan, new Dictionary<string, long>(), []);

    [Fact]
    public void A_checkpoint_reads_back_from_its_stored_json_and_a_tampered_payload_fails_its_digest()
    {
        var checkpoint = EmptyCheckpoint();

        var again = AcceptedCheckpoint.Parse(checkpoint.ToJson());
        Assert.Equal("doc-1", again.DocumentKey);
        Assert.Equal("op-1", again.Outcome.OperationId);
        Assert.Equal(checkpoint.ToJson(), again.ToJson());

        // Changing only the document key inside the JSON keeps it parseable but breaks the stored
        // digest, and Parse names the digest in its message.
        var tampered = checkpoint.ToJson().Replace("doc-1", "doc-2", StringComparison.Ordinal);
        var refused = Assert.Throws<FormatException>(() => AcceptedCheckpoint.Parse(tampered));
        Assert.Contains("digest", refused.Message);
    }

    [Fact]
    public void A_checkpoint_whose_outcome_names_another_base_is_never_created()
    {
        Assert.Throws<FormatException>(() => AcceptedCheckpoint.Create(
            "doc-1",
            new ModelSnapshot { BaseHash = "base-2", ProjectId = "p-1", Entities = [] },
            [], new Dictionary<string, Guid?>(), Outcome));
    }

    [Fact]
    public void Comparing_against_another_document_or_an_incomplete_census_holds_without_a_person_accepting()
    {
        var checkpoint = EmptyCheckpoint();
        var census = new NativeCheckpointCensus(true, new Dictionary<string, Guid?>(), []);

        // Another document key gives Hold, which a person may not accept and which may not seed
        // forward. An incomplete census gives its own fixed reason.
        var other = AcceptedCheckpointRecovery.Compare(checkpoint, "doc-2", "p-1", census);
        Assert.Equal(CheckpointRecoveryState.Hold, other.State);
        Assert.Contains("another native document", other.Reason);
        Assert.False(other.AcceptableByPerson);
        Assert.False(other.MaySeedForward);

        var partial = AcceptedCheckpointRecovery.Compare(checkpoint, "doc-1", "p-1", census with { Complete = false });
        Assert.Equal("The current native census is incomplete.", partial.Reason);
    }

    [Fact]
    public void An_empty_recovery_plan_settles_ready_and_stays_settled()
    {
        var recovery = Recovery(Plan(CheckpointRecoveryState.Empty));

        // Once settled, the gate no longer depends on the number passed: 99 returns the same
        // instance as 7. The settled recovery does not block another incarnation.
        var first = recovery.Next(7, null);
        var second = recovery.Next(99, null);

        Assert.Equal(SavedRecoveryAction.Answer, first.Action);
        Assert.Equal(SavedRecoveryStatus.Ready, first.Gate!.Status);
        Assert.True(first.Gate.Settled);
        Assert.Same(first.Gate, second.Gate);
        Assert.False(recovery.Blocks("incarnation-2"));
    }

    [Fact]
    public void A_held_plan_carries_its_reason_and_ids_into_the_recovery_gate()
    {
        var plan = Plan(CheckpointRecoveryState.Hold, "Protected native properties changed.") with
        {
            HoldNativeUniqueIds = ["u-1", "u-2"],
            AcceptableByPerson = true,
        };
        var recovery = Recovery(plan, EmptyCheckpoint());

        // A Hold plan becomes a Delayed gate carrying the plan's reason and unique ids.
        // AcceptableByPerson becomes PersonMayAccept, and seeding forward stays off.
        var gate = recovery.Next(7, null).Gate!;

        Assert.Equal(SavedRecoveryStatus.Delayed, gate.Status);
        Assert.Equal("Protected native properties changed.", gate.Reason);
        Assert.Equal(["u-1", "u-2"], gate.HoldNativeUniqueIds);
        Assert.True(gate.PersonMayAccept);
        Assert.False(gate.MaySeedForward);
    }

    [Fact]
    public void A_measured_change_is_submitted_only_against_the_checkpoints_branch_at_or_after_its_revision()
    {
        // The accepted native entry reads a height of 3 and the measured copy reads 4, so the
        // reconcile plan has exactly one change to send.
        var accepted = new NativeCheckpointEntry("u-1", "Wall-1", "", "Wall-1", true, true, "fp54:abc", "{\"height\":3}");
        var checkpoint = AcceptedCheckpoint.Create(
            "doc-1",
            new ModelSnapshot
            {
                BaseHash = "base-1", ProjectId = "p-1", BranchId = "main", ContentRevision = 3,
                Entities = [new WireEntity { Name = "Wall-1", Type = "WallInstance", Data = JsonSerializer.SerializeToElement(new { }) }],
            },
            [accepted],
            new Dictionary<string, Guid?> { ["u-1"] = Guid.NewGuid() },
            Outcome);
        var measured = accepted with { ReadEvidenceJson = "{\"height\":4}" };
        var plan = new AcceptedCheckpointRecovery(CheckpointRecoveryState.Reconcile, "reconcile", [], [measured], []);
        ModelSnapshot Model(string branch, long revision, string baseHash) =>
            new() { BaseHash = baseHash, ProjectId = "p-1", BranchId = branch, ContentRevision = revision, Entities = [] };

        var moved = Recovery(plan, checkpoint);
        // Asked with 8 instead of the recovery's 7, the gate reports that native changes arrived.
        Assert.Equal(SavedCheckpointRecovery.NativeChangesArrivedReason, moved.Next(8, Model("main", 3, "base-1")).Gate!.Reason);

        var recovery = Recovery(plan, checkpoint);
        // With 7 and no model, the gate is Pending and Delta holds the height change to 4. A model
        // on another branch, or on main at revision 3 with a base other than base-1, is not the
        // accepted base; main at revision 4 gets Submit.
        Assert.Equal(SavedRecoveryStatus.Pending, recovery.Next(7, null).Gate!.Status);
        var change = Assert.Single(recovery.Delta!.Changes);
        Assert.Equal(4, change.Fields["height"].GetInt32());
        Assert.Equal(SavedCheckpointRecovery.ModelNotAcceptedBaseReason, recovery.Next(7, Model("other", 5, "base-9")).Gate!.Reason);
        Assert.Equal(SavedCheckpointRecovery.ModelNotAcceptedBaseReason, recovery.Next(7, Model("main", 3, "base-9")).Gate!.Reason);
        Assert.Equal(SavedRecoveryAction.Submit, recovery.Next(7, Model("main", 4, "base-9")).Action);
    }

    [Fact]
    public void Settling_without_a_checkpoint_prefers_the_plan_reason_and_asks_for_the_refusal_only_without_the_schema()
    {
        var asked = 0;
        // Counts calls for the refusal text, so each case shows whether it was asked for.
        string Refusal() { asked++; return "no checkpoint stored"; }

        // A Retired plan settles Ready. With the schema present, the reason is
        // UnreadableCheckpointReason and the refusal is never asked for; without it, the refusal
        // text is asked for once and becomes the reason.
        var retired = Recovery(AcceptedCheckpointRecovery.Retired);
        retired.SettleWithoutCheckpoint(false, Refusal);
        Assert.Equal(SavedRecoveryStatus.Ready, retired.Final!.Status);

        var withSchema = Recovery(Plan(CheckpointRecoveryState.Reconcile));
        withSchema.SettleWithoutCheckpoint(true, Refusal);
        Assert.Equal(SavedCheckpointRecovery.UnreadableCheckpointReason, withSchema.Final!.Reason);
        Assert.Equal(0, asked);

        var withoutSchema = Recovery(Plan(CheckpointRecoveryState.Reconcile));
        withoutSchema.SettleWithoutCheckpoint(false, Refusal);
        Assert.Equal("no checkpoint stored", withoutSchema.Final!.Reason);
        Assert.Equal(1, asked);
    }

    [Fact]
    public void Failing_a_recovery_replaces_its_final_gate_with_a_review_hold()
    {
        var recovery = Recovery(Plan(CheckpointRecoveryState.Empty));

        // Fail sets Final to a review hold whose reason is RequiresReviewPrefix followed by the
        // given text. Later Next calls return that same gate even though the plan was Empty.
        var gate = SavedCheckpointRecovery.Fail(recovery, "the checkpoint is corrupt");

        Assert.Same(gate, recovery.Final);
        Assert.Equal(SavedCheckpointRecovery.RequiresReviewPrefix + "the checkpoint is corrupt", gate.Reason);
        Assert.Same(gate, recovery.Next(7, null).Gate);
    }

    [Fact]
    public void The_read_baseline_stamp_round_trips_in_ordinal_order_and_refuses_what_it_cannot_read()
    {
        var elements = new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>
        {
            ["wall-b"] = new Dictionary<string, JsonElement> { ["height"] = JsonSerializer.SerializeToElement(3.0) },
            ["wall-a"] = new Dictionary<string, JsonElement> { ["mark"] = JsonSerializer.SerializeToElement("A"), ["base"] = JsonSerializer.SerializeToElement(0) },
        };

        var stamp = ReverseReadBaselineStamp.Encode(elements);

        // Keys are written in ordinal order at both levels, wall-a before wall-b and base before
        // mark, and 3.0 comes out as 3.
        Assert.Equal("{\"wall-a\":{\"base\":0,\"mark\":\"A\"},\"wall-b\":{\"height\":3}}", stamp);
        Assert.True(ReverseReadBaselineStamp.TryDecode(stamp, out var decoded));
        Assert.Equal("A", decoded["wall-a"]["mark"].GetString());
        // A value that is not an object, a repeated property name and text that is not JSON all
        // fail to decode; on the non-JSON text the out map is empty, not null.
        Assert.False(ReverseReadBaselineStamp.TryDecode("{\"wall-a\":3}", out _));
        Assert.False(ReverseReadBaselineStamp.TryDecode("{\"wall-a\":{\"x\":1,\"x\":2}}", out _));
        Assert.False(ReverseReadBaselineStamp.TryDecode("not json", out var none));
        Assert.Empty(none);
    }

    [Fact]
    public void The_last_write_comparison_leaves_out_the_readers_own_judgment()
    {
        var written = JsonSerializer.SerializeToElement(new { layers = 2, layers_written_by_fennora = true });

        var compared = LastWriteComparison.WithoutTheReadersJudgment("family_type_structure", written);

        // The layers_written_by_fennora flag is dropped from the compared value while layers
        // stays. The next two calls classify field names: base_level_ref is keyed by the design,
        // base_level is not.
        Assert.False(compared.TryGetProperty("layers_written_by_fennora", out _));
        Assert.Equal(2, compared.GetProperty("layers").GetInt32());
        Assert.True(LastWriteComparison.KeyedByTheDesign("base_level_ref"));
        Assert.False(LastWriteComparison.KeyedByTheDesign("base_level"));
        Assert.True(LastWriteComparison.PresenceIsTheReaders("family_type_structure"));
    }

    [Fact]
    public void A_binding_identity_is_held_to_its_stamp_unless_only_an_authored_export_id_can_speak_for_it()
    {
        const string authored = "0AbCdEfGhIjKlMnOpQrStU";
        // An export id must take the 22-character IFC form; a plain string throws.
        Assert.Throws<ArgumentException>(() => ElementBindingIdentity.From("Wall-1", "not-an-ifc-id"));
        var explicitId = ElementBindingIdentity.From("Wall-1", authored);
        var derived = ElementBindingIdentity.From("Wall-1");
        var exports = 0;
        string? Export() { exports++; return authored; }

        // The export callback runs only once across these three global-id checks. The explicit id
        // matches when neither flag is set, and fails when the first flag is set and
        // "someone-else" is given; the derived id fails with neither flag.
        Assert.True(explicitId.MatchesNativeGlobalId(false, false, null, Export));
        Assert.False(explicitId.MatchesNativeGlobalId(true, false, "someone-else", Export));
        Assert.False(derived.MatchesNativeGlobalId(false, false, null, Export));
        Assert.Equal(1, exports);
        // With evidence carrying the derived IFC id, the name "Wall-1" matches and "Wall-2" does
        // not. With no name, a native uid "uid-9" against the expected "uid-1" fails.
        Assert.True(derived.MatchesNativeIdentity(true, new NativeIdentityEvidence(true, derived.IfcGlobalId, "Wall-1", null), Export, null));
        Assert.False(derived.MatchesNativeIdentity(true, new NativeIdentityEvidence(true, derived.IfcGlobalId, "Wall-2", null), Export, null));
        Assert.False(derived.MatchesNativeIdentity(true, new NativeIdentityEvidence(true, derived.IfcGlobalId, null, "uid-9"), Export, "uid-1"));
    }

    [Fact]
    public void A_replace_deletes_first_only_for_openings_grids_and_strip_footings_and_reports_unexpected_removals()
    {
        var grid = new CreateGridCommand("Grid-A", RevitName.FromDsl("A"), 0, 0, 10, 0, true);
        var plan = ReplacePlan.For(grid, new HashSet<long> { 7 });

        // Grids delete before they create; room separators create first.
        Assert.Equal(ReplaceOrder.DeleteFirst, plan.Order);
        Assert.Equal(ReplaceOrder.CreateFirst, ReplacePlan.OrderFor(new CreateRoomSeparatorCommand("Sep-1", 0, 0, 5, 0, 0)));
        // Of removed ids 5, 7, 9, 10 and 11, three are not reported: 5 is the first argument, 7 is
        // in the plan's set and 10 is in the last list. That leaves 9 and 11, and 9 is reported
        // even though it is also passed as the third argument.
        Assert.Equal([9L, 11L], plan.UnexpectedRemovals(5, [5, 7, 9, 10, 11], 9, [10]));
        Assert.Equal([11L], plan.UnexpectedRemovals(5, [5, 7, 11]));
    }

    [Fact]
    public void Carry_over_keeps_the_persons_parameters_but_not_the_integrations_nor_a_mark_the_target_owns()
    {
        var shared = new ParameterFacts(CarryOverBuiltIn.NotBuiltIn, "Fire zone", Guid.NewGuid(), false, false, true);
        var ownPrefix = shared with { Name = CarryOverRule.FennoRaParameterPrefix + "Zone" };
        var mark = new ParameterFacts(CarryOverBuiltIn.Mark, "Mark", null, false, false, true);
        var unmapped = new ParameterFacts(CarryOverBuiltIn.Other, "Length", null, false, false, true);

        // With OwnsMark false, a shared parameter and the Mark are carried. A name with the
        // FennoRa prefix, an unmapped built-in, and an integration-owned or read-only parameter
        // are not. A target that owns its mark keeps the Mark back.
        var moved = new CarryOverRule(OwnsMark: false);
        Assert.True(moved.Carries(shared));
        Assert.True(moved.Carries(mark));
        Assert.False(moved.Carries(ownPrefix));
        Assert.False(moved.Carries(unmapped));
        Assert.False(moved.Carries(shared with { IntegrationOwned = true }));
        Assert.False(moved.Carries(shared with { IsReadOnly = true }));
        Assert.False(new CarryOverRule(OwnsMark: true).Carries(mark));
    }

    [Fact]
    public void A_dialog_waiting_before_a_pass_delayed_it_and_one_the_pass_raised_did_not()
    {
        var clock = new ManualClock();
        var watch = new RevitDialogBlockWatch(clock);

        // A dialog with the numeric id "1234" is shown before any pass starts. When the pass
        // starts 12 s later, the record names it UnnamedDialogId, counts 12 s blocked and marks it
        // as having delayed that pass, and nothing is left blocking.
        watch.Shown("1234", pendingChanges: 3);
        clock.Advance(TimeSpan.FromSeconds(12));
        var waited = watch.PassStarted()!;
        Assert.Equal(RevitDialogBlockWatch.UnnamedDialogId, waited.DialogId);
        Assert.Equal(TimeSpan.FromSeconds(12), waited.Blocked);
        Assert.True(waited.DelayedThePassThatClosedIt);
        Assert.Null(watch.BlockingDialogId);

        // Shown after PassStarted, this dialog counts as raised during the pass and as not
        // delaying it. Once PassEnded has reported it, ApiThreadReturned has nothing left to
        // report.
        watch.Shown("Dialog_Revit_Warning", pendingChanges: 3);
        clock.Advance(TimeSpan.FromSeconds(2));
        var own = watch.PassEnded()!;
        Assert.True(own.ShownDuringPass);
        Assert.False(own.DelayedThePassThatClosedIt);
        Assert.Null(watch.ApiThreadReturned());
    }

    [Fact]
    public void An_anchor_write_moves_a_hosted_insert_only_through_the_fields_it_derives_and_any_class_change()
    {
        // A hosted insert moves on a Line or Kind change but not on a Mark change. A rail part
        // with no fields stays put, while a joined wall moves even with none.
        Assert.True(NativeRelations.AnchorWriteMoves(NativeRelation.HostedInsert, [ElementField.Line]));
        Assert.False(NativeRelations.AnchorWriteMoves(NativeRelation.HostedInsert, [ElementField.Mark]));
        Assert.True(NativeRelations.AnchorWriteMoves(NativeRelation.HostedInsert, [ElementField.Kind]));
        Assert.False(NativeRelations.AnchorWriteMoves(NativeRelation.RailPart, []));
        Assert.True(NativeRelations.AnchorWriteMoves(NativeRelation.JoinedWall, []));
    }
}
