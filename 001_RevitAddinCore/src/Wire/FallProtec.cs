/*
 * Defines wire records for a family's body bounding box and a fall-protection setting, read from
 * and written to JSON with snake_case keys. The enum's custom converter maps each member to one
 * fixed string in both directions. Reading a string not in that set throws the exception built by
 * WireJson.NoMember, and writing an enum value outside the four members throws
 * ArgumentOutOfRangeException.
 */
using System;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// All six extents are required, so deserializing JSON that lacks any of these keys fails; nothing
/// here checks that each min is below its max.
/// </summary>
public sealed record FamilyBodyBounds : WireEntityData
{
    [JsonPropertyName("max_x")]
    public required double MaxX
    {
        get;
        init;
    }

    [JsonPropertyName("max_y")]
    public required double MaxY
    {
        get;
        init;
    }

    [JsonPropertyName("max_z")]
    public required double MaxZ
    {
        get;
        init;
    }

    [JsonPropertyName("min_x")]
    public required double MinX
    {
        get;
        init;
    }

    [JsonPropertyName("min_y")]
    public required double MinY
    {
        get;
        init;
    }

    [JsonPropertyName("min_z")]
    public required double MinZ
    {
        get;
        init;
    }
}

/// <summary>
/// The converter repeats the EnumMember strings, so renaming a wire value means editing the
/// attribute and both switches below.
/// </summary>
[JsonConverter(typeof(FallProtectionJsonConverter))]
public enum FallProtection
{
    [EnumMember(Value = "sphere_limited")]
    SphereLimited,
    [EnumMember(Value = "fall_prevention_device")]
    FallPreventionDevice,
    [EnumMember(Value = "opening_control_device")]
    OpeningControlDevice,
    [EnumMember(Value = "astm_f2006_above_75ft")]
    AstmF2006Above75ft,
}

internal sealed class FallProtectionJsonConverter : JsonConverter<FallProtection>
{
    public override FallProtection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any other string falls to the last arm; for example "sphere" throws rather than mapping
        // to SphereLimited.
        return WireJson.ReadString(ref reader, nameof(FallProtection)) switch
        {
            "sphere_limited" => FallProtection.SphereLimited,
            "fall_prevention_device" => FallProtection.FallPreventionDevice,
            "opening_control_device" => FallProtection.OpeningControlDevice,
            "astm_f2006_above_75ft" => FallProtection.AstmF2006Above75ft,
            string member => throw WireJson.NoMember(nameof(FallProtection), member),
        };
    }

    public override void Write(Utf8JsonWriter writer, FallProtection value, JsonSerializerOptions options)
    {
        // The default arm is reached only by values cast from integers outside the four members,
        // such as (FallProtection)7.
        writer.WriteStringValue(value switch
        {
            FallProtection.SphereLimited => "sphere_limited",
            FallProtection.FallPreventionDevice => "fall_prevention_device",
            FallProtection.OpeningControlDevice => "opening_control_device",
            FallProtection.AstmF2006Above75ft => "astm_f2006_above_75ft",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
