/*
 * Describes a wall type as sent over the JSON wire. It has a required Name plus optional geometry
 * (bounds, mesh, lengths), classification (category, family, function, kind, structural usage), a
 * material layer set, stacked members, and free-form parameters and property sets. Every optional
 * property is omitted from written JSON when null. Equality, hashing, text output and the copy
 * constructor each list the same twenty-two properties in the same order after the WireEntityData
 * part. Adding or removing a property means touching all four, or equal records may hash
 * differently and with expressions may drop a value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using JetBrains.Annotations;

namespace RevitAddin.Core.Wire;

[PublicAPI]
public sealed record WallType : WireEntityData
{
    [JsonPropertyName("body_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyBodyBounds? BodyBounds { get; init; }

    [JsonPropertyName("category")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Category? Category { get; init; }

    [JsonPropertyName("depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Depth { get; init; }

    [JsonPropertyName("family")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Family { get; init; }

    [JsonPropertyName("family_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyKind { get; init; }

    /// <summary>
    /// Nullable double compared through double.Equals, so NaN matches NaN and 0.0 matches -0.0 when
    /// two records are compared.
    /// </summary>
    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }

    [JsonPropertyName("function")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallFunction? Function { get; init; }

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    [JsonPropertyName("ifc_type_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcTypeGlobalId { get; init; }

    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallKind? Kind { get; init; }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// The only required property. It is always written, even when every other field is null, and
    /// every object initializer must set it.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Keyed by parameter name. Equality and hashing call the dictionary object's own Equals and
    /// GetHashCode, so two different instances holding the same entries match only if that
    /// collection type defines value equality.
    /// </summary>
    [JsonPropertyName("parameters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, Parameter>? Parameters { get; init; }

    [JsonPropertyName("plan_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyPlanBounds? PlanBounds { get; init; }

    /// <summary>
    /// Two-level map from set name to property name to a raw JsonElement. Values stay unparsed, so
    /// any JSON value shape can be carried through unchanged.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Ordered list. Like the dictionaries, it is compared and hashed as one list object, not
    /// element by element.
    /// </summary>
    [JsonPropertyName("stacked_members")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<StackedWallMember>? StackedMembers { get; init; }

    [JsonPropertyName("structural_usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallStructuralUsage? StructuralUsage { get; init; }

    [JsonPropertyName("structure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MaterialLayerSet? Structure { get; init; }

    [JsonPropertyName("thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Thickness { get; init; }

    [JsonPropertyName("type_mark")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeMark { get; init; }

    [JsonPropertyName("type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("WallType");
        builder.Append(" { ");
        // PrintMembers always returns true, so the output has the form WallType { BodyBounds = ,
        // Category = , ... Name = Wall-1, ... Width = } with a space before the closing brace.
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
        builder.Append("BodyBounds = ");
        builder.Append((object?)BodyBounds);
        builder.Append(", Category = ");
        builder.Append((object?)Category);
        builder.Append(", Depth = ");
        builder.Append((object?)Depth);
        builder.Append(", Family = ");
        builder.Append((object?)Family);
        builder.Append(", FamilyKind = ");
        builder.Append((object?)FamilyKind);
        builder.Append(", FireRatingHours = ");
        // Nullable value types are formatted with ToString, which returns an empty string when no
        // value is present, so a missing rating prints as FireRatingHours = with nothing after it.
        builder.Append(FireRatingHours.ToString());
        builder.Append(", Function = ");
        builder.Append(Function.ToString());
        builder.Append(", Height = ");
        builder.Append((object?)Height);
        builder.Append(", IfcTypeGlobalId = ");
        builder.Append((object?)IfcTypeGlobalId);
        builder.Append(", Kind = ");
        builder.Append(Kind.ToString());
        builder.Append(", Mesh = ");
        builder.Append((object?)Mesh);
        builder.Append(", Name = ");
        builder.Append((object?)Name);
        builder.Append(", Parameters = ");
        builder.Append((object?)Parameters);
        builder.Append(", PlanBounds = ");
        builder.Append((object?)PlanBounds);
        builder.Append(", PropertySets = ");
        builder.Append((object?)PropertySets);
        builder.Append(", StackedMembers = ");
        builder.Append((object?)StackedMembers);
        builder.Append(", StructuralUsage = ");
        builder.Append(StructuralUsage.ToString());
        builder.Append(", Structure = ");
        builder.Append((object?)Structure);
        builder.Append(", Thickness = ");
        builder.Append((object?)Thickness);
        builder.Append(", TypeMark = ");
        builder.Append((object?)TypeMark);
        builder.Append(", TypeName = ");
        builder.Append((object?)TypeName);
        builder.Append(", Width = ");
        builder.Append((object?)Width);
        return true;
    }

    /// <summary>
    /// Reports WallType as the type used for equality; because the record is sealed, no derived
    /// record can substitute its own.
    /// </summary>
    protected override Type EqualityContract
    {
        get
        {
            return typeof(WallType);
        }
    }

    public override int GetHashCode()
    {
        // Folds all twenty-two property hashes onto the base hash, one at a time, as hash *
        // -1521134295 + propertyHash. With a base of 1 and a BodyBounds hash of 2, the first step
        // gives -1521134293. Null properties add 0, and the order must stay in step with Equals.
        return ((((((((((((((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<FamilyBodyBounds?>.Default.GetHashCode(BodyBounds)) * -1521134295 + EqualityComparer<Category?>.Default.GetHashCode(Category)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(Depth)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Family)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(FamilyKind)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(FireRatingHours)) * -1521134295 + EqualityComparer<WallFunction?>.Default.GetHashCode(Function)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(Height)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(IfcTypeGlobalId)) * -1521134295 + EqualityComparer<WallKind?>.Default.GetHashCode(Kind)) * -1521134295 + EqualityComparer<Mesh?>.Default.GetHashCode(Mesh)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, Parameter>?>.Default.GetHashCode(Parameters)) * -1521134295 + EqualityComparer<FamilyPlanBounds?>.Default.GetHashCode(PlanBounds)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>?>.Default.GetHashCode(PropertySets)) * -1521134295 + EqualityComparer<IReadOnlyList<StackedWallMember>?>.Default.GetHashCode(StackedMembers)) * -1521134295 + EqualityComparer<WallStructuralUsage?>.Default.GetHashCode(StructuralUsage)) * -1521134295 + EqualityComparer<MaterialLayerSet?>.Default.GetHashCode(Structure)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(Thickness)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(TypeMark)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(TypeName)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(Width));
    }

    public bool Equals(WallType? other)
    {
        // A reference match returns true at once. Otherwise the base comparison runs first, then
        // each property in declaration order, stopping at the first mismatch. Nested records such
        // as Structure compare by value, and collections compare by their own Equals.
        return (ReferenceEquals(this, other)
            || (base.Equals((WireEntityData?)other) && EqualityComparer<FamilyBodyBounds?>.Default.Equals(BodyBounds, other.BodyBounds) && EqualityComparer<Category?>.Default.Equals(Category, other.Category) && EqualityComparer<Length?>.Default.Equals(Depth, other.Depth) && EqualityComparer<string?>.Default.Equals(Family, other.Family) && EqualityComparer<string?>.Default.Equals(FamilyKind, other.FamilyKind) && EqualityComparer<double?>.Default.Equals(FireRatingHours, other.FireRatingHours) && EqualityComparer<WallFunction?>.Default.Equals(Function, other.Function) && EqualityComparer<Length?>.Default.Equals(Height, other.Height) && EqualityComparer<string?>.Default.Equals(IfcTypeGlobalId, other.IfcTypeGlobalId) && EqualityComparer<WallKind?>.Default.Equals(Kind, other.Kind) && EqualityComparer<Mesh?>.Default.Equals(Mesh, other.Mesh) && EqualityComparer<string>.Default.Equals(Name, other.Name) && EqualityComparer<IReadOnlyDictionary<string, Parameter>?>.Default.Equals(Parameters, other.Parameters) && EqualityComparer<FamilyPlanBounds?>.Default.Equals(PlanBounds, other.PlanBounds) && EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>?>.Default.Equals(PropertySets, other.PropertySets) && EqualityComparer<IReadOnlyList<StackedWallMember>?>.Default.Equals(StackedMembers, other.StackedMembers) && EqualityComparer<WallStructuralUsage?>.Default.Equals(StructuralUsage, other.StructuralUsage) && EqualityComparer<MaterialLayerSet?>.Default.Equals(Structure, other.Structure) && EqualityComparer<Length?>.Default.Equals(Thickness, other.Thickness) && EqualityComparer<string?>.Default.Equals(TypeMark, other.TypeMark) && EqualityComparer<string?>.Default.Equals(TypeName, other.TypeName) && EqualityComparer<Length?>.Default.Equals(Width, other.Width)));
    }

    /// <summary>
    /// With expressions copy through here, and SetsRequiredMembers lets it skip an initializer for
    /// Name. The copy is shallow: the mesh, dictionaries, stacked-member list and other nested
    /// objects are shared with the original.
    /// </summary>
    [SetsRequiredMembers]
    private WallType(WallType original) : base(original)
    {
        BodyBounds = original.BodyBounds;
        Category = original.Category;
        Depth = original.Depth;
        Family = original.Family;
        FamilyKind = original.FamilyKind;
        FireRatingHours = original.FireRatingHours;
        Function = original.Function;
        Height = original.Height;
        IfcTypeGlobalId = original.IfcTypeGlobalId;
        Kind = original.Kind;
        Mesh = original.Mesh;
        Name = original.Name;
        Parameters = original.Parameters;
        PlanBounds = original.PlanBounds;
        PropertySets = original.PropertySets;
        StackedMembers = original.StackedMembers;
        StructuralUsage = original.StructuralUsage;
        Structure = original.Structure;
        Thickness = original.Thickness;
        TypeMark = original.TypeMark;
        TypeName = original.TypeName;
        Width = original.Width;
    }

    /// <summary>
    /// Parameterless constructor for Json
    /// </summary>
    public WallType()
    {
    }
}
