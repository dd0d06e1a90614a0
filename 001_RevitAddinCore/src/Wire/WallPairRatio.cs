/*
 * Wraps a single optional FloatParam ratio as a wire record on top of WireEntityData. Equality,
 * hashing and text output each take the base result first and then add Ratio. A null Ratio is left
 * out of written JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using JetBrains.Annotations;

namespace RevitAddin.Core.Wire;

[PublicAPI]
public sealed record WallPairRatio : WireEntityData
{
    [JsonPropertyName("ratio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FloatParam? Ratio { get; init; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("WallPairRatio");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Ratio = ");
        builder.Append((object?)Ratio);
        return true;
    }

    protected override Type EqualityContract
    {
        get
        {
            return typeof(WallPairRatio);
        }
    }

    public override int GetHashCode()
    {
        // The base hash is combined with Ratio's hash using the same -1521134295 multiplier as the
        // other wire records; a null Ratio contributes 0 through the default comparer.
        return base.GetHashCode() * -1521134295 + EqualityComparer<FloatParam?>.Default.GetHashCode(Ratio);
    }

    public bool Equals(WallPairRatio? other)
    {
        return (ReferenceEquals(this, other)
            || (base.Equals((WireEntityData?)other) && EqualityComparer<FloatParam?>.Default.Equals(Ratio, other.Ratio)));
    }

    /// <summary>
    /// With expressions copy through here; Ratio is copied by reference, not rebuilt.
    /// </summary>
    private WallPairRatio(WallPairRatio original) : base(original)
    {
        Ratio = original.Ratio;
    }

    /// <summary>
    /// Parameterless constructor for Json
    /// </summary>
    public WallPairRatio()
    {
    }
}
