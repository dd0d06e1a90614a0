namespace RevitAddin.Core;

/// <summary>
/// Room command shaping: a seedable create is demoted to an unplaced one so that its
/// boundary elements exist before Revit places it.
/// </summary>
public static partial class RoomPlacement
{
    /// <summary>
    /// The unplaced shape of a seedable room create — every field but the seed carried over
    /// unchanged; anything else is returned as given. Revit has no placement for a boundary
    /// written in the same transaction, so the room is created unplaced first.
    /// </summary>
    public static IElementCommand AsUnplaced(IElementCommand command) =>
        IsSeedable(command) && command is CreateRoomCommand r
            ? new CreateRoomCommand(
                r.SourceName, null, r.LevelElevationMeters, r.Name, r.Number,
                r.Department, r.HeightMeters, r.FloorFinish, r.CeilingFinish,
                r.WallFinish, r.BaseFinish, r.Occupancy, r.DwellingUnitAccessibility, r.LevelName)
            : command;

    /// <summary>
    /// Whether a seedable command is unplaced in Revit and so still waits for its boundary.
    /// </summary>
    public static bool AwaitsBoundary(IElementCommand command, bool unplacedInRevit) =>
        unplacedInRevit && IsSeedable(command);

    /// <summary>The elements whose presence bounds a design room.</summary>
    public static bool Bounds(IElementCommand command) =>
        command is CreateWallCommand or CreateCurtainWallCommand or CreateRoomSeparatorCommand;

    /// <summary>
    /// The finding for a room that is still unplaced because nothing encloses its seed yet.
    /// </summary>
    public static InapplicableIntent AwaitsBoundaryFinding(string room) =>
        new(
            room,
            WarningIntentPolicy.RoomNotEnclosed.Field,
            "a placed room",
            "unplaced: no wall or room separator encloses its seed yet",
            "the room is placed as soon as a wall or room separator on its boundary is written; " +
                "if the design has none there, add one or correct the room's boundary",
            "low");
}
