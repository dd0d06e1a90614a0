/*
 * Describes one curtain wall type as an immutable record that System.Text.Json reads and writes
 * under snake_case keys set by JsonPropertyName. Every property is init-only, so a changed copy is
 * made with a `with` expression rather than by assignment. Name is the only required member. Each
 * other property is nullable and carries WhenWritingNull, so a null value leaves its key out of
 * the output, and a key missing from the input leaves the property null. Properties are declared
 * in alphabetical order of their JSON keys, and the serializer writes them in that order.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Being a sealed record gives value equality over all properties. The dictionary-typed properties
/// are compared with their own Equals, which for the standard dictionary classes is reference
/// identity, so two instances with equal but separately built dictionaries are not equal.
/// </summary>
public sealed record CurtainWallType : WireEntityData
{
    /// <summary>
    /// The null check here is the only thing WhenWritingNull tests. A non-null value is always
    /// written, even when it holds zeros or defaults.
    /// </summary>
    [JsonPropertyName("body_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyBodyBounds? BodyBounds
    {
        get;
        init;
    }

    [JsonPropertyName("category")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Category? Category
    {
        get;
        init;
    }

    [JsonPropertyName("curtain_panel")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainPanelKind? CurtainPanel
    {
        get;
        init;
    }

    [JsonPropertyName("depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Depth
    {
        get;
        init;
    }

    [JsonPropertyName("family")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Family
    {
        get;
        init;
    }

    [JsonPropertyName("family_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyKind
    {
        get;
        init;
    }

    [JsonPropertyName("function")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallFunction? Function
    {
        get;
        init;
    }

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height
    {
        get;
        init;
    }

    /// <summary>
    /// All six mullion slots share this interface type: two borders and one interior in each
    /// direction. A null slot only means the key was absent. Judging by the interface name, an
    /// explicit no-mullion choice is a separate alternative that is written out.
    /// </summary>
    [JsonPropertyName("horizontal_border_1_mullion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? HorizontalBorder1Mullion
    {
        get;
        init;
    }

    [JsonPropertyName("horizontal_border_2_mullion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? HorizontalBorder2Mullion
    {
        get;
        init;
    }

    [JsonPropertyName("horizontal_interior_mullion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? HorizontalInteriorMullion
    {
        get;
        init;
    }

    [JsonPropertyName("ifc_type_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcTypeGlobalId
    {
        get;
        init;
    }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh
    {
        get;
        init;
    }

    /// <summary>
    /// These two are plain doubles, not Length like Depth or Width, so no unit type travels with
    /// the number.
    /// </summary>
    [JsonPropertyName("mullion_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MullionDepth
    {
        get;
        init;
    }

    [JsonPropertyName("mullion_width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MullionWidth
    {
        get;
        init;
    }

    /// <summary>
    /// `required` makes object initializers set Name. Since .NET 7, the serializer also fails
    /// deserialization when the "name" key is missing. With no WhenWritingNull, the key is always
    /// written.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name
    {
        get;
        init;
    }

    [JsonPropertyName("panel_material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PanelMaterial
    {
        get;
        init;
    }

    [JsonPropertyName("panel_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainPanelType? PanelType
    {
        get;
        init;
    }

    /// <summary>
    /// When present, each Parameter is keyed by string. An empty dictionary is not null, so it is
    /// still written as an empty object.
    /// </summary>
    [JsonPropertyName("parameters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, Parameter>? Parameters
    {
        get;
        init;
    }

    [JsonPropertyName("plan_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyPlanBounds? PlanBounds
    {
        get;
        init;
    }

    /// <summary>
    /// Each property set maps names to raw JsonElement values that are kept uninterpreted. Nested
    /// values pass through in whatever JSON shape they arrived.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets
    {
        get;
        init;
    }

    [JsonPropertyName("type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName
    {
        get;
        init;
    }

    /// <summary>
    /// Because only null is skipped, false is still written. For example, UAdjustForMullionSize =
    /// false produces "u_adjust_for_mullion_size": false, while null omits the key entirely.
    /// </summary>
    [JsonPropertyName("u_adjust_for_mullion_size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? UAdjustForMullionSize
    {
        get;
        init;
    }

    [JsonPropertyName("u_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? UAngle
    {
        get;
        init;
    }

    [JsonPropertyName("u_justification")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainGridJustification? UJustification
    {
        get;
        init;
    }

    [JsonPropertyName("u_layout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainGridLayout? ULayout
    {
        get;
        init;
    }

    /// <summary>
    /// UValue and VValue are nullable doubles, so 0 is written as 0 and only null is dropped. Each
    /// is grouped with the angle, justification and layout of the same U or V direction.
    /// </summary>
    [JsonPropertyName("u_value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? UValue
    {
        get;
        init;
    }

    [JsonPropertyName("v_adjust_for_mullion_size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? VAdjustForMullionSize
    {
        get;
        init;
    }

    [JsonPropertyName("v_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? VAngle
    {
        get;
        init;
    }

    [JsonPropertyName("v_justification")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainGridJustification? VJustification
    {
        get;
        init;
    }

    [JsonPropertyName("v_layout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainGridLayout? VLayout
    {
        get;
        init;
    }

    [JsonPropertyName("v_value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? VValue
    {
        get;
        init;
    }

    /// <summary>
    /// The vertical mullion slots mirror the horizontal ones, and null has the same meaning in
    /// each.
    /// </summary>
    [JsonPropertyName("vertical_border_1_mullion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? VerticalBorder1Mullion
    {
        get;
        init;
    }

    [JsonPropertyName("vertical_border_2_mullion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? VerticalBorder2Mullion
    {
        get;
        init;
    }

    [JsonPropertyName("vertical_interior_mullion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? VerticalInteriorMullion
    {
        get;
        init;
    }

    /// <summary>
    /// Width is the last key in alphabetical order, so it is the final property the serializer
    /// writes for this record.
    /// </summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width
    {
        get;
        init;
    }
}
