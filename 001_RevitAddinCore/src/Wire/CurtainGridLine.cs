/*
 * Records one curtain grid line as an immutable pair: a flag for its direction and the curve it
 * follows, serialized under "is_u" and "line". Both properties are required and init-only over
 * private readonly fields. Equals and GetHashCode combine the base record's result with these two
 * fields, and the copy constructor used by with-expressions carries both over.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A CurtainGridLine divides a systems surface into U or V gridlines.
/// </summary>
public sealed record CurtainGridLine : WireEntityData
{
    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(CurtainGridLine);

    /// <summary>
    /// True if the line runs across U index grid lines.
    /// </summary>
    [JsonPropertyName("is_u")]
    public required bool IsU
    {
        get => isU;
        init => isU = value;
    }

    /// <summary>
    /// The Surface Grid line.
    /// </summary>
    [JsonPropertyName("line")]
    public required ILineOrArcOrEllipse Line
    {
        get => line;
        init => line = value;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new global::System.Text.StringBuilder();
        _ = builder.Append("CurtainGridLine");
        _ = builder.Append(" { ");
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
        if (base.PrintMembers(builder))
        {
            _ = builder.Append(", ");
        }

        _ = builder.Append("IsU = ");
        _ = builder.Append(IsU);
        _ = builder.Append(", Line = ");
        // The curve goes through StringBuilder.Append(object), so the text shown is whatever the
        // runtime type of Line returns from its ToString.
        _ = builder.Append(this.Line);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = base.GetHashCode() * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isU);
        // Line is hashed and compared through EqualityComparer<ILineOrArcOrEllipse>.Default, which
        // calls the runtime object's own Equals and GetHashCode, so whether two grid lines match
        // depends on how that curve type defines equality.
        return hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<ILineOrArcOrEllipse>.Default.GetHashCode(line);
    }

    /// <inheritdoc/>
    public bool Equals(CurtainGridLine? other)
        => (object)this == other || (base.Equals(other)
           && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isU, other.isU)
           && global::System.Collections.Generic.EqualityComparer<ILineOrArcOrEllipse>.Default.Equals(line, other.line));

    /// <inheritdoc/>
    [SetsRequiredMembers]
    private CurtainGridLine(CurtainGridLine original) : base(original)
    {
        isU = original.isU;
        // The curve reference is copied, not cloned, so the original and a with-expression copy
        // share the same Line object.
        line = original.line;
    }

    /// <summary>Initializes a new instance of the <see cref="CurtainGridLine"/> class.</summary>
    public CurtainGridLine()
    {
    }

    private readonly bool isU;
    private readonly ILineOrArcOrEllipse line;
}
