using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each CurtainPanelKind member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class CurtainPanelKindJsonConverter : JsonConverter<CurtainPanelKind>
{
    public override CurtainPanelKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(CurtainPanelKind));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "system" => CurtainPanelKind.System,
            "empty" => CurtainPanelKind.Empty,
            string other => throw WireJson.NoMember(nameof(CurtainPanelKind), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        CurtainPanelKind value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            CurtainPanelKind.System => "system",
            CurtainPanelKind.Empty => "empty",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
