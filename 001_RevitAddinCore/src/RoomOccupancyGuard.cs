namespace RevitAddin.Core;

/// <summary>
/// The occupancy guard: judges whether a room occupying a placing room's seed is free to
/// ignore, another design room, or a room a person placed.
/// </summary>
public static class RoomOccupancyGuard
{
    /// <summary>
    /// Whether an occupant of the requested seed is the kind the guard turns on: a room on the
    /// placing room's level that is not the placing room itself.
    /// </summary>
    public static bool IsOnTargetLevelAndDistinct(
        long occupantLevelId, long targetLevelId, long occupantId, long? selfElementId) =>
        occupantLevelId == targetLevelId && occupantId != selfElementId;

    /// <summary>
    /// Turns the level-and-identity judgment and, only when it holds, the ownership check into
    /// the occupancy verdict the backends consume.
    /// </summary>
    public static RoomSeedOccupancy Judge(bool onTargetLevelAndDistinct, Func<bool> ownedByFennoRa)
    {
        // Checked on every call, even when the ownership check is never reached.
        ArgumentNullException.ThrowIfNull(ownedByFennoRa);
        // The ownership check runs only for an occupant on the target level that is not the
        // placing room, so free seeds never pay for it.
        return !onTargetLevelAndDistinct
            ? RoomSeedOccupancy.Free
            : (ownedByFennoRa() ? RoomSeedOccupancy.SharedWithDesignRoom : RoomSeedOccupancy.PersonsRoom);
    }
}
