/*
 * Holds one beam instance as an immutable record that System.Text.Json maps to and from snake_case
 * JSON keys, extending the WireEntityData base record. Optional members carry WhenWritingNull, so
 * a null value leaves its key out of the output, while Level and LocationLine are required and
 * must be given in every object initializer. ToString, PrintMembers, GetHashCode, Equals and the
 * private copy constructor each defer to the base record first and then walk the members in the
 * same declared order. A member added to the record therefore has to be added to all five, or
 * printing, hashing, equality and with-copies fall out of step.
 */
using FluentValidation;
using RevitAddin.Core.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One beam element on the wire; every member below has only an init accessor, so an instance
/// cannot change after its initializer or with-expression finishes.
/// </summary>
public sealed record BeamInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// JSON property name: <c>cross_section_depth</c>
    /// </summary>
    [JsonPropertyName("cross_section_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionDepth { get; init; }
    /// <summary>
    /// JSON property name: <c>cross_section_width</c>
    /// </summary>
    [JsonPropertyName("cross_section_width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionWidth { get; init; }
    /// <summary>
    /// Type of family. R^Family
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType FamilyType { get; init; }
    /// <summary>
    /// Left null, the family_type_provenance key is omitted on write, and a JSON object without
    /// that key reads back as null.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }
    /// <summary>
    /// Name of family, if overriding family_type. R^Family
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }
    /// <summary>
    /// JSON property name: <c>fire_rating_hours</c>
    /// </summary>
    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }
    /// <summary>
    /// A GloballyUniqueId generated and set by Revit export to associate IFC and Lanlafen Information elements.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }
    /// <summary>
    /// JSON property name: <c>level</c>
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }
    /// <summary>
    /// Like Level, this has no WhenWritingNull and is required, so it is always written; an
    /// initializer that omits it does not compile, and a missing location_line key fails
    /// deserialization.
    /// </summary>
    [JsonPropertyName("location_line")]
    public required ILineOrArcOrEllipse LocationLine { get; init; }
    /// <summary>
    /// JSON property name: <c>lod</c>
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }
    /// <summary>
    /// JSON property name: <c>material_ref</c>
    /// </summary>
    [JsonPropertyName("material_ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IMaterialOrMaterialLayerSet? MaterialRef { get; init; }
    /// <summary>
    /// JSON property name: <c>mesh</c>
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }
    /// <summary>
    /// JSON property name: <c>fennora_element_uid</c>
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }
    /// <summary>
    /// User specified name. Not to be used as identifier. R^SourceSensitive
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
    /// <summary>
    /// JSON property name: <c>phase_created</c>
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }
    /// <summary>
    /// JSON property name: <c>phase_demolished</c>
    /// </summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }
    /// <summary>
    /// Was the element pinned according to Revit's logic. R^Addin
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }
    /// <summary>
    /// JSON property name: <c>profile</c>
    /// </summary>
    [JsonPropertyName("profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IProfile? Profile { get; init; }
    /// <summary>
    /// JSON property name: <c>property_sets</c>
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }
    /// <summary>
    /// Where beam instance's structural body came from. R^Derived
    /// </summary>
    [JsonPropertyName("source_structural_body")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BeamInstanceSourceStructuralBody? SourceStructuralBody { get; init; }
    /// <summary>
    /// JSON property name: <c>structural_usage</c>
    /// </summary>
    [JsonPropertyName("structural_usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StructuralFramingUsage? StructuralUsage { get; init; }
    /// <summary>
    /// JSON property name: <c>validation_suppressions</c>
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>
    /// Produces text of the form "BeamInstance { members }"; because PrintMembers here always
    /// returns true, the space before the closing brace is always added.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("BeamInstance");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends the base record's members first, then each of this record's members as "Name =
    /// value" separated by commas; collection members print only what their own ToString returns.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // The comma is written only when the base actually appended something, so an empty base
        // part leaves no leading separator.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        // Members print in declared order, the same order used by GetHashCode, Equals and the copy
        // constructor.
        builder.Append("CrossSectionDepth = ");
        // A null CrossSectionDepth goes through Append(object), which appends nothing, so the text
        // reads "CrossSectionDepth = , CrossSectionWidth = ..." with no value between the
        // separators.
        builder.Append(CrossSectionDepth);
        builder.Append(", CrossSectionWidth = ");
        builder.Append(CrossSectionWidth);
        builder.Append(", FamilyType = ");
        builder.Append(FamilyType);
        builder.Append(", FamilyTypeProvenance = ");
        builder.Append(FamilyTypeProvenance);
        builder.Append(", FamilyTypeSource = ");
        builder.Append(FamilyTypeSource);
        builder.Append(", FireRatingHours = ");
        builder.Append(FireRatingHours);
        builder.Append(", IfcGlobalId = ");
        builder.Append(IfcGlobalId);
        builder.Append(", Level = ");
        builder.Append(Level);
        builder.Append(", LocationLine = ");
        builder.Append(LocationLine);
        builder.Append(", Lod = ");
        builder.Append(Lod);
        builder.Append(", MaterialRef = ");
        builder.Append(MaterialRef);
        builder.Append(", Mesh = ");
        builder.Append(Mesh);
        builder.Append(", FennoRaElementUid = ");
        builder.Append(FennoRaElementUid);
        builder.Append(", Name = ");
        builder.Append(Name);
        builder.Append(", PhaseCreated = ");
        builder.Append(PhaseCreated);
        builder.Append(", PhaseDemolished = ");
        builder.Append(PhaseDemolished);
        builder.Append(", Pinned = ");
        builder.Append(Pinned);
        builder.Append(", Profile = ");
        builder.Append(Profile);
        builder.Append(", PropertySets = ");
        builder.Append(PropertySets);
        builder.Append(", SourceStructuralBody = ");
        builder.Append(SourceStructuralBody);
        builder.Append(", StructuralUsage = ");
        builder.Append(StructuralUsage);
        builder.Append(", ValidationSuppressions = ");
        builder.Append(ValidationSuppressions);
        // Always true because this record's members were written, which ToString relies on to add
        // the trailing space.
        return true;
    }

    /// <summary>
    /// Folds the base hash and each member's hash in declared order: each step multiplies the
    /// running value by -1521134295 and adds the next hash, with overflow wrapping under the
    /// default unchecked context. EqualityComparer&lt;T&gt;.Default gives 0 for a null member, so
    /// with a base hash of 1 and a null CrossSectionDepth the first step yields -1521134295. The
    /// members must match those in Equals, or equal records could hash differently.
    /// </summary>
    public override int GetHashCode()
    {
        return (((((((((((((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(CrossSectionDepth)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(CrossSectionWidth)) * -1521134295 + EqualityComparer<FamilyType>.Default.GetHashCode(FamilyType)) * -1521134295 + EqualityComparer<TypeProvenance?>.Default.GetHashCode(FamilyTypeProvenance)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(FamilyTypeSource)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(FireRatingHours)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(IfcGlobalId)) * -1521134295 + EqualityComparer<Level>.Default.GetHashCode(Level)) * -1521134295 + EqualityComparer<ILineOrArcOrEllipse>.Default.GetHashCode(LocationLine)) * -1521134295 + EqualityComparer<Lod?>.Default.GetHashCode(Lod)) * -1521134295 + EqualityComparer<IMaterialOrMaterialLayerSet?>.Default.GetHashCode(MaterialRef)) * -1521134295 + EqualityComparer<Mesh?>.Default.GetHashCode(Mesh)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(FennoRaElementUid)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(PhaseCreated)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(PhaseDemolished)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(Pinned)) * -1521134295 + EqualityComparer<IProfile?>.Default.GetHashCode(Profile)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>?>.Default.GetHashCode(PropertySets)) * -1521134295 + EqualityComparer<BeamInstanceSourceStructuralBody?>.Default.GetHashCode(SourceStructuralBody)) * -1521134295 + EqualityComparer<StructuralFramingUsage?>.Default.GetHashCode(StructuralUsage)) * -1521134295 + EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.GetHashCode(ValidationSuppressions);
    }

    /// <summary>
    /// Returns true at once for the same reference; otherwise the base comparison must pass and
    /// then every member must compare equal through EqualityComparer&lt;T&gt;.Default, which calls
    /// each value's own Equals. Two records holding separate but identical dictionaries or lists
    /// are therefore equal only if those collection types compare by content.
    /// </summary>
    public bool Equals(BeamInstance? other)
    {
        // other is dereferenced only after base.Equals has returned true, and the && chain stops
        // at the first member that differs.
        return (object)this == other || (base.Equals((WireEntityData?)other) && EqualityComparer<double?>.Default.Equals(CrossSectionDepth, other.CrossSectionDepth) && EqualityComparer<double?>.Default.Equals(CrossSectionWidth, other.CrossSectionWidth) && EqualityComparer<FamilyType>.Default.Equals(FamilyType, other.FamilyType) && EqualityComparer<TypeProvenance?>.Default.Equals(FamilyTypeProvenance, other.FamilyTypeProvenance) && EqualityComparer<string?>.Default.Equals(FamilyTypeSource, other.FamilyTypeSource) && EqualityComparer<double?>.Default.Equals(FireRatingHours, other.FireRatingHours) && EqualityComparer<string?>.Default.Equals(IfcGlobalId, other.IfcGlobalId) && EqualityComparer<Level>.Default.Equals(Level, other.Level) && EqualityComparer<ILineOrArcOrEllipse>.Default.Equals(LocationLine, other.LocationLine) && EqualityComparer<Lod?>.Default.Equals(Lod, other.Lod) && EqualityComparer<IMaterialOrMaterialLayerSet?>.Default.Equals(MaterialRef, other.MaterialRef) && EqualityComparer<Mesh?>.Default.Equals(Mesh, other.Mesh) && EqualityComparer<string?>.Default.Equals(FennoRaElementUid, other.FennoRaElementUid) && EqualityComparer<string?>.Default.Equals(Name, other.Name) && EqualityComparer<string?>.Default.Equals(PhaseCreated, other.PhaseCreated) && EqualityComparer<string?>.Default.Equals(PhaseDemolished, other.PhaseDemolished) && EqualityComparer<bool?>.Default.Equals(Pinned, other.Pinned) && EqualityComparer<IProfile?>.Default.Equals(Profile, other.Profile) && EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>?>.Default.Equals(PropertySets, other.PropertySets) && EqualityComparer<BeamInstanceSourceStructuralBody?>.Default.Equals(SourceStructuralBody, other.SourceStructuralBody) && EqualityComparer<StructuralFramingUsage?>.Default.Equals(StructuralUsage, other.StructuralUsage) && EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.Equals(ValidationSuppressions, other.ValidationSuppressions));
    }

    /// <summary>
    /// Used by with-expressions to make the copy before the changed init members are applied; it
    /// assigns each reference as is, so collections, meshes and other reference-typed members are
    /// shared between original and copy, not cloned. SetsRequiredMembers lets it stand without an
    /// initializer setting Level and LocationLine.
    /// </summary>
    [SetsRequiredMembers]
    private BeamInstance(BeamInstance original) : base((WireEntityData)original)
    {
        CrossSectionDepth = original.CrossSectionDepth;
        CrossSectionWidth = original.CrossSectionWidth;
        FamilyType = original.FamilyType;
        FamilyTypeProvenance = original.FamilyTypeProvenance;
        FamilyTypeSource = original.FamilyTypeSource;
        FireRatingHours = original.FireRatingHours;
        IfcGlobalId = original.IfcGlobalId;
        Level = original.Level;
        LocationLine = original.LocationLine;
        Lod = original.Lod;
        MaterialRef = original.MaterialRef;
        Mesh = original.Mesh;
        FennoRaElementUid = original.FennoRaElementUid;
        Name = original.Name;
        PhaseCreated = original.PhaseCreated;
        PhaseDemolished = original.PhaseDemolished;
        Pinned = original.Pinned;
        Profile = original.Profile;
        PropertySets = original.PropertySets;
        SourceStructuralBody = original.SourceStructuralBody;
        StructuralUsage = original.StructuralUsage;
        ValidationSuppressions = original.ValidationSuppressions;
    }

    /// <summary>
    /// Not marked SetsRequiredMembers, so code calling it must set Level and LocationLine in an
    /// object initializer; System.Text.Json also constructs through it when reading.
    /// </summary>
    public BeamInstance()
    {
    }
}
