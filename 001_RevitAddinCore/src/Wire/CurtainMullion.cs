/*
 * Describes one mullion placed on a curtain grid: its width and depth, a direction flag, the curve
 * it follows, and optionally a cross-section profile and a slot name. Width, Depth, IsU and Line
 * are required; Profile and Slot may be null and are then left out of written JSON. Equals,
 * GetHashCode and PrintMembers visit the six fields in one fixed order after deferring to the base
 * record. The private copy constructor, marked as setting required members, lets with-expressions
 * copy a mullion without restating the required values.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A CurtainMullion is a supporting member placed along a curtain grid line.
/// </summary>
public sealed record CurtainMullion : WireEntityData
{
    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(CurtainMullion);

    /// <summary>
    /// The mullion depth.
    /// </summary>
    [JsonPropertyName("depth")]
    public required double Depth
    {
        // Nothing here constrains Depth or Width, so zero, negative or NaN values are stored as
        // given.
        get => depth;
        init => depth = value;
    }

    /// <summary>
    /// True if the mullion runs along the U grid lines.
    /// </summary>
    [JsonPropertyName("is_u")]
    public required bool IsU
    {
        get => isU;
        init => isU = value;
    }

    /// <summary>
    /// The centerline curve of the mullion.
    /// </summary>
    [JsonPropertyName("line")]
    public required ILineOrArcOrEllipse Line
    {
        get => line;
        init => line = value;
    }

    /// <summary>
    /// The mullion's cross-section profile.
    /// </summary>
    [JsonPropertyName("profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IRectangularProfileOrCircularProfileOrPolygonProfile? Profile
    {
        // Profile is optional here, unlike on CurtainMullionType where a profile is required.
        get => profile;
        init => profile = value;
    }

    /// <summary>
    /// The name of a mullion slot.
    /// </summary>
    [JsonPropertyName("slot")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Slot
    {
        get => slot;
        init => slot = value;
    }

    /// <summary>
    /// The mullion width.
    /// </summary>
    [JsonPropertyName("width")]
    public required double Width
    {
        get => width;
        init => width = value;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new global::System.Text.StringBuilder();
        _ = builder.Append("CurtainMullion");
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

        _ = builder.Append("Depth = ");
        _ = builder.Append(Depth);
        _ = builder.Append(", IsU = ");
        _ = builder.Append(IsU);
        _ = builder.Append(", Line = ");
        _ = builder.Append(this.Line);
        _ = builder.Append(", Profile = ");
        // Append(object) writes nothing for a null Profile, and the same holds for a null Slot on
        // the following lines, so absent values print as nothing after the equals sign.
        _ = builder.Append(this.Profile);
        _ = builder.Append(", Slot = ");
        _ = builder.Append(Slot);
        _ = builder.Append(", Width = ");
        _ = builder.Append(Width);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Each step multiplies the running hash by a fixed negative constant and adds the next
        // field's hash, wrapping on overflow; nullable fields hash through
        // EqualityComparer<T>.Default, which gives zero for null, so a missing Profile or Slot
        // still hashes consistently.
        var hash = base.GetHashCode() * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(depth);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isU);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<ILineOrArcOrEllipse>.Default.GetHashCode(line);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<IRectangularProfileOrCircularProfileOrPolygonProfile?>.Default.GetHashCode(profile);
        // Slot uses the default string comparer, which is ordinal and case-sensitive, so "Left"
        // and "left" count as different slots.
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(slot);
        return hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(width);
    }

    /// <inheritdoc/>
    public bool Equals(CurtainMullion? other)
        => (object)this == other || (base.Equals(other)
           && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(depth, other.depth)
           && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isU, other.isU)
           && global::System.Collections.Generic.EqualityComparer<ILineOrArcOrEllipse>.Default.Equals(line, other.line)
           && global::System.Collections.Generic.EqualityComparer<IRectangularProfileOrCircularProfileOrPolygonProfile?>.Default.Equals(profile, other.profile)
           && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(slot, other.slot)
           && global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(width, other.width));

    /// <inheritdoc/>
    [SetsRequiredMembers]
    private CurtainMullion(CurtainMullion original) : base(original)
    {
        // The Line and Profile references are copied as is, so the copy and the original share
        // those objects; the numeric, flag and string fields need no deeper copy.
        depth = original.depth;
        isU = original.isU;
        line = original.line;
        profile = original.profile;
        slot = original.slot;
        width = original.width;
    }

    /// <summary>Initializes a new instance of the <see cref="CurtainMullion"/> class.</summary>
    public CurtainMullion()
    {
    }

    private readonly double depth;
    private readonly bool isU;
    private readonly ILineOrArcOrEllipse line;
    private readonly IRectangularProfileOrCircularProfileOrPolygonProfile? profile;
    private readonly string? slot;
    private readonly double width;
}
