/*
 * Defines the MEP part kinds exchanged on the wire and a System.Text.Json converter that writes
 * each kind as a fixed lowercase snake_case string and reads it back. The attribute on the enum
 * binds the converter, so any serializer call that meets a MepPartType uses it without extra
 * options. Read and Write are mirror tables, and a member present in one but absent from the other
 * breaks round-tripping.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The JSON text comes only from the mapped strings, not from member names or their implicit
/// numbers. Renaming or reordering members therefore leaves the JSON unchanged as long as both
/// tables are kept in step.
/// </summary>
[JsonConverter(typeof(MepPartTypeJsonConverter))]
public enum MepPartType
{
    /// <summary>
    /// As the first member it has the value 0, which is also what default(MepPartType) yields.
    /// </summary>
    Undefined,
    Normal,
    Elbow,
    Tee,
    Transition,
    Cross,
    Cap,
    TapPerpendicular,
    TapAdjustable,
    Offset,
    Union,
    Wye,
    LateralTee,
    LateralCross,
    Pants,
    MultiPort,
    Damper,
    ValveBreaksInto,
    ValveNormal,
    PipeFlange,
    EndCap,
}

internal sealed class MepPartTypeJsonConverter : JsonConverter<MepPartType>
{
    public override MepPartType Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        var raw = WireJson.ReadString(ref reader, "MepPartType");
        // Matching is exact and ordinal, so "Elbow" or "elbow " does not map to Elbow. Any other
        // non-null string reaches the last arm, which throws the exception built by
        // WireJson.NoMember.
        return raw switch
        {
            "undefined" => MepPartType.Undefined,
            "normal" => MepPartType.Normal,
            "elbow" => MepPartType.Elbow,
            "tee" => MepPartType.Tee,
            "transition" => MepPartType.Transition,
            "cross" => MepPartType.Cross,
            "cap" => MepPartType.Cap,
            "tap_perpendicular" => MepPartType.TapPerpendicular,
            "tap_adjustable" => MepPartType.TapAdjustable,
            "offset" => MepPartType.Offset,
            "union" => MepPartType.Union,
            "wye" => MepPartType.Wye,
            "lateral_tee" => MepPartType.LateralTee,
            "lateral_cross" => MepPartType.LateralCross,
            "pants" => MepPartType.Pants,
            "multi_port" => MepPartType.MultiPort,
            "damper" => MepPartType.Damper,
            "valve_breaks_into" => MepPartType.ValveBreaksInto,
            "valve_normal" => MepPartType.ValveNormal,
            "pipe_flange" => MepPartType.PipeFlange,
            "end_cap" => MepPartType.EndCap,
            { } => throw WireJson.NoMember("MepPartType", raw),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        MepPartType value,
        JsonSerializerOptions options
    )
    {
        // A value outside the declared members, such as 99 cast to MepPartType, hits the discard
        // arm and throws ArgumentOutOfRangeException before anything is written.
        writer.WriteStringValue(
            value switch
            {
                MepPartType.Undefined => "undefined",
                MepPartType.Normal => "normal",
                MepPartType.Elbow => "elbow",
                MepPartType.Tee => "tee",
                MepPartType.Transition => "transition",
                MepPartType.Cross => "cross",
                MepPartType.Cap => "cap",
                MepPartType.TapPerpendicular => "tap_perpendicular",
                MepPartType.TapAdjustable => "tap_adjustable",
                MepPartType.Offset => "offset",
                MepPartType.Union => "union",
                MepPartType.Wye => "wye",
                MepPartType.LateralTee => "lateral_tee",
                MepPartType.LateralCross => "lateral_cross",
                MepPartType.Pants => "pants",
                MepPartType.MultiPort => "multi_port",
                MepPartType.Damper => "damper",
                MepPartType.ValveBreaksInto => "valve_breaks_into",
                MepPartType.ValveNormal => "valve_normal",
                MepPartType.PipeFlange => "pipe_flange",
                MepPartType.EndCap => "end_cap",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            }
        );
    }
}
