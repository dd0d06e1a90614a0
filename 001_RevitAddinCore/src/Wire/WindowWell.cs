/*
 * Models a window well as an immutable record that System.Text.Json reads and writes under the
 * underscore names in its attributes, adding the well's own fields to those of WireEntityData.
 * Only DepthBelowSill and Projection must be present; every other property is optional and is left
 * out of written JSON when null. Printing, value equality, hashing and the copy constructor each
 * handle the base part first and then every property of this record in one fixed order. A property
 * added to the record has to be added to all four, or copies, comparisons, hashes and printed
 * output will disagree about it.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A window well on the wire: the well's measurements (depth below sill, projection, floor and wall
/// thickness, width), its sill height and host window, and the common entity fields.
/// </summary>
public sealed record WindowWell : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Required: object initializers must set it, and System.Text.Json reports a missing
    /// depth_below_sill as an error when reading.
    /// </summary>
    [JsonPropertyName("depth_below_sill")]
    public required Length DepthBelowSill { get; init; }

    /// <summary>
    /// Like every nullable property below, it carries WhenWritingNull. A null value drops the
    /// family_type key from written JSON instead of writing null, and a missing key reads back as
    /// null, so both forms of "absent" round-trip to the same record.
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("floor_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? FloorThickness { get; init; }

    /// <summary>
    /// A nullable bool gives three states: false is still written, and only null leaves has_grate
    /// out of the JSON.
    /// </summary>
    [JsonPropertyName("has_grate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HasGrate { get; init; }

    [JsonPropertyName("host_window")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WindowReferenceWire? HostWindow { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? Level { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Same three-state rule as HasGrate: false is written and null is omitted.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// The second required property: a record without it cannot be built by an initializer or read
    /// from JSON.
    /// </summary>
    [JsonPropertyName("projection")]
    public required Length Projection { get; init; }

    /// <summary>
    /// Maps a set name to a map of property names to raw JSON values. Keeping JsonElement lets any
    /// JSON kind pass through without a dedicated type. Both levels are read-only views, and
    /// neither the copy constructor nor equality looks inside them.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    [JsonPropertyName("sill_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? SillHeight { get; init; }

    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("wall_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WallThickness { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }

    /// <summary>
    /// Builds the form "WindowWell { members }". The space before the closing brace is appended
    /// only when PrintMembers returns true. This record's PrintMembers always returns true, so the
    /// result always has that space.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(@"WindowWell");
        builder.Append(@" { ");
        if (PrintMembers(builder))
        {
            builder.Append(@" ");
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Lets the base record print its own members first, and adds ", " only when the base reports
    /// output, so the separator never opens the list. Each property then follows in declaration
    /// order. StringBuilder.Append of a null object appends nothing, so an unset FamilyType prints
    /// as "FamilyType = ,". Collection properties print through their instances' ToString rather
    /// than their contents.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append(@"DepthBelowSill = ");
        builder.Append((object)DepthBelowSill);
        builder.Append(@", FamilyType = ");
        builder.Append((object?)FamilyType);
        builder.Append(@", FamilyTypeProvenance = ");
        builder.Append((object?)FamilyTypeProvenance);
        builder.Append(@", FamilyTypeSource = ");
        builder.Append((object?)FamilyTypeSource);
        builder.Append(@", FloorThickness = ");
        builder.Append((object?)FloorThickness);
        builder.Append(@", HasGrate = ");
        builder.Append((object?)HasGrate);
        builder.Append(@", HostWindow = ");
        builder.Append((object?)HostWindow);
        builder.Append(@", IfcGlobalId = ");
        builder.Append((object?)IfcGlobalId);
        builder.Append(@", Level = ");
        builder.Append((object?)Level);
        builder.Append(@", Lod = ");
        builder.Append((object?)Lod);
        builder.Append(@", Mesh = ");
        builder.Append((object?)Mesh);
        builder.Append(@", FennoRaElementUid = ");
        builder.Append((object?)FennoRaElementUid);
        builder.Append(@", Name = ");
        builder.Append((object?)Name);
        builder.Append(@", Origin = ");
        builder.Append((object?)Origin);
        builder.Append(@", PhaseCreated = ");
        builder.Append((object?)PhaseCreated);
        builder.Append(@", PhaseDemolished = ");
        builder.Append((object?)PhaseDemolished);
        builder.Append(@", Pinned = ");
        builder.Append((object?)Pinned);
        builder.Append(@", Projection = ");
        builder.Append((object)Projection);
        builder.Append(@", PropertySets = ");
        builder.Append((object?)PropertySets);
        builder.Append(@", SillHeight = ");
        builder.Append((object?)SillHeight);
        builder.Append(@", ValidationSuppressions = ");
        builder.Append((object?)ValidationSuppressions);
        builder.Append(@", WallThickness = ");
        builder.Append((object?)WallThickness);
        builder.Append(@", Width = ");
        builder.Append((object?)Width);
        return true;
    }

    /// <summary>
    /// Equal when it is the same instance, or when the base comparison succeeds and every property
    /// here matches under EqualityComparer.Default. Because &amp;&amp; short-circuits, the property
    /// checks run only after the base check passes and stop at the first mismatch. PropertySets and
    /// ValidationSuppressions are compared through their interface types, so the outcome rests on
    /// the Equals of the stored instances. For instances that keep reference equality, two wells
    /// holding identical contents in separate collections compare unequal.
    /// </summary>
    public bool Equals(WindowWell? other)
    {
        return ((object)this == other || (base.Equals(other: (WireEntityData?)other)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Length>.Default.Equals(DepthBelowSill, other.DepthBelowSill)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.FamilyType?>.Default.Equals(FamilyType, other.FamilyType)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.TypeProvenance?>.Default.Equals(FamilyTypeProvenance, other.FamilyTypeProvenance)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(FamilyTypeSource, other.FamilyTypeSource)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Length?>.Default.Equals(FloorThickness, other.FloorThickness)
            && global::System.Collections.Generic.EqualityComparer<bool?>.Default.Equals(HasGrate, other.HasGrate)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.WindowReferenceWire?>.Default.Equals(HostWindow, other.HostWindow)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(IfcGlobalId, other.IfcGlobalId)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Level?>.Default.Equals(Level, other.Level)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Lod?>.Default.Equals(Lod, other.Lod)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Mesh?>.Default.Equals(Mesh, other.Mesh)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(FennoRaElementUid, other.FennoRaElementUid)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(Name, other.Name)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.PlacementPoint?>.Default.Equals(Origin, other.Origin)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(PhaseCreated, other.PhaseCreated)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(PhaseDemolished, other.PhaseDemolished)
            && global::System.Collections.Generic.EqualityComparer<bool?>.Default.Equals(Pinned, other.Pinned)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Length>.Default.Equals(Projection, other.Projection)
            && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>?>.Default.Equals(PropertySets, other.PropertySets)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Offset?>.Default.Equals(SillHeight, other.SillHeight)
            && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.IReadOnlyList<RevitAddin.Core.Wire.ValidationSuppression>?>.Default.Equals(ValidationSuppressions, other.ValidationSuppressions)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Length?>.Default.Equals(WallThickness, other.WallThickness)
            && global::System.Collections.Generic.EqualityComparer<RevitAddin.Core.Wire.Length?>.Default.Equals(Width, other.Width)));
    }

    /// <summary>
    /// Folds each property's hash into the base hash in the same order Equals uses: h = h *
    /// -1521134295 + next. Example: a running hash of 1 and a next hash of 2 give 1 * -1521134295 +
    /// 2 = -1521134293. The products overflow Int32 for most inputs, so this relies on unchecked
    /// wrap-around. Every property that Equals compares must take part here, or equal wells could
    /// hash differently.
    /// </summary>
    public override int GetHashCode()
    {
        return ((((((((((((((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<Length>.Default.GetHashCode(DepthBelowSill)) * -1521134295 + EqualityComparer<FamilyType?>.Default.GetHashCode(FamilyType)) * -1521134295 + EqualityComparer<TypeProvenance?>.Default.GetHashCode(FamilyTypeProvenance)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(FamilyTypeSource)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(FloorThickness)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(HasGrate)) * -1521134295 + EqualityComparer<WindowReferenceWire?>.Default.GetHashCode(HostWindow)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(IfcGlobalId)) * -1521134295 + EqualityComparer<Level?>.Default.GetHashCode(Level)) * -1521134295 + EqualityComparer<Lod?>.Default.GetHashCode(Lod)) * -1521134295 + EqualityComparer<Mesh?>.Default.GetHashCode(Mesh)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(FennoRaElementUid)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<PlacementPoint?>.Default.GetHashCode(Origin)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(PhaseCreated)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(PhaseDemolished)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(Pinned)) * -1521134295 + EqualityComparer<Length>.Default.GetHashCode(Projection)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>?>.Default.GetHashCode(PropertySets)) * -1521134295 + EqualityComparer<Offset?>.Default.GetHashCode(SillHeight)) * -1521134295 + EqualityComparer<IReadOnlyList<ValidationSuppression>?>.Default.GetHashCode(ValidationSuppressions)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(WallThickness)) * -1521134295 + EqualityComparer<Length?>.Default.GetHashCode(Width);
    }

    /// <summary>
    /// Runs the base copy and then copies every property by plain assignment. Reference-typed
    /// values such as PropertySets and ValidationSuppressions are therefore shared by the copy and
    /// the original. With expressions build their copy through this constructor.
    /// SetsRequiredMembers lets it be called without an initializer for the two required
    /// properties.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private WindowWell(WindowWell original)
        : base(original)
    {
        DepthBelowSill = original.DepthBelowSill;
        FamilyType = original.FamilyType;
        FamilyTypeProvenance = original.FamilyTypeProvenance;
        FamilyTypeSource = original.FamilyTypeSource;
        FloorThickness = original.FloorThickness;
        HasGrate = original.HasGrate;
        HostWindow = original.HostWindow;
        IfcGlobalId = original.IfcGlobalId;
        Level = original.Level;
        Lod = original.Lod;
        Mesh = original.Mesh;
        FennoRaElementUid = original.FennoRaElementUid;
        Name = original.Name;
        Origin = original.Origin;
        PhaseCreated = original.PhaseCreated;
        PhaseDemolished = original.PhaseDemolished;
        Pinned = original.Pinned;
        Projection = original.Projection;
        PropertySets = original.PropertySets;
        SillHeight = original.SillHeight;
        ValidationSuppressions = original.ValidationSuppressions;
        WallThickness = original.WallThickness;
        Width = original.Width;
    }

    /// <summary>
    /// Used by object initializers and by System.Text.Json. Callers must still set DepthBelowSill
    /// and Projection because they are required.
    /// </summary>
    public WindowWell()
    {
    }
}
