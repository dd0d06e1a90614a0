/*
 * The tests create documents with a fresh Application, write an AcceptedCheckpoint into the
 * document's extensible storage through AcceptedCheckpointStorage inside a transaction, and read
 * it back with ReadStored. One test round-trips the document through SaveAs, Close and
 * OpenDocumentFile and compares the JSON. Another writes the chunked storage by hand, with an
 * altered first chunk but the original digest, and expects a FormatException and a checkpoint
 * problem. The third checks that a checkpoint for another project cannot overwrite the stored one.
 * Saved files go to a per-instance temporary folder that Dispose removes.
 */
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// The accepted checkpoint kept in the document's own storage: written in the add-in's
/// transaction, carried through a save, read back from the reopened file, and refused when what
/// is stored no longer matches its digest.
/// </summary>
public sealed class AcceptedCheckpointStorageTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each test instance its own folder, so repeated runs never share saved
    /// files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "accepted-checkpoint-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static AcceptedCheckpoint Checkpoint(string projectId, string design)
    {
        // Each value derives from the design letter, so checkpoints are told apart by BaseHash:
        // design "c" gives base-c.
        var snapshot = new ModelSnapshot { BaseHash = "base-" + design, ProjectId = projectId, Entities = [] };
        return AcceptedCheckpoint.Create("document-key", snapshot, [], new Dictionary<string, Guid?>(),
            new AcceptedCheckpointOutcome("native-" + design, "operation-" + design, "intent-" + design, snapshot.BaseHash));
    }

    private static void Write(Document document, AcceptedCheckpoint checkpoint)
    {
        // Storage writes need an open transaction, so the helper wraps Write in one and commits
        // it.
        using var transaction = new Transaction(document, "Record the accepted model");
        transaction.Start();
        AcceptedCheckpointStorage.Write(document, checkpoint);
        transaction.Commit();
    }

    [Fact]
    public void AnAcceptedCheckpointIsRecoveredFromTheSavedAndReopenedDocument()
    {
        var application = new Application();
        var document = application.NewProjectDocument(UnitSystem.Metric);
        var accepted = Checkpoint("project-1", "a");
        Write(document, accepted);
        string path = Path.Combine(_folder, "model.rvt");
        document.SaveAs(path);
        document.Close(false);

        var reopened = application.OpenDocumentFile(path);

        // Comparing the serialized JSON checks that every field survived the save, and a null
        // ReadProblem shows recovery finds nothing wrong in the reopened file.
        Assert.Equal(accepted.ToJson(), AcceptedCheckpointStorage.ReadStored(reopened)?.ToJson());
        Assert.Null(RevitStoredProjectRecovery.ReadProblem(reopened));
    }

    [Fact]
    public void AStoredCheckpointWhoseChunksNoLongerMatchTheirDigestIsRefusedAsTheCheckpointProblem()
    {
        var application = new Application();
        var document = application.NewProjectDocument(UnitSystem.Metric);
        // A chunk size of 64 splits the JSON into several strings, and the next line requires more
        // than one, so the chunked layout is the one exercised.
        var chunks = CheckpointStorageCodec.EncodeChunks(Checkpoint("project-1", "b").ToJson(), 64);
        Assert.True(chunks.Chunks.Count > 1);
        var builder = new SchemaBuilder(AcceptedCheckpointStorage.ChunkSchemaGuid);
        builder.SetSchemaName("FennoRaAcceptedCheckpointChunks");
        builder.AddArrayField(AcceptedCheckpointStorage.ChunksFieldName, typeof(string));
        builder.AddSimpleField(AcceptedCheckpointStorage.DigestFieldName, typeof(string));
        // Lookup returns the schema when an earlier write already registered it; Finish is called
        // only when none exists yet.
        var entity = new Entity(Schema.Lookup(AcceptedCheckpointStorage.ChunkSchemaGuid) ?? builder.Finish());
        var tampered = chunks.Chunks.ToList();
        // The first chunk is altered, while the digest set below is the one computed from the
        // unaltered chunks.
        tampered[0] = tampered[0].Replace('a', 'b');
        entity.Set(AcceptedCheckpointStorage.ChunksFieldName, (IList<string>)tampered);
        entity.Set(AcceptedCheckpointStorage.DigestFieldName, chunks.Sha256);
        using (var transaction = new Transaction(document, "tamper"))
        {
            transaction.Start();
            document.ProjectInformation.SetEntity(entity);
            transaction.Commit();
        }

        // The same mismatch surfaces two ways: ReadStored throws, and ReadProblem reports a
        // problem whose Part is "checkpoint".
        Assert.Throws<FormatException>(() => AcceptedCheckpointStorage.ReadStored(document));
        Assert.Equal("checkpoint", RevitStoredProjectRecovery.ReadProblem(document)?.Part);
    }

    [Fact]
    public void ACheckpointOfAnotherProjectMayNotReplaceTheStoredOne()
    {
        var application = new Application();
        var document = application.NewProjectDocument(UnitSystem.Metric);
        Write(document, Checkpoint("project-1", "c"));

        // Any exception type satisfies the test. The failed write's transaction is disposed
        // without a commit, so Revit rolls it back, and the stored BaseHash must still be base-c.
        Assert.ThrowsAny<Exception>(() => Write(document, Checkpoint("project-2", "d")));
        Assert.Equal("base-c", AcceptedCheckpointStorage.ReadStored(document)!.Snapshot.BaseHash);
    }
}
