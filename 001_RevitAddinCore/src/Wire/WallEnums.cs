/*
 * Wall join type, wall kind and location line enums, each with its own converter. The zero
 * defaults are Butt, Basic and WallCenterline, so unset fields read as those.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WallJoinTypeJsonConverter))]
public enum WallJoinType {
    Butt,
    Miter,
    Squareoff,
}

[JsonConverter(typeof(WallKindJsonConverter))]
public enum WallKind {
    Basic,
    Stacked,
    Curtain,
}

[JsonConverter(typeof(WallLocationLineJsonConverter))]
public enum WallLocationLine {
    WallCenterline,
    CoreCenterline,
    FinishFaceExterior,
    FinishFaceInterior,
    CoreFaceExterior,
    CoreFaceInterior,
}
