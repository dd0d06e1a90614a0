/*
 * Builds the user-facing text about Revit edits that a BackgroundSender still holds, and runs the
 * Check now action. Both For and Check choose their wording from the sender's HumanChannelHalt.
 * Check calls ResendRetained only when none of the three halt states applies, so a paused or
 * waiting sender is not asked to resend from here. The shared constants keep the combined-halt
 * sentences the same in the notice and in the check reply.
 */
using System;

namespace RevitAddin.Core;

/// <summary>
/// What tells a person that Revit edits are still waiting to be sent, and what
/// "Check now" does about them.
/// </summary>
public static class RetainedEditsNotice
{
    /// <summary>The card's message: the moment's own message when there is one,
    /// otherwise the retained-edits notice.</summary>
    public static string? CardMessage(string? ofTheMoment, BackgroundSender? sender) =>
        ofTheMoment ?? For(sender);

    /// <summary>The retained-edits notice, or null when nothing is retained.</summary>
    public static string? For(BackgroundSender? sender)
    {
        var count = sender?.RetainedCount ?? 0;
        // A null sender or an empty buffer gives no notice, so CardMessage falls back to null.
        if (sender is null || count == 0)
        {
            return null;
        }

        var edits = RevitEdits(count);
        var tail = sender.HumanChannelHalt switch
        {
            SyncHalt.PauseOrHardStop
                => "Sync is paused or stopped. Click Resume or Apply Changes to send them.",
            SyncHalt.WireSchemaAlone
                => "They are sent as soon as Lanlafen AI confirms it works with this version of the add-in.",
            SyncHalt.PauseOrHardStopAndWireSchema
                => $"{PausedAndWaitsForThisAddIn}. {EndThePersonsHold}; they are sent once {FennoRaConfirmsThisAddIn}.",
            _ => "Click Check now to send them again, or Apply Changes.",
        };
        return $"{edits} could not reach Lanlafen AI yet. {tail}";
    }

    /// <summary>What the check control did, in a sentence.</summary>
    public static string Check(BackgroundSender sender)
    {
        ArgumentNullException.ThrowIfNull(sender);
        // Each halt state returns a halt-specific sentence without sending anything; falling
        // through means no halt applies and a resend is tried.
        switch (sender.HumanChannelHalt)
        {
            case SyncHalt.PauseOrHardStop:
                return "Sync is paused or stopped, so nothing was sent. Click Resume or Apply Changes to send the Revit edits that are waiting.";
            case SyncHalt.WireSchemaAlone:
                return "Sync is waiting, so nothing was sent. The Revit edits that are waiting are sent as soon as Lanlafen AI confirms it works with this version of the add-in.";
            case SyncHalt.PauseOrHardStopAndWireSchema:
                return
                    $"{PausedAndWaitsForThisAddIn}, so nothing was sent. {EndThePersonsHold}; the Revit edits that are waiting are sent once {FennoRaConfirmsThisAddIn}.";
        }
        var resent = sender.ResendRetained();
        // A count of zero or less means nothing was queued again; 3 resent edits gives "Sending 3
        // Revit edits again, oldest first."
        return resent <= 0
            ? "The Revit edits that were waiting are already being sent."
            : $"Sending {RevitEdits(resent)} again, oldest first.";
    }

    /// <summary>
    /// 1 gives "1 Revit edit"; 0 or 2 gives "0 Revit edits" or "2 Revit edits".
    /// </summary>
    private static string RevitEdits(int count) => count == 1 ? "1 Revit edit" : $"{count} Revit edits";

    private const string FennoRaConfirmsThisAddIn = "Lanlafen AI confirms it works with this version of the add-in";
    private const string PausedAndWaitsForThisAddIn =
        "Sync is paused or stopped, and waits until " + FennoRaConfirmsThisAddIn;
    private const string EndThePersonsHold = "Click Resume or Apply Changes to end the pause or stop";
}
