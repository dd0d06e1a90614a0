namespace RevitAddin.Core;

using System.Text.Json.Serialization;

/// <summary>
/// How an attached library folder came back on the latest scan: healthy, slow to read, partly unread, only cloud
/// placeholders, or not there.
/// </summary>
/// <param name="Library">The library folder this is about, as the host sees it.</param>
/// <param name="Status"><see cref="Ok"/>, <see cref="Slow"/>, <see cref="Partial"/>, <see cref="Offline"/>, or <see cref="CloudFilesSkipped"/>.</param>
/// <param name="SkippedFiles">Entries not read yet plus cloud placeholders left unread.</param>
/// <param name="ReadFiles">Entries successfully read — the denominator that makes <paramref name="SkippedFiles"/> a coverage statement.</param>
/// <param name="MedianReadSeconds">The sampled read time, only when the folder was slow.</param>
public sealed record LibraryRootStatus(
    [property: JsonPropertyName("library")] string Library,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("skipped_files")] int SkippedFiles,
    [property: JsonPropertyName("read_files")] int ReadFiles,
    [property: JsonPropertyName("median_read_seconds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MedianReadSeconds
)
{
    /// <summary>A readable folder.</summary>
    public const string Ok = "ok";

    /// <summary>A readable folder whose sampled median read was too slow.</summary>
    public const string Slow = "slow";

    /// <summary>Part of the folder was not read yet.</summary>
    public const string Partial = "partial";

    /// <summary>The folder was not reached at all.</summary>
    public const string Offline = "offline";

    /// <summary>The scan left cloud placeholders unread.</summary>
    public const string CloudFilesSkipped = "cloud_files_skipped";

    /// <summary>
    /// Status precedence is slow, then partial, then cloud-only, then ok. SkippedFiles counts
    /// unread entries and placeholders whatever status wins. For example, a slow folder with 2
    /// unread entries still reports "slow" with SkippedFiles 2. The median is dropped unless slow.
    /// </summary>
    public static LibraryRootStatus Of(string library, bool slow, int notReadYet, int placeholders, int readFiles, double? medianReadSeconds) =>
        new(
            library,
            slow ? Slow : notReadYet > 0 ? Partial : placeholders > 0 ? CloudFilesSkipped : Ok,
            notReadYet + placeholders,
            readFiles,
            slow ? medianReadSeconds : null);

    /// <summary>A folder the scan did not reach at all.</summary>
    public static LibraryRootStatus OfflineLibrary(string library) =>
        new(library, Offline, 0, 0, null);
}
