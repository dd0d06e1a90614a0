/*
 * Keeps the latest items in a lock-guarded queue: Add enqueues and drops the oldest past capacity,
 * and Snapshot copies the contents, oldest first, under the same lock.
 */
namespace RevitAddin.Core;

/// <summary>Bounded, thread-safe buffer of the most recent items.</summary>
public sealed class RecentItems<T>
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Queue<T> _items = new();

    public RecentItems(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
    }

    public void Add(T item)
    {
        lock (_gate)
        {
            _items.Enqueue(item);
            // With capacity 2, adding a, b, c leaves b, c.
            while (_items.Count > _capacity)
            {
                _items.Dequeue();
            }
        }
    }

    public IReadOnlyList<T> Snapshot()
    {
        lock (_gate)
        {
            return [.. _items];
        }
    }
}
