/*
 * Each test makes its own metric project and stores a string on its first level through
 * FennoRaReverseReadBaselineStamp inside a committed transaction. The tests then check three
 * things: the string survives SaveAs and reopening, Require throws InvalidOperationException
 * naming the element id when the stored text differs, and writing a repeated value or null reports
 * whether anything changed. Saved files go under a per-instance temp folder that Dispose deletes.
 */
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// The reverse-read baseline evidence the add-in keeps on an element in the document's own storage:
/// written in a transaction, kept through a save, and read back when the saved file is reopened.
/// </summary>
public sealed class ReverseReadBaselineStampTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "reverse-stamp-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static Level FirstLevel(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First();

    /// <summary>
    /// Revit only allows model changes inside a started transaction. This helper commits and
    /// returns Write's result, so tests can assert whether the write changed anything.
    /// </summary>
    private static T InTransaction<T>(Document document, Func<T> write)
    {
        using var transaction = new Transaction(document, "stamp");
        transaction.Start();
        T result = write();
        transaction.Commit();
        return result;
    }

    [Fact]
    public void TheBaselineWrittenBeforeASaveIsReadAfterTheFileIsReopened()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var level = FirstLevel(document);
        Assert.True(InTransaction(document, () => FennoRaReverseReadBaselineStamp.Write(level, "{\"elevation\":0}")));
        string path = Path.Combine(_folder, "bound.rvt");
        document.SaveAs(path);
        document.Close(false);

        var reopened = new Application().OpenDocumentFile(path);
        // The reopened document keeps the element ids, so the old level's id finds the same level
        // again.
        var again = (Level)reopened.GetElement(level.Id);

        Assert.Equal("{\"elevation\":0}", FennoRaReverseReadBaselineStamp.Read(again));
        FennoRaReverseReadBaselineStamp.Require(again, "{\"elevation\":0}");
    }

    [Fact]
    public void EvidenceThatDiffersFromTheExpectedBaselineIsRefused()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var level = FirstLevel(document);
        InTransaction(document, () => FennoRaReverseReadBaselineStamp.Write(level, "{\"elevation\":0}"));

        var refused = Assert.Throws<InvalidOperationException>(
            () => FennoRaReverseReadBaselineStamp.Require(level, "{\"elevation\":3}"));
        // The refusal message has to contain the level's id, written as its numeric Value.
        Assert.Contains(level.Id.Value.ToString(), refused.Message);
    }

    [Fact]
    public void ANullBaselineRemovesTheEvidenceAndARepeatedWriteChangesNothing()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var level = FirstLevel(document);
        InTransaction(document, () => FennoRaReverseReadBaselineStamp.Write(level, "a"));

        // Writing the same "a" again returns false because nothing changes. Writing null returns
        // true and removes the stamp, so Read gives null and Require for "a" then throws.
        Assert.False(InTransaction(document, () => FennoRaReverseReadBaselineStamp.Write(level, "a")));
        Assert.True(InTransaction(document, () => FennoRaReverseReadBaselineStamp.Write(level, null)));
        Assert.Null(FennoRaReverseReadBaselineStamp.Read(level));
        Assert.Throws<InvalidOperationException>(() => FennoRaReverseReadBaselineStamp.Require(level, "a"));
    }
}
