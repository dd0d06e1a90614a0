namespace RevitAddin.Core;

/// <summary>
/// The limits a library folder scan is measured against.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="ProbeFileCount"/> and <paramref name="SlowMedianRead"/> drive the sampled-read probe.
/// </para>
/// <para>
/// <paramref name="RootReadBudget"/> and <paramref name="FolderListTimeout"/> bound the underlying folder walk.
/// </para>
/// </remarks>
public sealed record LibraryScanLimits(
    int ProbeFileCount,
    TimeSpan SlowMedianRead,
    TimeSpan RootReadBudget,
    TimeSpan FolderListTimeout)
{
    /// <summary>
    /// Probe 5 files; a median read above 500 ms marks the folder slow. The whole root gets 120 s,
    /// and one folder listing gets 60 s.
    /// </summary>
    public static LibraryScanLimits Default { get; } = new(
        ProbeFileCount: 5,
        SlowMedianRead: TimeSpan.FromMilliseconds(500),
        RootReadBudget: TimeSpan.FromSeconds(120),
        FolderListTimeout: TimeSpan.FromSeconds(60));

    /// <summary>
    /// True when the attributes mark a file whose data is not local: <see cref="FileAttributes.Offline"/>, recall on open, or recall on data access.
    /// </summary>
    public static bool IsCloudPlaceholder(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

    // RECALL_ON_DATA_ACCESS (0x400000) and RECALL_ON_OPEN (0x40000). .NET has no named members for the recall bits, hence the casts.
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
}
