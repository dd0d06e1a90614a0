/*
 * Converts DoorPanelOperation values to and from lowercase JSON string tokens. Read gets a string
 * through WireJson.ReadString and maps it to a member. Write maps each member back to the same
 * token.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class DoorPanelOperationJsonConverter : JsonConverter<DoorPanelOperation>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Sliding" or "double-acting" falls through to the
    /// last arm and throws the exception built by WireJson.NoMember.
    /// </summary>
    public override DoorPanelOperation Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(DoorPanelOperation)) switch {
            "swinging" => DoorPanelOperation.Swinging,
            "double_acting" => DoorPanelOperation.DoubleActing,
            "sliding" => DoorPanelOperation.Sliding,
            "folding" => DoorPanelOperation.Folding,
            "revolving" => DoorPanelOperation.Revolving,
            "rollingup" => DoorPanelOperation.Rollingup,
            "fixedpanel" => DoorPanelOperation.Fixedpanel,
            "userdefined" => DoorPanelOperation.Userdefined,
            string value => throw WireJson.NoMember(nameof(DoorPanelOperation), value)
        };

    /// <summary>
    /// Each token here must stay identical to its arm in Read so a written value reads back as the
    /// same member; a value outside the named members, such as a cast integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        DoorPanelOperation value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch {
            DoorPanelOperation.Swinging => "swinging",
            DoorPanelOperation.DoubleActing => "double_acting",
            DoorPanelOperation.Sliding => "sliding",
            DoorPanelOperation.Folding => "folding",
            DoorPanelOperation.Revolving => "revolving",
            DoorPanelOperation.Rollingup => "rollingup",
            DoorPanelOperation.Fixedpanel => "fixedpanel",
            DoorPanelOperation.Userdefined => "userdefined",
            var member => throw new ArgumentOutOfRangeException(nameof(value), member, null)
        });
}
