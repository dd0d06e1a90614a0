/*
 * IFC export classes for a wall assembly source, serialized by converter; IfcWall is zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WallAssemblySourceIfcExportClassJsonConverter))]
public enum WallAssemblySourceIfcExportClass {
    IfcWall,
    IfcWallStandardCase,
    IfcCovering,
}
