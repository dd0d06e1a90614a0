#nullable enable

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class FloorInstanceStructuralRoleJsonConverter : JsonConverter<FloorInstanceStructuralRole>
{
    public override FloorInstanceStructuralRole Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var s = WireJson.ReadString(ref reader, "FloorInstanceStructuralRole");
        return s switch
        {
            "floor" => FloorInstanceStructuralRole.Floor,
            "slab_on_grade" => FloorInstanceStructuralRole.SlabOnGrade,
            { } => throw WireJson.NoMember("FloorInstanceStructuralRole", s),
        };
    }

    public override void Write(Utf8JsonWriter writer, FloorInstanceStructuralRole value, JsonSerializerOptions options)
    {
        var s = value switch
        {
            FloorInstanceStructuralRole.Floor => "floor",
            FloorInstanceStructuralRole.SlabOnGrade => "slab_on_grade",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };
        writer.WriteStringValue(s);
    }
}
