/*
 * Holds a fixed set of parameter names, built once when the type initializes and exposed only
 * through a read-only view that callers test membership against.
 */
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Advanced parameters that AI placement should keep hidden until they hold a
/// value.
/// </summary>
public static class HideWhenEmptyParameters
{
    /// <summary>
    /// The set uses an ordinal comparer, so a lookup must match case exactly: a name differing only
    /// in letter case is not found. Entries go through HashSet.Add, which ignores a repeated name
    /// instead of throwing, so a duplicate line in this list adds nothing and raises no error. The
    /// property has no setter and is typed as IReadOnlySet, so callers cannot add or remove names
    /// through it; changing the set means editing this initializer.
    /// </summary>
    public static IReadOnlySet<string> Names { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "FennoRa_FamilyMirrored",
        "FennoRa_FamilyPlanRotation",
        "FennoRa_FamilyHostId",
        "FennoRa_SiteRole",
        "FennoRa_Balcony_AbuttingWallId",
        "FennoRa_Balcony_AccessDoorId",
        "FennoRa_Balcony_Depth",
        "FennoRa_Balcony_Parametric",
        "FennoRa_Balcony_RailHeight",
        "FennoRa_Balcony_Width",
        "FennoRa_FireExit",
        "FennoRa_DoorFacingFlipped",
        "FennoRa_DoorHandFlipped",
        "FennoRa_Covering_HostId",
        "FennoRa_StairRiserCount",
        "FennoRa_CoveringPatch_Version",
        "FennoRa_CoveringPatch_JoinedToHost",
        "FennoRa_CoveringPatch_Json",
        "FennoRa_CoveringPatch_StartDistance",
        "FennoRa_CoveringPatch_EndDistance",
        "FennoRa_CoveringPatch_BottomOffset",
        "FennoRa_CoveringPatch_TopOffset",
        "FennoRa_CoveringPatch_Face",
        "FennoRa_CoveringPatch_HostUniqueId",
        "FennoRa_WallAssembly_Version",
        "FennoRa_WallAssembly_SemanticEntity",
        "FennoRa_WallAssembly_Source",
        "FennoRa_CoveringFamily_Class",
        "FennoRa_CoveringFamily_Data",
        "FennoRa_GeometryFingerprint",
        "FennoRa_FloorStructuralRole",
        "FennoRa_Element_RailsDerived",
        "FennoRa_Element_FloorOpenSpans",
        "FennoRa_Element_WallFlushSides",
        "FennoRa_RampCrossSlope",
        "FennoRa_RampRunLength",
        "FennoRa_RampSlope",
        "FennoRa_RampThickness",
        "FennoRa_RampWidth",
        "FennoRa_SpiralFlightKind",
        "FennoRa_SpiralInnerRadius",
        "FennoRa_SpiralStartAngle",
        "FennoRa_SpiralSweepAngle",
        "FennoRa_SpiralTreadDepth",
        "FennoRa_SpiralWidth",
        "FennoRa_WinderFlightKind",
        "FennoRa_WinderInnerRadius",
        "FennoRa_WinderStartAngle",
        "FennoRa_WinderTurnAngle",
        "FennoRa_WinderWalkLineOffset",
        "FennoRa_WinderWidth",
        "FennoRa_WallBaseOffset",
        "FennoRa_WallElevationProfile",
        "FennoRa_WallElevationProfileStatus",
        "FennoRa_WallKind",
        "FennoRa_WallLocationLine",
        "FennoRa_WallRunLength",
        "FennoRa_WallStructuralUsage",
        "FennoRa_WallTopOffset",
        "FennoRa_RailingMaxOpening",
        "FennoRa_ColumnBaseOffset",
        "FennoRa_ColumnTopOffset",
        "FennoRa_RoomOccupancy",
        "FennoRa_Department",
        "FennoRa_BaseFinish",
        "FennoRa_CeilingCovering",
        "FennoRa_FloorCovering",
        "FennoRa_WallCovering",
        "FennoRa_WellDepthBelowSill",
        "FennoRa_WellFloorThickness",
        "FennoRa_WellHasGrate",
        "FennoRa_WellHostWindowId",
        "FennoRa_WellProjection",
        "FennoRa_WellWallThickness",
        "FennoRa_WellWidth"
    };
}
