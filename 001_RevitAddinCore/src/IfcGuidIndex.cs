namespace RevitAddin.Core;

public static class IfcGuidIndex
{
    /// <summary>Indexes a product's GlobalId for wire validation and fault
    /// messages, and reports a repeat.</summary>
    /// <remarks>
    /// True when the id is new or already owned by this element. Once a second
    /// element claims it, the id is ambiguous and no longer indexed.
    /// </remarks>
    public static bool AddUnique(
        IDictionary<string, long> index, ISet<string> ambiguous, string guid, long elementId) =>
        AddUnique(index, ambiguous, guid, elementId, out _);

    /// <param name="collidedWith">The element ID which already owned <paramref name="guid"/>, for a fault message naming both owners.</param>
    public static bool AddUnique(
        IDictionary<string, long> index, ISet<string> ambiguous, string guid, long elementId,
        out long? collidedWith)
    {
        collidedWith = null;
        // Once a guid is ambiguous, it is refused for every element, including its first owner.
        if (ambiguous.Contains(guid))
        {
            return false;
        }
        if (index.TryGetValue(guid, out var owner) && owner != elementId)
        {
            // An id owned by exactly one element is safe to resolve. Once a
            // second element claims it, its owner is ambiguous.
            index.Remove(guid);
            ambiguous.Add(guid);
            // Set only on the first collision. Later claims return at the ambiguous check with
            // null.
            collidedWith = owner;
            return false;
        }
        // Re-adding by the same owner is idempotent and returns true.
        index[guid] = elementId;
        return true;
    }
}
