using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The restamp decision, and its readback report, for one placed room's number.
/// </summary>
/// <remarks>
/// This extension's own baseline is its proof of what it wrote: a differing live number is
/// written over only when it matches what was last authored or what Revit generated at
/// creation, or when the write is human-originated. A held number is reported.
/// </remarks>
public static class RoomNumberReconcile
{
    /// <summary>Whether one structured ledger reading carries a usable number.</summary>
    internal static bool HasNumber(IReadOnlyDictionary<string, JsonElement>? fields) =>
        fields is not null
        && fields.TryGetValue("number", out var value)
        && value.ValueKind == JsonValueKind.String;

    /// <summary>
    /// Whether a recovery read still owes this room the holder's judgment: the stamp was left
    /// pending, the stamp cannot be decoded, or the record for this room's element key holds
    /// no number.
    /// </summary>
    public static bool RecoveryNeedsJudgment(string stamp, string key, bool stampLeftPending) =>
        stampLeftPending
        || !ReverseReadBaselineStamp.TryDecode(stamp, out var recorded)
        || !HasNumber(recorded.GetValueOrDefault(key));

    /// <summary>Judges one room's requested number against the live and recorded readings.</summary>
    public static RoomTextRestamp Decide(
        string? requested,
        string? live,
        string? lastAuthored,
        string? generatedAtCreation,
        WriteIntent intent)
    {
        // Uses ordinal equality. An empty requested number means none was authored, so nothing is
        // written.
        if (string.IsNullOrEmpty(requested) || requested == live)
            return RoomTextRestamp.NothingToWrite;

        // An empty live number, or one that is neither what was last authored nor what Revit
        // generated at creation, is a human's and is kept.
        if (intent != WriteIntent.HumanOriginated
            && (string.IsNullOrEmpty(live) || (live != lastAuthored && live != generatedAtCreation)))
            return RoomTextRestamp.HumanHeld;

        // Reached only when the write is human-originated, or the live number matches the last
        // authored or the creation-generated number. For example, requested "102" over live "101"
        // with last authored "101" writes. Live "A-7" matching neither is held.
        return RoomTextRestamp.Write;
    }

    /// <summary>
    /// Reports whether Revit shows the requested room number, and returns whether it does not.
    /// </summary>
    /// <remarks>
    /// Only a non-empty requested number can be unapplied; otherwise the room's number is
    /// reported clean.
    /// </remarks>
    public static bool ReportReadback(
        IInapplicableIntentSink? sink, CreateRoomCommand room, string? live)
    {
        // An empty requested number is never unapplied and is always reported clean. A null live
        // value with a non-empty request counts as unapplied.
        var unapplied = room.Number.Length > 0 && live != room.Number;
        if (unapplied)
        {
            // An unreadable live number is shown as "(unreadable)" rather than left empty in the
            // finding.
            sink?.Report(new InapplicableIntent(
                room.SourceName,
                "number",
                room.Number,
                live ?? "(unreadable)",
                "Revit does not show the requested room number. Its existing number was preserved.",
                "high"));
        }
        else
        {
            // The sink is optional. Without one, only the return value carries the verdict.
            sink?.ReportClean(room.SourceName, "number");
        }

        return unapplied;
    }
}
