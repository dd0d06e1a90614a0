/*
 * Writes one level twice in a fresh metric document, first committed and then rolled back, each
 * time inside a transaction whose finalizer wraps a capture begun from one shared buffer. The
 * buffer is drained after each write, so each batch holds only that transaction's warnings. The
 * test then checks that the committed batch keeps the observed divergence naming the level, and
 * that the rolled-back batch keeps none but counts the pattern once as rolled back.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Warnings Revit raises while the forward apply writes are captured per transaction: the
/// transaction's finalizer completes the capture with its outcome, so a committed write keeps its
/// allow-listed divergences and a rolled-back one keeps none and counts its warnings as rolled back.
/// </summary>
public sealed class WarningCaptureTests
{
    private static readonly Guid RoomNotEnclosed = BuiltInFailures.RoomFailures.RoomNotEnclosed.Guid;

    [Fact]
    public void A_committed_write_keeps_its_warnings_and_a_rolled_back_one_does_not()
    {
        Document document = new Application().NewProjectDocument(UnitSystem.Metric);
        var buffer = new WarningCaptureBuffer();
        int completed = 0;

        long committedLevel = Write(document, buffer, () => completed++, commit: true);
        CapturedWarningBatch afterCommit = buffer.Drain();
        Write(document, buffer, () => completed++, commit: false);
        CapturedWarningBatch afterRollback = buffer.Drain();

        // Each Write's finalizer runs the completion callback once, so two writes give 2.
        Assert.Equal(2, completed);
        CapturedWarning divergence = Assert.Single(afterCommit.Divergences);
        Assert.Equal(RoomNotEnclosed, divergence.FailureId);
        Assert.Equal([committedLevel], divergence.FailingElementIds);
        Assert.Equal(0, Assert.Single(afterCommit.Patterns).RolledBackCount);

        Assert.Empty(afterRollback.Divergences);
        Assert.Equal(1, Assert.Single(afterRollback.Patterns).RolledBackCount);
    }

    private static long Write(Document document, WarningCaptureBuffer buffer, Action completed, bool commit)
    {
        WarningCaptureTransaction capture = buffer.BeginTransaction();
        using var transaction = new Transaction(document, "FennoRa: write");
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        // The finalizer is set before Start so it sees the transaction's outcome.
        options.SetTransactionFinalizer(new RevitWarningCaptureFinalizer(capture, null, completed));
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();
        Level level = Level.Create(document, 12.0);
        // The warning is observed while the transaction is still open. The finalizer later settles
        // it as committed or rolled back.
        capture.Observe(RoomNotEnclosed, RevitWarningIntentRules.ByFailureId.ContainsKey(RoomNotEnclosed),
            () => "Room is not in a properly enclosed region", () => [level.Id.Value], _ => null);
        if (commit) transaction.Commit(); else transaction.RollBack();
        // After a rollback this id names a level that is gone, so the second caller ignores it.
        return level.Id.Value;
    }
}
