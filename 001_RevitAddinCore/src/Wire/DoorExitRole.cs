/*
 * Converts DoorExitRole to and from fixed snake_case JSON strings through a converter attached by
 * attribute, so the wire form does not depend on member names or numeric values. Reading rejects
 * any string outside the four known ones through WireJson.NoMember, and writing throws for values
 * outside the four named members.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Role a door plays in egress.</summary>
[JsonConverter(typeof(DoorExitRoleJsonConverter))]
public enum DoorExitRole
{
    /// <summary>Egresses to grade outside the perimeter.</summary>
    ExteriorExit,

    /// <summary>Egresses into a stair shaft.</summary>
    InteriorExit,

    /// <summary>Adjacent-tenancy passage.</summary>
    InteriorPassage,

    /// <summary>Not an egress portal.</summary>
    None,
}

/// <summary>
/// The two switches must stay in step: a new enum member without arms in both makes writing throw
/// and reading reject its string.
/// </summary>
internal sealed class DoorExitRoleJsonConverter : JsonConverter<DoorExitRole>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Exterior_Exit" falls to the unknown arm and
    /// throws.
    /// </summary>
    public override DoorExitRole Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(DoorExitRole)) switch
        {
            "exterior_exit" => DoorExitRole.ExteriorExit,
            "interior_exit" => DoorExitRole.InteriorExit,
            "interior_passage" => DoorExitRole.InteriorPassage,
            "none" => DoorExitRole.None,
            string unknown => throw WireJson.NoMember(nameof(DoorExitRole), unknown),
        };

    /// <summary>
    /// A cast value such as (DoorExitRole)7 reaches the discard arm and throws rather than being
    /// written as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DoorExitRole value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            DoorExitRole.ExteriorExit => "exterior_exit",
            DoorExitRole.InteriorExit => "interior_exit",
            DoorExitRole.InteriorPassage => "interior_passage",
            DoorExitRole.None => "none",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
