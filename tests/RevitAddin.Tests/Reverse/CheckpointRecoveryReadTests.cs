/*
 * The tests drive RevitAcceptedCheckpointCoordinator and AcceptedCheckpoint recovery from the
 * reading side. A checkpoint built by Checkpoint goes through AcceptCurrentState to capture the
 * document's current native state, is written to storage in a transaction, and is later read with
 * ReadForRecovery. That read yields the recovered checkpoint, a recovery plan and the additions
 * found since. The tests cover a reopened saved file giving an Unchanged plan, only the wall
 * without a base offset counting as an addition, altered stored data giving a Refused plan, and a
 * directly built census showing a deleted accepted element in both the plan and the delta.
 */
using System.IO;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Level = Autodesk.Revit.DB.Level;
using Line = Autodesk.Revit.DB.Line;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// The checkpoint half of reopening: what a saved and reopened document's accepted checkpoint recovers into,
/// an accepted element a person deleted meanwhile, and a stored checkpoint that fails its digest.
/// </summary>
public sealed class CheckpointRecoveryReadTests : IDisposable
{
    private const string ProjectId = "project-1";
    /// <summary>
    /// The same context JSON goes into the checkpoint and the census in the last test.
    /// </summary>
    private const string Context = "{\"profile\":\"context-v1\",\"state\":{}}";
    /// <summary>
    /// A GUID suffix keeps each instance's saved files apart; Dispose removes the folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "checkpoint-recovery-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The key comes from RequiredNativeDocumentKey, so the stored checkpoint belongs to the very
    /// document that later reads it; base-1 serves as both the snapshot's BaseHash and the
    /// outcome's hash.
    /// </summary>
    private static AcceptedCheckpoint Checkpoint(Document document, params WireEntity[] entities) =>
        AcceptedCheckpoint.Create(
            RevitAcceptedCheckpointCoordinator.RequiredNativeDocumentKey(document),
            new ModelSnapshot { BaseHash = "base-1", ProjectId = ProjectId, BranchId = "main", ContentRevision = 1, Entities = [.. entities] },
            [],
            new Dictionary<string, Guid?>(),
            new AcceptedCheckpointOutcome("native-1", "operation-1", "intent-1", "base-1"));

    /// <summary>
    /// Each reader gets a new BindingLedger, so no bindings carry over between reads.
    /// </summary>
    private static RevitTrackedFieldReader Reader(Document document) =>
        new(() => document, new BindingLedger(), Serilog.Log.Logger);

    [Fact]
    public void A_saved_and_reopened_document_recovers_the_checkpoint_it_accepted()
    {
        var application = new Application();
        var document = application.NewProjectDocument(UnitSystem.Metric);
        // The model accepted as it stands: its native scope read into the checkpoint.
        var accepted = RevitAcceptedCheckpointCoordinator.AcceptCurrentState(document, Checkpoint(document), Reader(document));
        using (var transaction = new Transaction(document, "Lanlafen AI: record the accepted model"))
        {
            transaction.Start();
            // What gets written is the value AcceptCurrentState returned, and that value's JSON is
            // what the reopened read must reproduce.
            AcceptedCheckpointStorage.Write(document, accepted);
            transaction.Commit();
        }
        var path = Path.Combine(_folder, "accepted.rvt");
        document.SaveAs(path);
        document.Close(false);

        // Reopening from the path makes the checkpoint come from the saved file, not from the
        // in-memory document.
        var reopened = application.OpenDocumentFile(path);
        // Seen opened, unmodified: the saved state is what the census compares.
        var read = RevitAcceptedCheckpointCoordinator.ReadForRecovery(
            reopened, ProjectId, Reader(reopened), observedDocumentOpened: true);

        Assert.Equal(accepted.ToJson(), read.Checkpoint?.ToJson());
        // The message shows the state and reason whenever the plan is not Unchanged.
        Assert.True(read.Plan.State == CheckpointRecoveryState.Unchanged, read.Plan.State + ": " + read.Plan.Reason);
        Assert.True(read.Plan.MaySeedForward);
    }

