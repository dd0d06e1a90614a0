namespace RevitAddin.Core;

using System.Collections.Immutable;

/// <summary>
/// Every family the document already owns when a load starts, by element id.
/// </summary>
/// <remarks>
/// Held to veto occupancy removal: a family that was present before the load must not be removed because of it.
/// </remarks>
public sealed class LoadStartFamilies
{
    private readonly HashSet<long> _ids;

    public LoadStartFamilies(IEnumerable<long> familyIds)
    {
        HashSet<long> ids = new();
        // The sequence is enumerated once, and duplicate ids collapse. Later changes to the source
        // do not reach the set.
        foreach (long id in familyIds)
        {
            ids.Add(id);
        }

        _ids = ids;
    }

    /// <summary>
    /// True unless the family was present before the load.
    /// </summary>
    public bool MayRemove(long familyId) =>
        !_ids.Contains(familyId);
}
