/*
 * Carries one proportion between two walls over the JSON wire. It holds two required wall
 * identifiers, an optional name and an optional nested WallPairRatio. Text output, hashing and
 * equality first defer to WireEntityData and then walk the same four properties in the same order.
 * A property added here must therefore also be added to PrintMembers, GetHashCode, Equals and the
 * copy constructor. Null optional properties are left out of written JSON, while both wall ids are
 * always written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using JetBrains.Annotations;

namespace RevitAddin.Core.Wire;

[PublicAPI]
public sealed record WallPairProportion : WireEntityData
{
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("proportion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallPairRatio? Proportion { get; init; }

    /// <summary>
    /// Required, so every object initializer must set both ids; the copy constructor is exempt
    /// through SetsRequiredMembers.
    /// </summary>
    [JsonPropertyName("wall_a_id")]
    public required string WallAId { get; init; }

    [JsonPropertyName("wall_b_id")]
    public required string WallBId { get; init; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("WallPairProportion");
        builder.Append(" { ");
        // PrintMembers here always returns true, so a space goes before the closing brace, e.g.
        // WallPairProportion { Name = A, Proportion = , WallAId = w1, WallBId = w2 }, where a null
        // member prints as nothing.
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
        builder.Append("Name = ");
        builder.Append((object?)Name);
        builder.Append(", Proportion = ");
        builder.Append((object?)Proportion);
        builder.Append(", WallAId = ");
        builder.Append((object?)WallAId);
        builder.Append(", WallBId = ");
        builder.Append((object?)WallBId);
        return true;
    }

    protected override Type EqualityContract
    {
        get
        {
            return typeof(WallPairProportion);
        }
    }

    public override int GetHashCode()
    {
        // Each property is folded in by multiplying the running hash by -1521134295 and adding the
        // property's hash; a base hash of 1 and a Name hash of 2 give -1521134293. The order
        // matches Equals, so equal records hash alike.
        return ((((base.GetHashCode() * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<WallPairRatio?>.Default.GetHashCode(Proportion)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(WallAId)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(WallBId));
    }

    public bool Equals(WallPairProportion? other)
    {
        // Proportion is compared through WallPairRatio's own value equality, so two separately
        // built ratios with the same Ratio count as equal.
        return (ReferenceEquals(this, other)
            || (base.Equals((WireEntityData?)other) && EqualityComparer<string?>.Default.Equals(Name, other.Name) && EqualityComparer<WallPairRatio?>.Default.Equals(Proportion, other.Proportion) && EqualityComparer<string>.Default.Equals(WallAId, other.WallAId) && EqualityComparer<string>.Default.Equals(WallBId, other.WallBId)));
    }

    /// <summary>
    /// With expressions copy through here; each property reference is copied as-is, so the nested
    /// Proportion is shared rather than duplicated.
    /// </summary>
    [SetsRequiredMembers]
    private WallPairProportion(WallPairProportion original) : base(original)
    {
        Name = original.Name;
        Proportion = original.Proportion;
        WallAId = original.WallAId;
        WallBId = original.WallBId;
    }

    /// <summary>
    /// Parameterless constructor for Json
    /// </summary>
    public WallPairProportion()
    {
    }
}
