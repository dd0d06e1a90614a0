using System.Collections;

namespace RevitAddin.Core;

// Value-equality wrapper over a sequence. Two EquatableArray<T> are equal when
// their items are pairwise equal, so records holding one don't leak reference
// equality up through the tree.
[System.Runtime.CompilerServices.CollectionBuilder(typeof(EquatableArray), nameof(EquatableArray.Create))]
public readonly struct EquatableArray<T>(IReadOnlyList<T> items) :
    IEquatable<EquatableArray<T>>, IReadOnlyList<T>
    where T : IEquatable<T>
{
    /// <summary>
    /// A default-constructed struct carries a null list. Falling back to empty makes it equal to an
    /// empty array and gives it the same hash.
    /// </summary>
    private IReadOnlyList<T> Items => items ?? [];
    public T this[int index] => Items[index];
    public int Count => Items.Count;
    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Equality follows item order, so the same items in a different order are not equal.
    /// </summary>
    public bool Equals(EquatableArray<T> other) => Items.SequenceEqual(other.Items);
    public override bool Equals(object? obj) => obj is EquatableArray<T> other && Equals(other);
    /// <summary>
    /// The hash folds items in order, which keeps it consistent with SequenceEqual. T's own hash
    /// must agree with its Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var x in Items) hash.Add(x);
        return hash.ToHashCode();
    }
    public static bool operator ==(EquatableArray<T> left, EquatableArray<T> right) => left.Equals(right);
    public static bool operator !=(EquatableArray<T> left, EquatableArray<T> right) => !left.Equals(right);

    /// <summary>An array of items as a value-equal sequence.</summary>
    public static implicit operator EquatableArray<T>(T[] items) => new(items);
}

/// <summary>Builds an <see cref="EquatableArray{T}"/> from a collection expression.</summary>
public static class EquatableArray
{
    public static EquatableArray<T> Create<T>(ReadOnlySpan<T> items) where T : IEquatable<T> => new(items.ToArray());
}
