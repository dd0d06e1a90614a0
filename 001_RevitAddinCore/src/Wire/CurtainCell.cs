/*
 * Holds one curtain cell as an immutable record: two long grid indices and four double bounds
 * along the u and v directions, each read from and written to a snake_case JSON name. Every
 * property is required and init-only, backed by a private readonly field, so values are fixed once
 * an object initializer or a with-expression finishes. Equality, hashing and printing all defer to
 * the base record first and then walk the six fields in the same order. The private copy
 * constructor is what with-expressions use.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A CurtainCell determines the panel's placement on curtain grid intersections.
/// </summary>
public sealed record CurtainCell : WireEntityData
{
    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(CurtainCell);

    /// <summary>
    /// The ending u index.
    /// </summary>
    [JsonPropertyName("u_end")]
    public required double UEnd
    {
        // The init accessor writes the backing field directly, so a value is set only in an object
        // initializer, during deserialization, or through the copy constructor behind a
        // with-expression; nothing here checks that UStart lies below UEnd or that indices are
        // non-negative.
        get => uEnd;
        init => uEnd = value;
    }

    /// <summary>
    /// The u index.
    /// </summary>
    [JsonPropertyName("u_index")]
    public required long UIndex
    {
        get => uIndex;
        init => uIndex = value;
    }

    /// <summary>
    /// The starting u index.
    /// </summary>
    [JsonPropertyName("u_start")]
    public required double UStart
    {
        get => uStart;
        init => uStart = value;
    }

    /// <summary>
    /// The ending v index.
    /// </summary>
    [JsonPropertyName("v_end")]
    public required double VEnd
    {
        get => vEnd;
        init => vEnd = value;
    }

    /// <summary>
    /// The v index.
    /// </summary>
    [JsonPropertyName("v_index")]
    public required long VIndex
    {
        get => vIndex;
        init => vIndex = value;
    }

    /// <summary>
    /// The starting v index.
    /// </summary>
    [JsonPropertyName("v_start")]
    public required double VStart
    {
        get => vStart;
        init => vStart = value;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new global::System.Text.StringBuilder();
        _ = builder.Append("CurtainCell");
        _ = builder.Append(" { ");
        // PrintMembers returns true here, so a space is always added before the closing brace;
        // when the base adds nothing, a cell prints as "CurtainCell { UEnd = 2, UIndex = 1, UStart
        // = 1, VEnd = 3, VIndex = 0, VStart = 2 }", with doubles formatted by the current culture.
        if (PrintMembers(builder))
        {
            _ = builder.Append(' ');
        }

        _ = builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(global::System.Text.StringBuilder builder)
    {
        // The comma separator is written only if the base record printed something, which keeps
        // the output free of a leading comma when the base has no members to show.
        if (base.PrintMembers(builder))
        {
            _ = builder.Append(", ");
        }

        _ = builder.Append("UEnd = ");
        _ = builder.Append(UEnd);
        _ = builder.Append(", UIndex = ");
        _ = builder.Append(UIndex);
        _ = builder.Append(", UStart = ");
        _ = builder.Append(UStart);
        _ = builder.Append(", VEnd = ");
        _ = builder.Append(VEnd);
        _ = builder.Append(", VIndex = ");
        _ = builder.Append(VIndex);
        _ = builder.Append(", VStart = ");
        _ = builder.Append(VStart);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Folds the base hash and each field into one int by multiplying by the same negative
        // constant and adding; the products overflow and wrap, so this must run unchecked. Fields
        // are mixed in the same order Equals compares them, so equal cells hash equal.
        var hash = base.GetHashCode() * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(uEnd);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(uIndex);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(uStart);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(vEnd);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(vIndex);
        return hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(vStart);
    }

    /// <inheritdoc/>
    public bool Equals(CurtainCell? other)
        => (object)this == other || (base.Equals(other)
           && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(uEnd, other.uEnd)
           && global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(uIndex, other.uIndex)
           && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(uStart, other.uStart)
           && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(vEnd, other.vEnd)
           && global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(vIndex, other.vIndex)
           && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(vStart, other.vStart));

    /// <inheritdoc/>
    [SetsRequiredMembers]
    private CurtainCell(CurtainCell original) : base(original)
    {
        // Copies every field from the source cell; all six are value types, so the copy shares no
        // state with the original.
        uEnd = original.uEnd;
        uIndex = original.uIndex;
        uStart = original.uStart;
        vEnd = original.vEnd;
        vIndex = original.vIndex;
        vStart = original.vStart;
    }

    /// <summary>Initializes a new instance of the <see cref="CurtainCell"/> class.</summary>
    public CurtainCell()
    {
    }

    /// <summary>
    /// Doubles compare through EqualityComparer&lt;double&gt;.Default, which treats NaN as equal to
    /// NaN, so two cells holding NaN bounds still compare equal and hash alike.
    /// </summary>
    private readonly double uEnd;
    private readonly long uIndex;
    private readonly double uStart;
    private readonly double vEnd;
    private readonly long vIndex;
    private readonly double vStart;
}
