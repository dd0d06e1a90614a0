/*
 * MEP part types serialized by MepPartTypeJsonConverter. Undefined is zero, so an unset value
 * reads as Undefined; numbers follow member order, so Elbow is 2.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(MepPartTypeJsonConverter))]
public enum MepPartType {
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
