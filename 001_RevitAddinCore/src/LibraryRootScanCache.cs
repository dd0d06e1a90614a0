using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>One root's memory of its last reading, across restarts.</summary>
public sealed record LibraryRootScanCache(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("files")] List<LibraryRootScanCachedFile> Files);

/// <summary>One part's reading, keeping the stamp it was read under.</summary>
public sealed record LibraryRootScanCachedFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("stamp")] LibraryFileStamp Stamp,
    [property: JsonPropertyName("family")] LibraryFamily Family);

/// <summary>
/// What a reading is a reading of: a family is only as fresh as the two files it was read
/// from, so a part with these left as they were costs nothing to keep.
/// </summary>
public sealed record LibraryFileStamp(
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("modified_ticks")] long ModifiedTicks,
    [property: JsonPropertyName("catalog_size")] long CatalogSize,
    [property: JsonPropertyName("catalog_modified_ticks")] long CatalogModifiedTicks)
{
    /// <param name="catalog">The catalog's entry, or null when the part is listed by none.</param>
    public static LibraryFileStamp Of(LibraryFileEntry family, LibraryFileEntry? catalog) => new(
        family.Length, family.LastWriteTimeUtc.Ticks,
        catalog?.Length ?? 0, catalog?.LastWriteTimeUtc.Ticks ?? 0);
}
