/*
 * Keeps one document's bindings, indexed by element id, and answers ownership by comparing the
 * captured binding with the binding's current lookup and the element's live unique id; only the
 * constructor writes the index.
 */
namespace RevitAddin.Core;

/// <summary>
/// A frozen ownership/identity screen with its nonmutating proof inputs.
/// </summary>
internal sealed class BoundOwnershipSnapshot
{
    private readonly Func<long, string?> _liveUniqueId;
    private readonly Func<string, BoundElement?> _current;
    private readonly Dictionary<long, KeyValuePair<string, BoundElement>> _bindings = new();

    public BoundOwnershipSnapshot(
        string documentKey,
        IEnumerable<KeyValuePair<string, BoundElement>> bindings,
        Func<string, BoundElement?> current,
        Func<long, string?> liveUniqueId)
    {
        _current = current;
        _liveUniqueId = liveUniqueId;
        foreach (var b in bindings)
        {
            // A null document key admits no bindings, so Owns then returns false for every id.
            if (documentKey is not null && b.Value.DocumentKey == documentKey)
            {
                // With duplicate element ids, the first binding kept wins and later ones are
                // ignored.
                _bindings.TryAdd(b.Value.ElementId, b);
            }
        }
    }

    public bool Owns(long id)
    {
        if (!_bindings.TryGetValue(id, out var entry)) { return false; }
        var b = entry.Value;
        var stored = _current(entry.Key);
        // Ownership holds only while the binding is unchanged and the element still carries its
        // captured, non-empty unique id.
        return stored is not null
            && stored.ElementId == b.ElementId
            && stored.DocumentKey == b.DocumentKey
            && stored.UniqueId == b.UniqueId
            && !string.IsNullOrEmpty(b.UniqueId)
            && _liveUniqueId(id)?.Equals(b.UniqueId, StringComparison.Ordinal) == true;
    }
}
