namespace RevitAddin.Core;

// The one test the room shaping calls and no piece held.
public static partial class RoomPlacement
{
    /// <summary>
    /// A room create that carries a seed: a stated boundary of at least three plan points, from
    /// which Revit places the room once the walls or separators around it exist. A room without
    /// one (or any other command) is not seedable and is created as given.
    /// </summary>
    private static bool IsSeedable(IElementCommand command) =>
        command is CreateRoomCommand { BoundaryMeters: { Count: >= 3 } };
}
