/*
 * Describes one curtain panel: the curtain cell it sits on, a boundary given as a list of
 * coordinate lists, and an optional material name. Boundary and Cell are required; Material is
 * omitted from written JSON when null. Equality combines the base record with the three fields,
 * where the nested CurtainCell is compared field by field through its own Equals but the boundary
 * lists are compared through the list objects' own Equals.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A CurtainPanel is a panel spanning a Curtain Cell.
/// </summary>
public sealed record CurtainPanel : WireEntityData
{
    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(CurtainPanel);

    /// <summary>
    /// The u,v boundary coordinates.
    /// </summary>
    [JsonPropertyName("boundary")]
    public required global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<double>> Boundary
    {
        // The boundary's shape is not checked here: inner lists may have any length, including
        // zero, and the outer list may be empty.
        get => boundary;
        init => boundary = value;
    }

    /// <summary>
    /// The Curtain Cell this Panel is mapped onto.
    /// </summary>
    [JsonPropertyName("cell")]
    public required CurtainCell Cell
    {
        get => cell;
        init => cell = value;
    }

    /// <summary>
    /// The panel's material.
    /// </summary>
    [JsonPropertyName("material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Material
    {
        get => material;
        init => material = value;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new global::System.Text.StringBuilder();
        _ = builder.Append("CurtainPanel");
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

        _ = builder.Append("Boundary = ");
        // Append(object) prints the outer list's ToString text, not the coordinates, while the
        // nested cell prints through CurtainCell.ToString with its full member list inside braces.
        _ = builder.Append(this.Boundary);
        _ = builder.Append(", Cell = ");
        _ = builder.Append(this.Cell);
        _ = builder.Append(", Material = ");
        _ = builder.Append(this.Material);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The outer boundary list is hashed by its own GetHashCode, which for arrays or List<T> is
        // identity-based, so equal coordinates held in separate lists do not make equal panels;
        // the cell, by contrast, contributes a hash derived from its six fields.
        var hash = base.GetHashCode() * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<double>>>.Default.GetHashCode(boundary);
        hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<CurtainCell>.Default.GetHashCode(cell);
        return hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(material);
    }

    /// <inheritdoc/>
    public bool Equals(CurtainPanel? other)
        => (object)this == other || (base.Equals(other)
           && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<double>>>.Default.Equals(boundary, other.boundary)
           && global::System.Collections.Generic.EqualityComparer<CurtainCell>.Default.Equals(cell, other.cell)
           && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(material, other.material));

    /// <inheritdoc/>
    [SetsRequiredMembers]
    private CurtainPanel(CurtainPanel original) : base(original)
    {
        // The boundary lists and the cell are shared with the original rather than copied; the
        // cell is immutable, but whether the lists can change depends on the objects passed in.
        boundary = original.boundary;
        cell = original.cell;
        material = original.material;
    }

    /// <summary>Initializes a new instance of the <see cref="CurtainPanel"/> class.</summary>
    public CurtainPanel()
    {
    }

    private readonly global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<double>> boundary;
    private readonly CurtainCell cell;
    private readonly string? material;
}
