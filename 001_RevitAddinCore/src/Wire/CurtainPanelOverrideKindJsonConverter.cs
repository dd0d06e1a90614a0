using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each CurtainPanelOverrideKind member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class CurtainPanelOverrideKindJsonConverter : JsonConverter<CurtainPanelOverrideKind>
{
    public override CurtainPanelOverrideKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(CurtainPanelOverrideKind));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "glazed" => CurtainPanelOverrideKind.Glazed,
            "solid" => CurtainPanelOverrideKind.Solid,
            "empty" => CurtainPanelOverrideKind.Empty,
            "custom" => CurtainPanelOverrideKind.Custom,
            string other => throw WireJson.NoMember(nameof(CurtainPanelOverrideKind), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        CurtainPanelOverrideKind value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            CurtainPanelOverrideKind.Glazed => "glazed",
            CurtainPanelOverrideKind.Solid => "solid",
            CurtainPanelOverrideKind.Empty => "empty",
            CurtainPanelOverrideKind.Custom => "custom",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
