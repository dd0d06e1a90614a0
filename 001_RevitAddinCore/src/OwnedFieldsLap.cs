namespace RevitAddin.Core;

/// <summary>
/// The element ids the fields read takes: every owned element beside the
/// story levels, distinct and sorted so the list does not depend on
/// iteration order.
/// </summary>
public static class OwnedFieldsLap
{
    /// <exception cref="ArgumentNullException">A parameter is null.</exception>
    public static List<long> Ids(IEnumerable<long> ownedElementIds, IEnumerable<long> storyLevelIds)
    {
        ArgumentNullException.ThrowIfNull(ownedElementIds);
        ArgumentNullException.ThrowIfNull(storyLevelIds);
        // An id that is both owned and a story level appears once. For example, {7,3} and {3,5}
        // give [3,5,7].
        return ownedElementIds.Concat(storyLevelIds).Distinct().Order().ToList();
    }
}
