/*
 * Defines a named mullion type with a kind string and a required cross-section profile, usable
 * wherever the union interface it implements is expected. The parameterless constructor seeds Kind
 * with "mullion" before any initializer runs, so an initializer or JSON input that leaves kind out
 * keeps that default. Equality, hashing and printing cover kind, name and profile after the base
 * record.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A CurtainMullionType is a mullion type defined by a kind, a name, and a cross-section Profile.
/// </summary>
public sealed record CurtainMullionType : WireEntityData, ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion
{
    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(CurtainMullionType);

    /// <summary>
    /// The mullion kind. Defaults to `mullion` if absent.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind
    {
        // Unlike the optional strings on the other records, Kind has no WhenWritingNull rule, so a
        // null Kind is written as "kind": null; an explicit null in the input replaces the
        // "mullion" default rather than falling back to it.
        get => kind;
        init => kind = value;
    }

    /// <summary>
    /// The type name.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name
    {
        get => name;
        init => name = value;
    }

    /// <summary>
    /// The cross-section profile.
    /// </summary>
    [JsonPropertyName("profile")]
    public required IRectangularProfileOrCircularProfileOrPolygonProfile Profile
    {
        get => profile;
        init => profile = value;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new global::System.Text.StringBuilder();
        _ = builder.Append("CurtainMullionType");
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

        _ = builder.Append("Kind = ");
        _ = builder.Append(Kind);
        _ = builder.Append(", Name = ");
        _ = builder.Append(Name);
        _ = builder.Append(", Profile = ");
        _ = builder.Append(this.Profile);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = base.GetHashCode() * -1521134295 + global::System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(kind);
        // Name uses the default ordinal string comparison, so type names differing only in case
        // are different types for equality and hashing.
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name);
        return hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<IRectangularProfileOrCircularProfileOrPolygonProfile>.Default.GetHashCode(profile);
    }

    /// <inheritdoc/>
    public bool Equals(CurtainMullionType? other)
        => (object)this == other || (base.Equals(other)
           && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(kind, other.kind)
           && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name)
           && global::System.Collections.Generic.EqualityComparer<IRectangularProfileOrCircularProfileOrPolygonProfile>.Default.Equals(profile, other.profile));

    /// <inheritdoc/>
    [SetsRequiredMembers]
    private CurtainMullionType(CurtainMullionType original) : base(original)
    {
        // Copies the current kind as is, so a with-expression on a type whose Kind was set to null
        // keeps null instead of reverting to "mullion".
        kind = original.kind;
        name = original.name;
        profile = original.profile;
    }

    /// <summary>Initializes a new instance of the <see cref="CurtainMullionType"/> class.</summary>
     public CurtainMullionType()
    {
        // Runs before initializer assignments, so Kind = "corner" in an object initializer
        // overwrites this value; Kind stays "mullion" only when it is left unset.
        kind = "mullion";
    }

    private readonly string? kind;
    private readonly string name;
    private readonly IRectangularProfileOrCircularProfileOrPolygonProfile profile;
}
