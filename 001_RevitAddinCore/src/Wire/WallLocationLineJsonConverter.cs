using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each WallLocationLine member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class WallLocationLineJsonConverter : JsonConverter<WallLocationLine>
{
    public override WallLocationLine Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(WallLocationLine));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "wall_centerline" => WallLocationLine.WallCenterline,
            "core_centerline" => WallLocationLine.CoreCenterline,
            "finish_face_exterior" => WallLocationLine.FinishFaceExterior,
            "finish_face_interior" => WallLocationLine.FinishFaceInterior,
            "core_face_exterior" => WallLocationLine.CoreFaceExterior,
            "core_face_interior" => WallLocationLine.CoreFaceInterior,
            string other => throw WireJson.NoMember(nameof(WallLocationLine), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        WallLocationLine value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            WallLocationLine.WallCenterline => "wall_centerline",
            WallLocationLine.CoreCenterline => "core_centerline",
            WallLocationLine.FinishFaceExterior => "finish_face_exterior",
            WallLocationLine.FinishFaceInterior => "finish_face_interior",
            WallLocationLine.CoreFaceExterior => "core_face_exterior",
            WallLocationLine.CoreFaceInterior => "core_face_interior",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
