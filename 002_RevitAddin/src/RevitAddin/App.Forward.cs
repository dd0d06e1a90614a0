using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The session state the forward apply path reads from the running payload: the busy latch,
/// the reverse listener and sender of the session, the hold reporters the pane wires, the
/// dialog watch of the apply passes and the last model-group receipts.
/// </summary>
public sealed partial class App
{
    /// <summary>The session's busy latch; null while no session runs.</summary>
    internal static BusyLatch? Busy { get; set; }

    /// <summary>The session's reverse listener; null while no session runs.</summary>
    internal static RevitReverseListener? CurrentReverseListener { get; set; }

    /// <summary>The session's background sender to the service; null while no session runs.</summary>
    internal static BackgroundSender? CurrentSender { get; set; }

    /// <summary>Shows (or clears, with null) a native operation hold for a document in the pane.</summary>
    internal static Action<Document, NativeOperationHoldNotice?>? ReportNativeOperationHold { get; set; }

    /// <summary>Asks the pane to re-evaluate its write authority for a document.</summary>
    internal static Action<Document>? RequestPaneWriteAuthority { get; set; }

    /// <summary>Where a published native hold goes to the service; wired by the session.</summary>
    internal static Action<NativeHoldState>? NativeHoldServiceReport { get; set; }

    /// <summary>The model groups the last apply pass received.</summary>
    internal static ModelGroupReceipts LatestModelGroups { get; set; } = ModelGroupReceipts.None;

    /// <summary>Watches Revit dialogs that block the interactive thread during apply passes.</summary>
    internal static RevitDialogBlockWatch DialogWatch { get; } = new(new SystemClock());

    /// <summary>The shortest time between two view refreshes after apply passes.</summary>
    internal static TimeSpan MinViewRefreshInterval { get; set; } = ViewRefreshPolicy.DefaultMinInterval;

    /// <summary>The session's highlight applier; null while no session runs.</summary>
    internal static RevitHighlightApplier? HighlightApplier { get; set; }

    /// <summary>The session's linked context host; null while no session runs.</summary>
    internal static RevitLinkedContextRefresher? CurrentLinkedContext { get; set; }

    /// <summary>Sends a published native hold to the service: through the session's reporter when one is wired, else to the live session once per distinct state.</summary>
    internal static void ReportNativeHoldToService(NativeHoldState state) => (NativeHoldServiceReport ?? SendNativeHold)(state);

    /// <summary>Logs a Revit dialog that held the interactive thread, when one did, and clears the notice shown for it.</summary>
    internal static void LogDialogClosed(RevitDialogBlock? closed, string during)
    {
        if (closed is null) return;
        if (closed.NoticeRaised) PublishRevitDialog(null);
        Serilog.Log.Information(
            "[dialog] {Dialog} held Revit for {Blocked} during {During} ({Pending} pending at show)",
            closed.DialogId, closed.Blocked, during, closed.PendingAtShow);
    }
}
