/*
 * Saves a renamed door family from one new project into a library folder, indexes that folder with
 * LibraryFolders.PartAtomOf as the file reader, then loads the indexed family into a second
 * project inside a ForwardOperation. The element ids present before and after the load give
 * exactly what the load added, and that set is what the operation is asked to keep. The test then
 * checks the load outcome and the second project's families.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>A library family loaded into the project inside the apply pass's observed operation, as the creators load one.</summary>
public sealed class LibraryLoadTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "family-load-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Joins the ids of element types and of instances, so a snapshot taken before and after the
    /// load yields every added element of either kind.
    /// </summary>
    private static HashSet<long> AllIds(Document document)
        => new FilteredElementCollector(document).WhereElementIsElementType().ToElementIds()
            .Concat(new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds())
            .Select(id => id.Value).ToHashSet();

    [Fact]
    public async Task AnIndexedLibraryFamilyIsLoadedIntoTheProjectInsideTheApplyOperation()
    {
        var source = IfcDocuments.Project();
        // Renaming the source family makes the saved file, the index entry and the loaded family
        // all carry the name the assertions look for.
        IfcDocuments.InTransaction(source, () => new FilteredElementCollector(source).OfClass(typeof(Family)).Cast<Family>()
            .First(f => f.Name == "M_Single-Flush").Name = "Office Door");
        string folder = Path.Combine(_root, "Office");
        LibraryFolders.SaveFamily(source, "Office Door", folder);
        var log = new LoggerConfiguration().CreateLogger();
        // The cache sits under the same temporary root as the library folder, so Dispose removes
        // both.
        var index = App.NewFamilyLibraryIndex(() => [folder], Path.Combine(_root, "cache"), LibraryFolders.PartAtomOf, log);
        Assert.True(await index.Rebuild());
        var family = Assert.Single(index.Current.Families);
        var project = IfcDocuments.Project();
        var loader = new RevitLibraryFamilyLoader(() => project,
            () => new RevitDialogCancelGuard(new UIApplication(project.Application), log, RevitLibraryFamilyLoader.LogContext), log, () => null);

        LibraryLoadOutcome outcome;
        using (var operation = new ForwardOperation(project))
        {
            var before = AllIds(project);
            outcome = loader.Load([new LibraryFamilyLoad(family, [], false)]);
            var added = AllIds(project).Except(before).ToList();
            // Keep gets only the added ids; Committed shows the operation accepted the load as its
            // change.
            Assert.Equal(TransactionStatus.Committed, operation.Keep(project, added));
        }

        Assert.Equal(["Office Door"], outcome.Loaded);
        Assert.Empty(outcome.Failures);
        Assert.Contains(new FilteredElementCollector(project).OfClass(typeof(Family)).Cast<Family>(), f => f.Name == "Office Door");
    }
}
