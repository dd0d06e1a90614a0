/*
 * Maps FeedbackClientDiagnosticsOrigin to and from the JSON strings "chat" and "ribbon". Read
 * takes the token's text through WireJson.ReadString and throws the exception from
 * WireJson.NoMember for any other text. Write emits the matching string.
 */
namespace RevitAddin.Core.Wire;

using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class FeedbackClientDiagnosticsOriginJsonConverter : JsonConverter<FeedbackClientDiagnosticsOrigin>
{
    private const string TypeName = nameof(FeedbackClientDiagnosticsOrigin);

    public override FeedbackClientDiagnosticsOrigin Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var value = WireJson.ReadString(ref reader, TypeName);
        // Matching is exact and case-sensitive, so "Chat" or "RIBBON" falls to the last arm and
        // throws.
        return value switch
        {
            "chat" => FeedbackClientDiagnosticsOrigin.Chat,
            "ribbon" => FeedbackClientDiagnosticsOrigin.Ribbon,
            { } => throw WireJson.NoMember(TypeName, value),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        FeedbackClientDiagnosticsOrigin value,
        JsonSerializerOptions options)
    {
        // A cast value outside the two members, such as (FeedbackClientDiagnosticsOrigin)2, throws
        // instead of writing a string.
        writer.WriteStringValue(value switch
        {
            FeedbackClientDiagnosticsOrigin.Chat => "chat",
            FeedbackClientDiagnosticsOrigin.Ribbon => "ribbon",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
