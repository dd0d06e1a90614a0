using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The held buffer of human edits, with the element-key guard always attached.
///
/// Every item that joins is tracked by its element keys, and the only way out
/// is <c>TakeAll()</c>, which clears the items, the key set and the barrier
/// flag together.
/// </summary>
internal sealed class RetainedHumanEdits
{
    private readonly List<SendItem> _items = new();
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);

    /// <summary>`true` once an item without element keys has joined. Such an
    /// item blocks everything until the buffer is flushed.</summary>
    private bool _holdsABarrier;

    public int Count => _items.Count;
    public bool Any(Func<SendItem, bool> predicate) => _items.Any(predicate);

    /// <summary>Whether publishing this item now would jump ahead of a held one.</summary>
    public bool Blocks(SendItem item)
    {
        // An empty buffer blocks nothing, not even an item without element keys.
        if (_items.Count == 0)
        {
            return false;
        }

        // A held barrier, or an item with no element keys, blocks on everything held.
        if (_holdsABarrier || item.ElementKeys is not { Count: > 0 } keys)
        {
            return true;
        }

        // One shared key is enough to block. Example: with {"a", "b"} held, an item with {"b",
        // "c"} blocks, while one with {"c"} does not.
        foreach (var key in keys)
        {
            if (_keys.Contains(key))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Appends an item behind the held ones.</summary>
    public void Add(SendItem item)
    {
        _items.Add(item);
        Track(item);
    }

    /// <summary>Puts items ahead of the held ones, keeping their order.</summary>
    public void InsertOldest(IReadOnlyList<SendItem> items)
    {
        // Keys are tracked as a set, so putting items at the front affects order only, not what
        // Blocks reports.
        _items.InsertRange(0, items);
        foreach (var item in items)
        {
            Track(item);
        }
    }

    /// <summary>The canonical flush: the only way items leave the buffer.</summary>
    public List<SendItem> TakeAll()
    {
        // The items are copied before clearing, so the returned list survives the reset.
        var taken = new List<SendItem>(_items);
        _items.Clear();
        _keys.Clear();
        _holdsABarrier = false;
        return taken;
    }

    private void Track(SendItem item)
    {
        if (item.ElementKeys is not { Count: > 0 } keys)
        {
            _holdsABarrier = true;
            return;
        }
        // Keys only accumulate and are compared ordinally. Only TakeAll removes them.
        _keys.UnionWith(keys);
    }
}
