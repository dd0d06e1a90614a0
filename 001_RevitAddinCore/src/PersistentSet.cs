/*
 * Keeps a hash set in a mutable builder so that edits happen in place, while Capture turns the
 * current contents into an immutable set and Restore swaps in a builder started from such a set.
 * Later edits never change a captured snapshot, so a caller can capture before a change and
 * restore afterwards to roll it back.
 */
using System.Collections;
using System.Collections.Immutable;

namespace RevitAddin.Core;

/// <summary>
/// A set that can be changed in place and whose contents can be captured as an immutable
/// snapshot and restored from one.
/// </summary>
public sealed class PersistentSet<T> : IReadOnlySet<T>
{
    /// <summary>
    /// Not readonly, because Restore replaces the whole builder rather than editing it.
    /// </summary>
    private ImmutableHashSet<T>.Builder _values;

    public PersistentSet(IEqualityComparer<T>? comparer = null)
    {
        // A null comparer gives the default equality comparer for T.
        _values = ImmutableHashSet.Create(comparer).ToBuilder();
    }

    public int Count => _values.Count;

    public bool Contains(T value) => _values.Contains(value);
    public bool Add(T value) => _values.Add(value);
    public bool Remove(T value) => _values.Remove(value);
    public void UnionWith(IEnumerable<T> values) => _values.UnionWith(values);
    public void Clear() => _values.Clear();
    public bool IsProperSubsetOf(IEnumerable<T> other) => _values.IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<T> other) => _values.IsProperSupersetOf(other);
    public bool IsSubsetOf(IEnumerable<T> other) => _values.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<T> other) => _values.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<T> other) => _values.Overlaps(other);
    public bool SetEquals(IEnumerable<T> other) => _values.SetEquals(other);

    public ImmutableHashSet<T> Capture() => _values.ToImmutable();

    /// <summary>
    /// The new builder takes the saved set's comparer, which replaces the one passed to the
    /// constructor.
    /// </summary>
    public void Restore(ImmutableHashSet<T> saved) => _values = saved.ToBuilder();

    public IEnumerator<T> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
