/*
 * Carries a level's id, global id, name, elevation in feet and storey flag.
 */
namespace RevitAddin.Core;

public sealed record IfcExportLevel(long Id, string GlobalId, string Name,
    double ElevationFeet, bool IsBuildingStory);
