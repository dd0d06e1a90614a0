/*
 * Converts BeamInstanceSourceStructuralBody between its three enum members and the lowercase JSON
 * strings unmeasured, mesh and section, in both directions.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class BeamInstanceSourceStructuralBodyJsonConverter : JsonConverter<BeamInstanceSourceStructuralBody>
{
    /// <summary>
    /// Matching is exact and case-sensitive: "Mesh" or any other string outside the three names is
    /// thrown as the exception WireJson.NoMember builds.
    /// </summary>
    public override BeamInstanceSourceStructuralBody Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        return WireJson.ReadString(ref reader, "BeamInstanceSourceStructuralBody") switch
        {
            "unmeasured" => BeamInstanceSourceStructuralBody.Unmeasured,
            "mesh" => BeamInstanceSourceStructuralBody.Mesh,
            "section" => BeamInstanceSourceStructuralBody.Section,
            { } member => throw WireJson.NoMember("BeamInstanceSourceStructuralBody", member),
        };
    }

    /// <summary>
    /// A value outside the three named members, such as one made by casting an integer, throws
    /// ArgumentOutOfRangeException and nothing is written.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, BeamInstanceSourceStructuralBody value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            BeamInstanceSourceStructuralBody.Unmeasured => "unmeasured",
            BeamInstanceSourceStructuralBody.Mesh => "mesh",
            BeamInstanceSourceStructuralBody.Section => "section",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
