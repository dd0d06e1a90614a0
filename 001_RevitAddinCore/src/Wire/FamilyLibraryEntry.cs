using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable disable

namespace RevitAddin.Core.Wire;

/// <summary>
/// One item in the shared family library (FamilyLibrary) — the on-disk catalogue of
/// both loadable family types and system types (manifest-driven; JSON mirror of the
/// host's FamilyLibraryEntry record).
/// </summary>
public sealed record FamilyLibraryEntry
{
#pragma warning disable CA1819

    /// <summary>Revit category name (OST_*) the entry belongs to (e.g. 'Doors').</summary>
    [JsonPropertyName("category")]
    public required string Category { get; init; }

    /// <summary>Family name (the .rfa family name, or the system-type family name).</summary>
    [JsonPropertyName("family")]
    public required string Family { get; init; }

    /// <summary>
    /// Whether the family is a loadable family or a system family — determines how it
    /// is materialised (see FamilyLibraryEntryFamilyKind).
    /// </summary>
    [JsonPropertyName("family_kind")]
    public required FamilyLibraryEntryFamilyKind FamilyKind { get; init; }

    /// <summary>Name of the host element a nested family is hosted by, if any (nested families only).</summary>
    [JsonPropertyName("host")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Host { get; init; }

    /// <summary>Free-form IFC type string from the manifest, if present.</summary>
    [JsonPropertyName("ifc_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcType { get; init; }

    /// <summary>Whether this type is the default for its category (manifest-derived, never caller-supplied), if present.</summary>
    [JsonPropertyName("is_default")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsDefault { get; init; }

    /// <summary>For system types hosted by a loadable family: the generic layers this type is rebuilt from, if present.</summary>
    [JsonPropertyName("layers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LayerEntry>? Layers { get; init; }

    /// <summary>Library root this entry was catalogued from.</summary>
    [JsonPropertyName("library")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Library { get; init; }

    /// <summary>True if the family was minted by Lanlafen AI (author provenance), if present.</summary>
    [JsonPropertyName("minted_by_fennora")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? MintedByFennoRa { get; init; }

    /// <summary>
    /// Default parameter values keyed by 'Name.Group', each
    /// { value, type, direction, formula }, where 'direction' is 'in' | 'out' | 'both',
    /// if present.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, JsonElement>? Params { get; init; }

    /// <summary>Manifest parameter group_names the place command is allowed to set, if present.</summary>
    [JsonPropertyName("params_writable")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ParamsWritable { get; init; }

    /// <summary>Default property sets as { SetName: { PropName: value } }, if present.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>The family type name ('name_hint') the ingestor materialises this entry as.</summary>
    [JsonPropertyName("type_name")]
    public required string TypeName { get; init; }

#pragma warning restore CA1819
}

/// <summary>
/// Maps the family kind to lowercase text instead of the enum's numeric value. The Read and Write
/// tables must name the same strings so a written entry reads back to the same kind. Adding an enum
/// member needs an arm in both, or reading or writing that member throws.
/// </summary>
internal sealed class FamilyLibraryEntryFamilyKindJsonConverter : JsonConverter<FamilyLibraryEntryFamilyKind>
{
    public override FamilyLibraryEntryFamilyKind Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
    {
        // Matching is ordinal and case-sensitive, so only the exact lowercase texts "system" and
        // "loadable" are accepted. Any other string, including "System" or an empty string, throws
        // the error built by WireJson.NoMember rather than falling back to a default kind.
        return WireJson.ReadString(ref reader, "FamilyLibraryEntryFamilyKind") switch
        {
            "system" => FamilyLibraryEntryFamilyKind.System,
            "loadable" => FamilyLibraryEntryFamilyKind.Loadable,
            string unexpectedValue => throw WireJson.NoMember("FamilyLibraryEntryFamilyKind", unexpectedValue),
        };
    }

    public override void Write(
            Utf8JsonWriter writer,
            FamilyLibraryEntryFamilyKind value,
            JsonSerializerOptions options)
    {
        // An enum value outside the two named members, such as an integer cast to the enum, throws
        // ArgumentOutOfRangeException. This means no text is written that Read would later reject.
        writer.WriteStringValue(value switch
        {
            FamilyLibraryEntryFamilyKind.System => "system",
            FamilyLibraryEntryFamilyKind.Loadable => "loadable",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
