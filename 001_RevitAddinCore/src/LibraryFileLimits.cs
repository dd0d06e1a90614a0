namespace RevitAddin.Core;

/// <summary>
/// Size limits on the library's own files, checked where a file crosses into memory.
/// SECURITY.md paths 3 and 4.
/// </summary>
/// <remarks>
/// Only three kinds of library-side files are loaded whole: a part atom, the optional type
/// catalog, and the preview <c>Contents</c> stream <see cref="LibraryPreview"/> decodes,
/// plus the PNG bytes it reads from that stream.
/// </remarks>
public static class LibraryFileLimits
{
    /// <summary>
    /// A part atom: <c>application/vnd.adsk.part+xml</c>. 1 MB is generous headroom while
    /// staying small for memory.
    /// </summary>
    public const long PartAtomMaxBytes = 1048576L;

    /// <summary>
    /// The optional type catalog: thousands of rows for a large library. 16 MB keeps a
    /// hostile file from costing the host much memory.
    /// </summary>
    public const long CatalogMaxBytes = 16777216L;

    /// <summary>
    /// The preview <c>Contents</c> stream: a header and a PNG. 1 MB refuses a hostile file
    /// before it is read into memory.
    /// </summary>
    public const long PreviewStreamMaxBytes = 1048576L;

    /// <summary>
    /// The preview PNG inside the stream. 256 KB is above the largest thumbnail expected, so
    /// a larger one is refused.
    /// </summary>
    public const long PreviewPngMaxBytes = 262144L;

    /// <summary>The message a length that is over <paramref name="maxBytes"/> needs, or <c>null</c>.</summary>
    public static string? OverLimit(long length, long maxBytes) =>
        length <= maxBytes ? null : $"is {length} bytes, over the {maxBytes}-byte limit";
}
