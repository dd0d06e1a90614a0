namespace RevitAddin.Core;

/// <summary>
/// The restamp decision for the finish parameters.
/// </summary>
/// <remarks>
/// Follows the same rails as <see cref="RoomNumberReconcile"/>: nothing is written when no
/// finish is authored or the live value already holds it, and a live value that differs from
/// what was last written is kept as a human edit unless the write itself is human-originated.
/// </remarks>
public static class RoomFinishReconcile
{
    /// <summary>Judges one room's requested finish against the reverse-produced readings.</summary>
    public static RoomTextRestamp Decide(
        string? authored,
        string? live,
        string? lastWritten,
        WriteIntent intent)
    {
        // No declared finish, or one whose readback already holds: there is no write to stamp.
        if (string.IsNullOrEmpty(authored) || string.Equals(authored, live, StringComparison.Ordinal))
            return RoomTextRestamp.NothingToWrite;

        // Human edits win.
        if (intent != WriteIntent.HumanOriginated
            && !string.IsNullOrEmpty(live)
            && !string.Equals(live, lastWritten, StringComparison.Ordinal))
            return RoomTextRestamp.HumanHeld;

        // Reached when the write is human-originated, the live value is empty, or the live value
        // equals the last write. Unlike the room number, an empty live finish is overwritten. The
        // comparisons are ordinal, so a difference in case alone counts as a change.
        return RoomTextRestamp.Write;
    }
}
