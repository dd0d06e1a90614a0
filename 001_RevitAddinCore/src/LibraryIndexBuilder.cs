using System.Collections.Concurrent;

namespace RevitAddin.Core;

/// <summary>One file as the library disk sees it: path, size, time of the last write and attributes.
/// </summary>
public sealed record LibraryFileEntry(string Path, long Length, DateTime LastWriteTimeUtc, FileAttributes Attributes);

/// <summary>
/// The disk under one library: enumerates the <c>.rfa</c> members and <c>.txt</c> catalogues
/// beneath the root together with their sizes and times, or <b>throws</b> when the root
/// cannot be enumerated. An empty list is an empty disk.
/// </summary>
public sealed record LibraryDisk(Func<string, IReadOnlyList<LibraryFileEntry>> ListFiles, IClock Clock)
{
    /// <summary>
    /// Unreadable subfolders are skipped rather than ending the walk. A missing root still throws,
    /// as LibraryDisk's contract requires.
    /// </summary>
    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        MatchCasing = MatchCasing.CaseInsensitive,
    };

    /// <summary>The process disk: real <see cref="DirectoryInfo.EnumerateFiles(string, EnumerationOptions)"/>
    /// enumeration over the library root, with the file system times and sizes, and the system clock.</summary>
    public static LibraryDisk Real { get; } = new(List, new SystemClock());

    /// <summary>
    /// Every file is listed and then filtered by name. ToList forces the walk here, so enumeration
    /// errors surface inside this call.
    /// </summary>
    private static IReadOnlyList<LibraryFileEntry> List(string root) => new DirectoryInfo(root)
        .EnumerateFiles("*", Recursive)
        .Where(file => IsFamilyOrCatalog(file.Name))
        .Select(file => new LibraryFileEntry(file.FullName, file.Length, file.LastWriteTimeUtc, file.Attributes))
        .ToList();

    /// <summary>
    /// Case-insensitive, so "Door.RFA" and "catalog.TXT" both match.
    /// </summary>
    private static bool IsFamilyOrCatalog(string name) =>
        name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
}
