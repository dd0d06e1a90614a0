using System.Collections;

namespace RevitAddin.Core;

/// <summary>
/// Names in the order they are to be authored (or deleted) one after another: the order the
/// planner settled is the order the list hands out, and nothing reorders it afterwards.
/// </summary>
public sealed class SequentialAuthoring<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public SequentialAuthoring(IEnumerable<T> ordered)
    {
        ArgumentNullException.ThrowIfNull(ordered);
        _items = ordered.ToArray();
    }

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
