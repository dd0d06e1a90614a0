/*
 * Holds a bounded least-recently-used cache of PNG previews, all guarded by one lock. The
 * dictionary finds each entry's node in the recency list, whose front is the most recently touched
 * entry. Clear advances a generation counter. A caller reads Generation before rendering and
 * passes it to Set, so a preview rendered before a Clear is discarded.
 */
namespace RevitAddin.Core;

/// <summary>
/// The bounded preview seam between the authenticated UI and Revit's bindings-free external
/// event. Entries are immutable snapshots; every access refreshes the logical-time recency.
/// </summary>
public sealed class FamilyTypePreviewCache
{
    public const int DefaultCapacity = 128;

    private readonly object _gate = new();
    private readonly Dictionary<FamilyTypePreviewIdentity, LinkedListNode<Entry>> _entries = new();
    private readonly LinkedList<Entry> _recency = new();
    private readonly int _capacity;
    private long _generation;

    public FamilyTypePreviewCache(int capacity = DefaultCapacity)
    {
        // The capacity must be at least one.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public long Generation { get { lock (_gate) return _generation; } }
    public int Count { get { lock (_gate) return _entries.Count; } }

    public bool TryGet(FamilyTypePreviewIdentity identity, out byte[]? png)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(identity, out var node))
            {
                png = null;
                return false;
            }
            // Moving the node to the front counts a read as a use.
            _recency.Remove(node);
            _recency.AddFirst(node);
            png = node.Value.Png;
            return true;
        }
    }

    public void Set(FamilyTypePreviewIdentity identity, byte[] png, long generation)
    {
        lock (_gate)
        {
            // For example, a caller reads generation 3, Clear raises it to 4, and Set(..., 3) then
            // stores nothing.
            if (generation != _generation) return; // superseded by a catalog mutation
            // Replacing an identity removes its old node, so the list and the dictionary stay the
            // same size.
            if (_entries.TryGetValue(identity, out var existing)) _recency.Remove(existing);
            _entries[identity] = _recency.AddFirst(new Entry(identity, png));
            // Eviction takes from the tail. With capacity 128, inserting a 129th identity removes
            // the least recently touched one.
            while (_entries.Count > _capacity)
            {
                var expired = _recency.Last!.Value;
                _entries.Remove(expired.Identity);
                _recency.RemoveLast();
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _recency.Clear();
            _generation++;
        }
    }

    /// <summary>
    /// The entry keeps its identity so that eviction from the tail can remove the matching
    /// dictionary key.
    /// </summary>
    private readonly record struct Entry(FamilyTypePreviewIdentity Identity, byte[] Png);
}
