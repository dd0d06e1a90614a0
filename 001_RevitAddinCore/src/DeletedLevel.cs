namespace RevitAddin.Core;

/// <summary>
/// The identity a deleted Level carried. Change Events deliver only
/// ids and values that are AFTER the deletion, so the design's story
/// has to be read off the victim before it is gone.
/// </summary>
public readonly record struct DeletedLevel(
    long ElementId, LevelIdentityEntry Story);
