using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// What a Library root came back with. Families are in path order, and every part that
/// could not be read and every catalog that could not be read is named here, so scanning
/// can never fail without the reason being on screen.
/// </summary>
public sealed record LibraryRootScanResult(
    IReadOnlyList<LibraryFamily> Families,
    IReadOnlyList<string> SkippedFiles,
    IReadOnlyList<string> CatalogProblems,
    string? CacheProblem,
    int FilesRead,
    // Why the folder produced nothing. OfflineLibrary means the drive or the path could not
    // be reached at all, which is a different complaint from the files inside it failing to
    // read, so the UI must never call one the other.
    LibraryRootStatus Status,
    string? FolderProblem);
