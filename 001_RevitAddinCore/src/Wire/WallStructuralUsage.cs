/*
 * Structural usage values via converter; NonBearing is zero, the unset default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WallStructuralUsageJsonConverter))]
public enum WallStructuralUsage {
    NonBearing,
    Bearing,
    Shear,
    Combined,
}
