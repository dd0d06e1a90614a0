namespace RevitAddin;

/// <summary>
/// A read-only view of a list whose concrete type is erased: a caller holding it cannot cast it back
/// to the list it wraps and change the items.
/// </summary>
internal sealed class ErasedReadOnlyList<T> : IReadOnlyList<T>
{
    private readonly IList<T> _items;

    public ErasedReadOnlyList(IList<T> items) => _items = items ?? throw new ArgumentNullException(nameof(items));

    public T this[int index] => _items[index];
    public int Count => _items.Count;
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