    [Fact]
    public void A_wall_a_person_added_with_a_base_offset_is_not_recovered_but_a_plain_one_is()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        // Single throws unless the new project holds exactly one level.
        var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().Single();
        using (var transaction = new Transaction(document, "Lanlafen AI: stamp the story"))
        {
            transaction.Start();
            // The identity level-1 stamped here matches the fennora_element_uid of the story
            // entity below.
            FennoRaLevelIdentity.Write(level, "level-1", writtenIsBuildingStory: true);
            transaction.Commit();
        }
        var story = new WireEntity { Type = "Level", Name = level.Name, Data = JsonDocument.Parse(
            $$"""{"name":"{{level.Name}}","elevation":{"value":{{level.Elevation * 0.3048}}},"fennora_element_uid":"level-1"}""").RootElement.Clone() };
        var accepted = RevitAcceptedCheckpointCoordinator.AcceptCurrentState(document, Checkpoint(document, story), Reader(document));
        using (var transaction = new Transaction(document, "Lanlafen AI: record the accepted model"))
        {
            transaction.Start();
            AcceptedCheckpointStorage.Write(document, accepted);
            transaction.Commit();
        }
        // The person's own walls, added after the checkpoint: one keeps its base on the level, one is raised 0.5 ft.
        Wall plain, offset;
        using (var transaction = new Transaction(document, "Person adds walls"))
        {
            transaction.Start();
            // Both walls are 20 ft long on the same level, one at y = 0 and one at y = 30.
            plain = Wall.Create(document, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), level.Id, false);
            offset = Wall.Create(document, Line.CreateBound(new XYZ(0, 30, 0), new XYZ(20, 30, 0)), level.Id, false);
            // The 0.5 is in feet, the API's length unit.
            offset.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)!.Set(0.5);
            // Revit's workset slot, which the stand-in leaves undeclared.
            foreach (var wall in new[] { plain, offset }) wall.DeclareParameter(BuiltInParameter.ELEM_PARTITION_PARAM, StorageType.Integer, 0);
            transaction.Commit();
        }

        // Unlike the reopened case, observedDocumentOpened is left at its default here.
        var read = RevitAcceptedCheckpointCoordinator.ReadForRecovery(document, ProjectId, Reader(document));

        // Only the plain wall's UniqueId appears among the additions.
        Assert.Equal([plain.UniqueId], read.Additions.Select(addition => addition.NativeUniqueId));
    }

    [Fact]
    public void A_stored_checkpoint_that_fails_its_digest_is_refused_for_recovery()
    {
        var application = new Application();
        var document = application.NewProjectDocument(UnitSystem.Metric);
        using (var transaction = new Transaction(document, "Lanlafen AI: record the accepted model"))
        {
            transaction.Start();
            AcceptedCheckpointStorage.Write(document, Checkpoint(document));
            transaction.Commit();
        }
        // One chunk is kept whole in the plain schema; the payload carries its own digest.
        var schema = Schema.Lookup(AcceptedCheckpointStorage.SchemaGuid)!;
        // The entity under SchemaGuid holds the checkpoint JSON in DataFieldName. Swapping
        // operation-1 for operation-2 changes the outcome's operation id, but the digest carried
        // in the payload stays as it was.
        var entity = document.ProjectInformation.GetEntity(schema);
        entity.Set(AcceptedCheckpointStorage.DataFieldName,
            entity.Get<string>(AcceptedCheckpointStorage.DataFieldName).Replace("operation-1", "operation-2", StringComparison.Ordinal));
        using (var transaction = new Transaction(document, "tamper"))
        {
            transaction.Start();
            document.ProjectInformation.SetEntity(entity);
            transaction.Commit();
        }

        var read = RevitAcceptedCheckpointCoordinator.ReadForRecovery(document, ProjectId, Reader(document));

        // A refused plan hands back no checkpoint, forbids seeding forward, and names the digest
        // in its reason.
        Assert.Equal(CheckpointRecoveryState.Refused, read.Plan.State);
        Assert.Null(read.Checkpoint);
        Assert.False(read.Plan.MaySeedForward);
        Assert.StartsWith("Native checkpoint recovery requires review", read.Plan.Reason);
        Assert.Contains("digest", read.Plan.Reason);
    }

    [Fact]
    public void An_accepted_element_a_person_deleted_is_reported_as_deleted_not_recreated()
    {
        // u-1 is the key used again in the GUID map below, and Wall-1 is the SourceName the
        // assertions look for.
        var wall = new NativeCheckpointEntry("u-1", "Wall-1", "", "Wall-1", true, true, "fp54:abc", "{\"height\":3}");
        var checkpoint = AcceptedCheckpoint.Create(
            "doc-1",
            new ModelSnapshot
            {
                BaseHash = "base-1", ProjectId = ProjectId, BranchId = "main", ContentRevision = 1,
                Entities = [new WireEntity { Name = "Wall-1", Type = "WallInstance", Data = JsonSerializer.SerializeToElement(new { }) }],
            },
            [wall],
            new Dictionary<string, Guid?> { ["u-1"] = Guid.NewGuid() },
            new AcceptedCheckpointOutcome("native-1", "operation-1", "intent-1", "base-1"),
            Context);
        // The saved file no longer holds the wall: the census has nothing of it.
        var census = new NativeCheckpointCensus(true, new Dictionary<string, Guid?>(), [], SavedStateComparison: true)
        {
            RecoveryContextJson = Context,
        };

        // The census's map is empty and it lists no entries, so Wall-1 comes back in Deleted and
        // the state is Reconcile.
        var plan = checkpoint.Recover("doc-1", ProjectId, census);
        var recovery = new SavedCheckpointRecovery("incarnation-1", 1, ProjectId, checkpoint, plan,
            new Dictionary<string, long>(), []);
        // Delta is read only after Next has been called on the recovery.
        recovery.Next(1, null);

        Assert.Equal(CheckpointRecoveryState.Reconcile, plan.State);
        Assert.Equal(["Wall-1"], plan.Deleted.Select(entry => entry.SourceName));
        Assert.Equal(["Wall-1"], recovery.Delta!.Deleted.Select(entry => entry.SourceName));
        // With a predicate that answers false for every key, the only missing owned key returned
        // is Wall-1.
        Assert.Equal(["Wall-1"], recovery.MissingOwnedServerKeys(_ => false));
    }
}
