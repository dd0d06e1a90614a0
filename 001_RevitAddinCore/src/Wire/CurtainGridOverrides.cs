/*
 * Carries optional explicit grid line positions for the u and v directions as two nullable
 * read-only lists of Length. No property is required, so an empty initializer is valid, and a null
 * list is left out when writing JSON. Equality, hashing and printing each look at both lists after
 * the base record, and the private copy constructor supplies with-expressions.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Curtain Grid Overrides give explicit positions of curtain grid lines.
/// </summary>
public sealed record CurtainGridOverrides : WireEntityData
{
    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(CurtainGridOverrides);

    /// <summary>
    /// Explicit grid line positions in the u direction.
    /// </summary>
    [JsonPropertyName("u_positions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::System.Collections.Generic.IReadOnlyList<Length>? UPositions
    {
        // Null and an empty list are distinct states: null drops "u_positions" from the written
        // JSON, while an empty list writes an empty array.
        get => uPositions;
        init => uPositions = value;
    }

    /// <summary>
    /// Explicit grid line positions in the v direction.
    /// </summary>
    [JsonPropertyName("v_positions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::System.Collections.Generic.IReadOnlyList<Length>? VPositions
    {
        get => vPositions;
        init => vPositions = value;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new global::System.Text.StringBuilder();
        _ = builder.Append("CurtainGridOverrides");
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

        _ = builder.Append("UPositions = ");
        // Append(object) writes the list's ToString rather than its items, and writes nothing when
        // the list is null, leaving "UPositions = " followed directly by the comma.
        _ = builder.Append(this.UPositions);
        _ = builder.Append(", VPositions = ");
        _ = builder.Append(this.VPositions);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Lists are hashed and compared with EqualityComparer<IReadOnlyList<Length>?>.Default,
        // which uses the list object's own Equals; for arrays and List<T> that is reference
        // equality, so two overrides built from separate lists holding the same positions compare
        // unequal.
        var hash = base.GetHashCode() * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<Length>?>.Default.GetHashCode(uPositions);
        return hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<Length>?>.Default.GetHashCode(vPositions);
    }

    /// <inheritdoc/>
    public bool Equals(CurtainGridOverrides? other)
        => (object)this == other || (base.Equals(other)
           && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<Length>?>.Default.Equals(uPositions, other.uPositions)
           && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<Length>?>.Default.Equals(vPositions, other.vPositions));

    /// <inheritdoc/>
    private CurtainGridOverrides(CurtainGridOverrides original) : base(original)
    {
        // Copies the list references, so a with-expression copy shares the same lists as the
        // original.
        uPositions = original.uPositions;
        vPositions = original.vPositions;
    }

    /// <summary>Initializes a new instance of the <see cref="CurtainGridOverrides"/> class.</summary>
    public CurtainGridOverrides()
    {
    }

    private readonly global::System.Collections.Generic.IReadOnlyList<Length>? uPositions;
    private readonly global::System.Collections.Generic.IReadOnlyList<Length>? vPositions;
}
