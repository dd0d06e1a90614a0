namespace RevitAddin.Core;

/// <summary>One live level and the edit the guard wants applied to it. Keyed by <see cref="ElementId"/> so the write never re-resolves the level by name.</summary>
/// <param name="NewIsBuildingStory">The storey mark to apply (CPD-0040); null writes nothing. Reconcile-only: the diff computes no marks, and rebuilds persist the plan's creation-time mark.</param>
public readonly record struct LevelUpdate(
    long ElementId,
    string CurrentName,
    LevelUpdateKind Kind,
    string NewName,
    double? NewElevationMeters,
    bool? NewIsBuildingStory = null);
