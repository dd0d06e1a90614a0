namespace RevitAddin.Core;

public enum PersistedBaselineLoad
{
    StaleOnDisk,
    Loaded,
    NothingToLoad,
    Unreadable,
    /// <summary>The reopen log's name for <see cref="NothingToLoad"/>.</summary>
    HadNothingToLoad = NothingToLoad,
    /// <summary>The reopen log's name for <see cref="StaleOnDisk"/>.</summary>
    RejectedAsStale = StaleOnDisk,
}
