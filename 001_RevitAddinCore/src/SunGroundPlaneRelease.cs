namespace RevitAddin.Core;

/// <summary>
/// Decides when an element's level stamp must be released: the element's reference
/// level was among the levels a batch deleted, and no level was carried back
/// afterwards, so Revit has cleared the element's reference.
/// </summary>
public static class SunGroundPlaneRelease
{
    /// <summary>The level id that stands for "no level".</summary>
    public const long NoLevel = -1;

    /// <summary>The element's ORIGINAL level is in the batch's deletion set. This alone
    /// is insufficient: the element may have been carried to another level.</summary>
    public static bool StandsOnADeletedLevel(long levelBefore, IReadOnlySet<long> deletedLevels)
    {
        ArgumentNullException.ThrowIfNull(deletedLevels);
        // Only the level before the batch is checked. ClearedByTheDeletion also requires the level
        // afterwards to be NoLevel, so an element carried to another level keeps its stamp.
        return deletedLevels.Contains(levelBefore);
    }

    /// <summary>True exactly when this element lost its level: its level was
    /// deleted, and no level was carried back afterward — keeping the stamp would pin
    /// it to a level that is gone.</summary>
    public static bool ClearedByTheDeletion(
        long levelBefore,
        long levelAfter,
        IReadOnlySet<long> deletedLevels)
        => StandsOnADeletedLevel(levelBefore, deletedLevels) && levelAfter == NoLevel;
}
