/*
 * Maps each MepDomain value to a fixed snake_case JSON string and back, so the wire form does not
 * follow the enum member names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class MepDomainJsonConverter : JsonConverter<MepDomain>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Hvac" or any unknown string throws the error from
    /// WireJson.NoMember instead of falling back to a default.
    /// </summary>
    public override MepDomain Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(MepDomain)) switch
        {
            "hvac" => MepDomain.Hvac,
            "piping" => MepDomain.Piping,
            "electrical" => MepDomain.Electrical,
            "cable_tray_conduit" => MepDomain.CableTrayConduit,
            { } value => throw WireJson.NoMember(nameof(MepDomain), value),
        };

    /// <summary>
    /// A value outside the four named members, such as a cast integer, throws instead of writing
    /// anything.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MepDomain value, JsonSerializerOptions options) => writer.WriteStringValue(value switch
    {
        MepDomain.Hvac => "hvac",
        MepDomain.Piping => "piping",
        MepDomain.Electrical => "electrical",
        MepDomain.CableTrayConduit => "cable_tray_conduit",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    });
}
