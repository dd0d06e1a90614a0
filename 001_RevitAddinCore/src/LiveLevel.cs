namespace RevitAddin.Core;

/// <summary>
/// One level of the project's, as the reconcile reads it — everything
/// <see cref="LevelIdentityPlanner.Plan"/> needs to claim it.
/// </summary>
// StampUid is the stamped uid as found, empty for a level that carries none.
// Baseline is the level's last accepted state: the drift test's reference frame, so a
// level nobody touched reads as untouched while a human's edit stays distinguishable
// (LevelDrift.HumanMovedFields). WrittenIsBuildingStory is the building-story flag as
// last written. InheritedFromAnotherProject and IsMonitoringLinkElement keep a level
// from being claimed by a template bind.
public readonly record struct LiveLevel(
    long ElementId,
    string Name,
    double ElevationMeters,
    bool Maintained,
    string StampUid,
    bool IsBuildingStory = true,
    LevelState? Baseline = null,
    bool? WrittenIsBuildingStory = null,
    bool InheritedFromAnotherProject = false,
    bool IsMonitoringLinkElement = false)
{
    /// <summary>
    /// Built fresh from the current fields on every read, so it never lags them; the trailing three
    /// values are fixed rather than read from the level.
    /// </summary>
    public LevelState State => new(Name, ElevationMeters, StampUid, IsBuildingStory, LevelField.None, 0L, false);
}
