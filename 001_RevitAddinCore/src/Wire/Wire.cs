/*
 * Defines the JSON wire form for linked-model roles, lot-line edges and materials as records whose
 * properties carry explicit snake_case JSON names. Converters map each enum to and from its JSON
 * value. Three of them use fixed string tokens, and the Lod converter hands both directions to
 * generic WireJson integer helpers. Optional properties are nullable and omitted when null, while
 * `required` ones must be present when deserializing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
/// <summary>
/// Both members are required, so deserialization fails when either "role" or "source" is missing
/// from the JSON object.
/// </summary>
public sealed record LinkedModelRole
{
[JsonPropertyName("role")]
public required LinkedModelRoleRole Role { get; init; }
[JsonPropertyName("source")]
public required string Source { get; init; }
}
/// <summary>
/// Read and Write use the same two token pairs, so a written value reads back to the same member.
/// </summary>
internal sealed class LinkedModelRoleRoleJsonConverter : JsonConverter<LinkedModelRoleRole>
{
public override LinkedModelRoleRole Read(
    ref Utf8JsonReader reader,
    Type typeToConvert,
    JsonSerializerOptions options)
{
    // Matching is exact and case-sensitive, so "This_Building" is rejected. Any string not listed
    // here becomes the exception built by WireJson.NoMember rather than a default member.
    return WireJson.ReadString(ref reader, nameof(LinkedModelRoleRole)) switch
    {
        "this_building" => LinkedModelRoleRole.ThisBuilding,
        "building_on_same_lot" => LinkedModelRoleRole.BuildingOnSameLot,
        { } other => throw WireJson.NoMember(nameof(LinkedModelRoleRole), other),
    };
}

public override void Write(
    Utf8JsonWriter writer,
    LinkedModelRoleRole value,
    JsonSerializerOptions options)
{
    // A value outside the named members, such as an integer cast to the enum, throws
    // ArgumentOutOfRangeException instead of writing a token.
    writer.WriteStringValue(value switch
    {
        LinkedModelRoleRole.ThisBuilding => "this_building",
        LinkedModelRoleRole.BuildingOnSameLot => "building_on_same_lot",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    });
}
}
/// <summary>
/// Lod has no string table, and both directions go through the generic WireJson defined-integer
/// helpers, so adding a Lod member needs no change in this class.
/// </summary>
internal sealed class LodJsonConverter : JsonConverter<Lod>
{
public override Lod Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
{
    return WireJson.ReadDefinedInteger<Lod>(ref reader);
}

public override void Write(Utf8JsonWriter writer, Lod value, JsonSerializerOptions options)
{
    WireJson.WriteDefinedInteger(writer, value);
}
}
/// <summary>
/// Every property is optional and skipped on write when null, so an edge with all fields null
/// serializes as an empty object.
/// </summary>
public sealed record LotLineEdge
{
[JsonPropertyName("kind")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public LotLineEdgeKind? Kind { get; init; }
/// <summary>
/// Nothing ties this width to Kind, so a width may appear with any kind or with no kind at all.
/// </summary>
[JsonPropertyName("public_way_width_m")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? PublicWayWidthM { get; init; }
[JsonPropertyName("source")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public string? Source { get; init; }
}
internal sealed class LotLineEdgeKindJsonConverter : JsonConverter<LotLineEdgeKind>
{
public override LotLineEdgeKind Read(
    ref Utf8JsonReader reader,
    Type typeToConvert,
    JsonSerializerOptions options)
{
    // "unknown" is an explicit wire value. It maps to LotLineEdgeKind.Unknown, while an absent
    // "kind" leaves the property null.
    return WireJson.ReadString(ref reader, nameof(LotLineEdgeKind)) switch
    {
        "unknown" => LotLineEdgeKind.Unknown,
        "interior" => LotLineEdgeKind.Interior,
        "public_way" => LotLineEdgeKind.PublicWay,
        { } other => throw WireJson.NoMember(nameof(LotLineEdgeKind), other),
    };
}

public override void Write(
    Utf8JsonWriter writer,
    LotLineEdgeKind value,
    JsonSerializerOptions options)
{
    writer.WriteStringValue(value switch
    {
        LotLineEdgeKind.Unknown => "unknown",
        LotLineEdgeKind.Interior => "interior",
        LotLineEdgeKind.PublicWay => "public_way",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    });
}
}
/// <summary>
/// Name is the only required property here. Every other property is nullable and omitted from the
/// output when null.
/// </summary>
public sealed record Material : WireEntityData, IMaterialOrMaterialLayerSet
{
[JsonPropertyName("category")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public string? Category { get; init; }
[JsonPropertyName("cost")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? Cost { get; init; }
[JsonPropertyName("density")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? Density { get; init; }
[JsonPropertyName("embodied_carbon")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? EmbodiedCarbon { get; init; }
[JsonPropertyName("flame_spread_class")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public MaterialFlameSpreadClass? FlameSpreadClass { get; init; }
[JsonPropertyName("metallic")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? Metallic { get; init; }
[JsonPropertyName("name")]
public required string Name { get; init; }
/// <summary>
/// This is a two-level map from set name to property name. Each value is kept as a raw JsonElement
/// and is not converted to a CLR type.
/// </summary>
[JsonPropertyName("property_sets")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }
[JsonPropertyName("roughness")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? Roughness { get; init; }
[JsonPropertyName("shading_color")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public Color? ShadingColor { get; init; }
/// <summary>
/// The value is held as a long, so a fractional JSON number such as 45.5 does not deserialize into
/// this property.
/// </summary>
[JsonPropertyName("sound_transmission_class")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public long? SoundTransmissionClass { get; init; }
[JsonPropertyName("specific_heat")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? SpecificHeat { get; init; }
[JsonPropertyName("texture")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public MaterialTexture? Texture { get; init; }
[JsonPropertyName("thermal_conductivity")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? ThermalConductivity { get; init; }
[JsonPropertyName("transparency")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public double? Transparency { get; init; }
}
internal sealed class MaterialFlameSpreadClassJsonConverter : JsonConverter<MaterialFlameSpreadClass>
{
public override MaterialFlameSpreadClass Read(
    ref Utf8JsonReader reader,
    Type typeToConvert,
    JsonSerializerOptions options)
{
    // The tokens are single uppercase letters, and lowercase "a" is rejected like any other
    // unlisted string.
    return WireJson.ReadString(ref reader, nameof(MaterialFlameSpreadClass)) switch
    {
        "A" => MaterialFlameSpreadClass.A,
        "B" => MaterialFlameSpreadClass.B,
        "C" => MaterialFlameSpreadClass.C,
        { } other => throw WireJson.NoMember(nameof(MaterialFlameSpreadClass), other),
    };
}

public override void Write(
    Utf8JsonWriter writer,
    MaterialFlameSpreadClass value,
    JsonSerializerOptions options)
{
    // These are the same three tokens Read accepts, so a written class always reads back
    // unchanged.
    writer.WriteStringValue(value switch
    {
        MaterialFlameSpreadClass.A => "A",
        MaterialFlameSpreadClass.B => "B",
        MaterialFlameSpreadClass.C => "C",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    });
}
}
}
