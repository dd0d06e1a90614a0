using System.Linq;
using FluentValidation;
using FluentValidation.Results;

namespace RevitAddin.Core;

/// <summary>
/// Names, in a design's own language, why a room Revit was given a seed for is not placed.
/// </summary>
/// <remarks>
/// An unplaced room is one whose seed nothing standing there encloses, one whose seed falls
/// inside a room that is not part of the design, or one that shares a single enclosure with
/// another design room. Each finding is reported against the room's enclosure field.
/// </remarks>
public static class RoomLeftUnplaced
{
    /// <summary>
    /// Names a newly created room that nothing standing in the newest phase encloses.
    /// </summary>
    /// <remarks>
    /// The newest phase is the one every check judges; the Revit phase, when there is one, is
    /// the only phase in which Revit would place the room.
    /// </remarks>
    public static InapplicableIntent OutsideNewestPhase(
        string room,
        string newestPhase,
        string revitPhase)
    {
        // With no Revit phase at all, nothing standing in either phase encloses the seed and
        // Revit placed nothing.
        var judgedIn = revitPhase is null
            ? $"created unplaced: nothing standing in {newestPhase} encloses its seed, and " +
                "Revit placed no room there"
            : $"created unplaced: nothing standing in {newestPhase} encloses its seed, and Revit " +
                $"would place it only in {revitPhase}";
        // Reported against the enclosure field like the other unplaced-room findings, though the
        // cause here is the phase. The expected value names the newest phase because that is the
        // phase every check reads.
        return new InapplicableIntent(
            room,
            WarningIntentPolicy.RoomNotEnclosed.Field,
            $"a room placed in the {newestPhase} phase",
            judgedIn,
            $"a room's phase is fixed once it is placed, and every check judges the " +
                $"{newestPhase} phase; enclose the room with walls or room separators that " +
                $"stand in {newestPhase}, and the next pass places it",
            "low");
    }

    /// <summary>
    /// Names a placing room that is unplaced because its seed falls inside a room that is not
    /// part of the design.
    /// </summary>
    /// <remarks>
    /// Revit cannot place a room inside another room. The occupant is named by its bare
    /// element id, since a room nobody in the design placed has no design name.
    /// </remarks>
    public static InapplicableIntent InUnownedRoom(string room, long occupantId) =>
        new(
            room,
            WarningIntentPolicy.RoomNotEnclosed.Field,
            "a placed room",
            $"created unplaced: its seed falls inside room {occupantId}, which is not part " +
                "of the design",
            $"Lanlafen AI never places a room over a room that is not part of the design; move " +
                $"the design's room, or remove or move the existing room in Revit, and the " +
                $"next pass places it",
            "medium");

    /// <summary>
    /// The finding a placement outcome owes its call site, resolved in one place so every
    /// path that reports an unplaced room makes the same judgment.
    /// </summary>
    /// <remarks>
    /// A finding from the placement itself is decisive. Only when there is none is the
    /// occupancy verdict read: a seed shared with another design room is reported as a shared
    /// enclosure, and anything else yields no finding.
    /// </remarks>
    public static InapplicableIntent? AfterPlacement(
        RoomSeedOccupancy verdict,
        InapplicableIntent? placementFinding,
        string room,
        long occupantId,
        Func<string> otherRoom)
    {
        // Checked before the finding is looked at, so a null delegate throws even on paths where
        // it would never be called.
        ArgumentNullException.ThrowIfNull(otherRoom);
        var finding = placementFinding;
        // The other room's name is fetched only for a shared seed with no placement finding. A
        // Free or PersonsRoom verdict adds nothing here.
        if (finding is null && verdict == RoomSeedOccupancy.SharedWithDesignRoom)
            finding = SharesEnclosure(room, otherRoom(), occupantId);
        // A placement finding is returned as given, even when the verdict also reports a shared
        // seed.
        return finding;
    }

    /// <summary>
    /// Names a pair of designed rooms occupying one enclosure: no wall or room separator
    /// stands between them, so Revit sees a single room.
    /// </summary>
    public static InapplicableIntent? SharesEnclosure(
        string room, string? otherRoom, long otherId)
    {
        // Without a design name, the occupant is named by its element id. For example, id 42
        // becomes "room 42", and name "B2" becomes "design room B2".
        var occupant = otherRoom is null ? $"room {otherId}" : $"design room {otherRoom}";
        // In the remedy, a missing name falls back to the same "room {id}" text, so the sentence
        // always names both rooms.
        return new InapplicableIntent(
            room,
            WarningIntentPolicy.RoomNotEnclosed.Field,
            "a room alone in its enclosure",
            $"shares one enclosure with {occupant}: no wall or room separator stands " +
                "between them",
            $"add a wall or room separator between {room} and {otherRoom ?? occupant} in " +
                "the design, or merge the two rooms",
            "low");
    }
}
