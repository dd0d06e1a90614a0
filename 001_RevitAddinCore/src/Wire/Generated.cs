/*
 * Defines JSON wire shapes for reporting intents that could not be applied, along with
 * corner-mullion and wall-layer records and string converters for two enums. Each property maps to
 * a snake_case JSON name. Required members must be set in object initializers, and
 * System.Text.Json rejects input that lacks them. Optional members are left out of output when
 * null. Each converter maps enum members to and from fixed snake_case strings in two matching
 * switches, so a new enum member must be added to both Read and Write or it fails in one
 * direction.
 */
#nullable disable
#pragma warning disable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

using WireEntityDataType = RevitAddin.Core.Wire.WireEntityData;

namespace RevitAddin.Core.Wire;

public sealed partial record InapplicableIntentItem
{
    /// <summary>
    /// Actual, Element, Field, Reason and Requested are the required core of each item; every other
    /// property is optional and omitted from the JSON when null.
    /// </summary>
    [JsonPropertyName("actual")]
    public required string Actual { get; init; }
    /// <summary>
    /// Kept as a raw JsonElement so the actual value can be any JSON shape (number, string, object)
    /// without a fixed type.
    /// </summary>
    [JsonPropertyName("actual_value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? ActualValue { get; init; }
    [JsonPropertyName("cause")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InapplicableIntentItemCause? Cause { get; init; }
    [JsonPropertyName("element")]
    public required string Element { get; init; }
    [JsonPropertyName("field")]
    public required string Field { get; init; }
    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Kind { get; init; }
    [JsonPropertyName("missing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Missing { get; init; }
    [JsonPropertyName("reason")]
    public required string Reason { get; init; }
    [JsonPropertyName("remediation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InapplicableIntentItemRemediation? Remediation { get; init; }
    [JsonPropertyName("requested")]
    public required string Requested { get; init; }
    [JsonPropertyName("severity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Severity { get; init; }
}

internal sealed partial class InapplicableIntentItemCauseJsonConverter :
    JsonConverter<InapplicableIntentItemCause>
{
    /// <summary>
    /// Reads the token as a string through WireJson, then matches it exactly and case-sensitively,
    /// so "Dependency" or "refused-by-revit" do not match.
    /// </summary>
    public override InapplicableIntentItemCause Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var key = WireJson.ReadString(
            ref reader,
            "InapplicableIntentItemCause");
        // The { } arm catches any non-null string not listed above and throws whatever
        // WireJson.NoMember returns, so unknown wire values fail instead of falling back to a
        // default.
        return key switch
        {
            @"dependency" => InapplicableIntentItemCause.Dependency,
            @"refused_by_revit" => InapplicableIntentItemCause.RefusedByRevit,
            @"missing_family" => InapplicableIntentItemCause.MissingFamily,
            @"host_setup" => InapplicableIntentItemCause.HostSetup,
            @"kept_human_value" => InapplicableIntentItemCause.KeptHumanValue,
            @"capability_gap" => InapplicableIntentItemCause.CapabilityGap,
            @"not_applied" => InapplicableIntentItemCause.NotApplied,
            { } => throw WireJson.NoMember(
                "InapplicableIntentItemCause",
                key),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        InapplicableIntentItemCause value,
        JsonSerializerOptions options)
    {
        // This is the inverse of the Read table; a value outside the seven named members, such as
        // (InapplicableIntentItemCause)99, throws ArgumentOutOfRangeException.
        var encoded = value switch
        {
            InapplicableIntentItemCause.Dependency => @"dependency",
            InapplicableIntentItemCause.RefusedByRevit => @"refused_by_revit",
            InapplicableIntentItemCause.MissingFamily => @"missing_family",
            InapplicableIntentItemCause.HostSetup => @"host_setup",
            InapplicableIntentItemCause.KeptHumanValue => @"kept_human_value",
            InapplicableIntentItemCause.CapabilityGap => @"capability_gap",
            InapplicableIntentItemCause.NotApplied => @"not_applied",
            _ => throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                null),
        };
        writer.WriteStringValue(encoded);
    }
}

internal sealed partial class InapplicableIntentItemRemediationJsonConverter :
    JsonConverter<InapplicableIntentItemRemediation>
{
    /// <summary>
    /// Recognises only "pick_library_family" and "host_refused_write"; any other string goes to the
    /// NoMember throw, just like the Cause converter.
    /// </summary>
    public override InapplicableIntentItemRemediation Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var key = WireJson.ReadString(
            ref reader,
            "InapplicableIntentItemRemediation");
        return key switch
        {
            @"pick_library_family" => InapplicableIntentItemRemediation.PickLibraryFamily,
            @"host_refused_write" => InapplicableIntentItemRemediation.HostRefusedWrite,
            { } => throw WireJson.NoMember(
                "InapplicableIntentItemRemediation",
                key),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        InapplicableIntentItemRemediation value,
        JsonSerializerOptions options)
    {
        // Must stay the mirror image of Read so that a value written here reads back as the same
        // member.
        var encoded = value switch
        {
            InapplicableIntentItemRemediation.PickLibraryFamily => @"pick_library_family",
            InapplicableIntentItemRemediation.HostRefusedWrite => @"host_refused_write",
            _ => throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                null),
        };
        writer.WriteStringValue(encoded);
    }
}

public sealed partial record InapplicableIntentPayload
{
    /// <summary>
    /// Both lists are optional, so a payload may carry cleared entries, inapplicable items, both,
    /// or neither; null lists are not written.
    /// </summary>
    [JsonPropertyName("cleared")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string> Cleared { get; init; }
    [JsonPropertyName("inapplicable_intents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<InapplicableIntentItem> InapplicableIntents { get; init; }
}

public sealed partial record LCornerMullion : WireEntityDataType,
    ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion
{
    /// <summary>
    /// The constructor gives Kind its default, so a record built in code always carries "l_corner"
    /// unless an initializer sets Kind to something else.
    /// </summary>
    public LCornerMullion() : base()
    {
        Kind = "l_corner";
    }
    /// <summary>
    /// The new modifier hides the base record's Kind, so this property is the one bound to "kind"
    /// for this type.
    /// </summary>
    [JsonPropertyName("kind")]
    public new string Kind { get; init; }
    [JsonPropertyName("leg_1")]
    public required double Leg1 { get; init; }
    [JsonPropertyName("leg_2")]
    public required double Leg2 { get; init; }
    [JsonPropertyName("name")]
    public required string Name { get; init; }
    /// <summary>
    /// Offset is the only optional dimension; when it is null, the "offset" key is left out, while
    /// the legs and thickness are always written.
    /// </summary>
    [JsonPropertyName("offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Offset { get; init; }
    [JsonPropertyName("thickness")]
    public required double Thickness { get; init; }
}

public sealed partial record LayerEntry
{
    [JsonPropertyName("function")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Function { get; init; }
    [JsonPropertyName("material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Material { get; init; }
    /// <summary>
    /// Thickness is required, while function and material may be absent, so a layer can be
    /// described by its thickness alone.
    /// </summary>
    [JsonPropertyName("thickness_m")]
    public required double ThicknessM { get; init; }
}
