/*
 * Toposolid site roles via converter; Terrain is zero, so unset values read as Terrain.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ToposolidInstanceSiteRoleJsonConverter))]
public enum ToposolidInstanceSiteRole {
    Terrain,
    Subgrade,
    Paving,
    Planting,
}
