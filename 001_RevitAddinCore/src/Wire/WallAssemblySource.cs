/*
 * Carries where a wall assembly came from as a JSON record: source system, class, element and type
 * ids, a decision reason, evidence references, the chosen representation and an IFC export class.
 * Every property is optional and is left out of the output when null. The nested converter maps
 * the export-class enum to and from the exact strings "IfcWall", "IfcWallStandardCase" and
 * "IfcCovering", so the serialized form uses these names and not numeric enum values.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record WallAssemblySource : WireEntityData
{
    [JsonPropertyName("decision_reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DecisionReason { get; init; }

    /// <summary>
    /// A null list drops the "evidence_refs" key entirely, while an empty list is still written as
    /// [], so readers can tell "no evidence given" from "none found".
    /// </summary>
    [JsonPropertyName("evidence_refs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? EvidenceRefs { get; init; }

    [JsonPropertyName("ifc_export_class")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallAssemblySourceIfcExportClass? IfcExportClass { get; init; }

    [JsonPropertyName("representation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallAssemblyRepresentation? Representation { get; init; }

    [JsonPropertyName("source_class")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceClass { get; init; }

    [JsonPropertyName("source_element_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceElementId { get; init; }

    [JsonPropertyName("source_system")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceSystem { get; init; }

    [JsonPropertyName("source_type_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceTypeId { get; init; }
}

internal sealed class WallAssemblySourceIfcExportClassJsonConverter
    : JsonConverter<WallAssemblySourceIfcExportClass>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so text such as "ifcwall" or an unlisted class fails
    /// through the exception from WireJson.NoMember instead of yielding a default member.
    /// </summary>
    public override WallAssemblySourceIfcExportClass Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, "WallAssemblySourceIfcExportClass") switch
        {
            "IfcWall" => WallAssemblySourceIfcExportClass.IfcWall,
            "IfcWallStandardCase" => WallAssemblySourceIfcExportClass.IfcWallStandardCase,
            "IfcCovering" => WallAssemblySourceIfcExportClass.IfcCovering,
            string other => throw WireJson.NoMember("WallAssemblySourceIfcExportClass", other),
        };

    /// <summary>
    /// Writes the same strings Read accepts, so a value round-trips. An enum value outside the
    /// three named members, for example one made by casting an integer, throws
    /// ArgumentOutOfRangeException instead of writing a number.
    /// </summary>
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        WallAssemblySourceIfcExportClass value,
        System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            WallAssemblySourceIfcExportClass.IfcWall => "IfcWall",
            WallAssemblySourceIfcExportClass.IfcWallStandardCase => "IfcWallStandardCase",
            WallAssemblySourceIfcExportClass.IfcCovering => "IfcCovering",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
