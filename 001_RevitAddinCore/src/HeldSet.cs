namespace RevitAddin.Core;

/// <summary>
/// A held cell's captured element.
/// </summary>
/// <param name="Name">The element's name.</param>
/// <param name="InRevit">Whether the captured id was live on its source document.</param>
public readonly record struct HeldElement(string Name, bool InRevit);

/// <summary>
/// An ordered set of held elements.
/// </summary>
public readonly struct HeldSet : IEquatable<HeldSet>
{
    /// <summary>
    /// Null in a default HeldSet; the members treat that as empty, so default equals a set built
    /// from an empty sequence.
    /// </summary>
    private readonly HeldElement[] _elements;

    public HeldSet(IEnumerable<HeldElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // Copied, so later changes to the source do not alter the set.
        _elements = elements.ToArray();
    }

    public IReadOnlyList<HeldElement> Elements => _elements ?? [];
    public int Count => _elements?.Length ?? 0;

    /// <summary>Order-sensitive.</summary>
    public bool Equals(HeldSet other) => Elements.SequenceEqual(other.Elements);
    public override bool Equals(object? obj) => obj is HeldSet other && Equals(other);

    /// <summary>
    /// The hash follows element order, matching the order-sensitive Equals.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = default;
        foreach (HeldElement element in Elements)
        {
            hash.Add(element);
        }
        return hash.ToHashCode();
    }

    public static bool operator ==(HeldSet left, HeldSet right) => left.Equals(right);
    public static bool operator !=(HeldSet left, HeldSet right) => !left.Equals(right);
}
