namespace RevitAddin.Core;

public enum PersistedBaselineLoad
{
    StaleOnDisk,
    Loaded,
    NothingToLoad,
    Unreadable,
    HadNothingToLoad,
    RejectedAsStale,
}
