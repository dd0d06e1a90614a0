using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>The Library area's session parts: IFC export, drawings and the family library.</summary>
public sealed partial class App
{
    /// <summary>
    /// How long the agent's host family-library query may read the open document's families before
    /// it answers not_loaded instead of a short library (the library sweep posts the whole set later).
    /// </summary>
    internal static TimeSpan FamilyLibraryReadBudget { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Turns the family libraries on: the index over the user's remembered library folders, each
    /// family file read through its PartAtom stream, and a first build started in the background.
    /// </summary>
    internal static void StartFamilyLibraries()
    {
        var folders = new LibraryFolderSettings(
            LibraryFolderSettings.DefaultPath(), warning => Log.Warning("[family-libraries] {Warning}", warning));
        FamilyLibraryIndex = NewFamilyLibraryIndex(
            folders.Load, LibraryRootScan.DefaultCacheFolder(), FamilyFileStreams.ReadPartAtom, Log.Logger);
        _ = FamilyLibraryIndex.Rebuild();
    }

    /// <summary>
    /// The library index over <paramref name="folders"/>: each root is scanned with its cache under
    /// <paramref name="cacheFolder"/>, and every file the scan could not read, every refused type
    /// catalog and every folder or cache problem is logged, naming the file and why.
    /// </summary>
    internal static LibraryIndexBuilder NewFamilyLibraryIndex(
        Func<IReadOnlyList<string>> folders, string cacheFolder, Func<string, string?> readPartAtom, ILogger log) =>
        new(folders,
            root =>
            {
                var result = LibraryRootScan.Scan(root, cacheFolder, readPartAtom);
                foreach (var skipped in result.SkippedFiles)
                    log.Warning("[family-libraries] skipped {File}: it could not be read", skipped);
                foreach (var problem in result.CatalogProblems)
                    log.Warning("[family-libraries] type catalog refused: {Problem}", problem);
                if (result.FolderProblem is { } folderProblem)
                    log.Warning("[family-libraries] {Problem}", folderProblem);
                if (result.CacheProblem is { } cacheProblem)
                    log.Information("[family-libraries] {Problem}", cacheProblem);
                log.Information("[family-libraries] {Root}: {Families} families from {Read} files read, {Skipped} skipped",
                    root, result.Families.Count, result.FilesRead, result.SkippedFiles.Count);
                return result;
            },
            (library, ex) => log.Error(ex, "[family-libraries] {Library} could not be read", library));
}
