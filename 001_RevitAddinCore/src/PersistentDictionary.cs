using System.Collections;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Core;

/// <summary>
/// A mutable dictionary whose contents can be captured as an immutable
/// snapshot and restored later.
///
/// <para>All members work on an <see cref="ImmutableDictionary{TKey,TValue}.Builder"/>.
/// <see cref="Capture"/> returns the builder's immutable form, which later
/// writes do not disturb; <see cref="Restore"/> continues from a new builder
/// over a saved snapshot.</para>
///
/// <para>Write members mirror Dictionary&lt;TKey, TValue&gt;: <see cref="Add"/>
/// throws on a duplicate key, <see cref="TryAdd"/> ignores it, and the indexer's
/// setter overwrites it.</para>
/// </summary>
public sealed class PersistentDictionary<TKey, TValue>
    : IReadOnlyDictionary<TKey, TValue>
    where TKey : notnull
{
    /// <summary>
    /// This field is not readonly because Restore swaps in a builder made from the snapshot. That
    /// builder brings the snapshot's own key comparer, which replaces the one given to the
    /// constructor.
    /// </summary>
    private ImmutableDictionary<TKey, TValue>.Builder _values;

    /// <summary>
    /// Creates an empty dictionary using <paramref name="comparer"/>, or the
    /// default comparer when none is given.
    /// </summary>
    public PersistentDictionary(IEqualityComparer<TKey>? comparer = null) =>
        _values = ImmutableDictionary.Create<TKey, TValue>(comparer).ToBuilder();

    public TValue this[TKey key]
    {
        // Throws KeyNotFoundException for a missing key; use TryGetValue where absence is
        // expected.
        get => _values[key];
        // Overwrites an existing key without throwing, unlike Add.
        set => _values[key] = value;
    }

    /// <inheritdoc cref="ImmutableDictionary{TKey,TValue}.Keys"/>
    public IEnumerable<TKey> Keys => _values.Keys;

    /// <inheritdoc cref="ImmutableDictionary{TKey,TValue}.Values"/>
    public IEnumerable<TValue> Values => _values.Values;

    public int Count => _values.Count;

    public bool ContainsKey(TKey key) => _values.ContainsKey(key);

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value) =>
        _values.TryGetValue(key, out value);

    /// <summary>
    /// Dictionary&lt;TKey, TValue&gt;.Add — throws on a duplicate key. Use the
    /// indexer where overwriting an existing value is the intent.
    /// </summary>
    public void Add(TKey key, TValue value) => _values.Add(key, value);

    /// <summary>
    /// Dictionary&lt;TKey, TValue&gt;.TryAdd — adds the value unless the key
    /// is already present.
    /// </summary>
    public bool TryAdd(TKey key, TValue value) => _values.TryAdd(key, value);

    /// <inheritdoc cref="ImmutableDictionary{TKey,TValue}.Remove"/>
    public bool Remove(TKey key) => _values.Remove(key);

    /// <summary>Dictionary&lt;TKey, TValue&gt;.Clear.</summary>
    public void Clear() => _values.Clear();

    /// <summary>
    /// The current contents as an immutable snapshot.
    /// </summary>
    public ImmutableDictionary<TKey, TValue> Capture() => _values.ToImmutable();

    /// <summary>
    /// Back to a snapshot taken by <see cref="Capture"/>; later writes go to a
    /// new builder and leave the snapshot unchanged.
    /// </summary>
    public void Restore(ImmutableDictionary<TKey, TValue> saved) => _values = saved.ToBuilder();

    /// <summary>
    /// Enumerates the live builder, so a write during the loop makes the enumerator throw. Iterate
    /// over Capture() when the loop has to write.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
        _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
