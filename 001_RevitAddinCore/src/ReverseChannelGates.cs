namespace RevitAddin.Core;

/// <summary>
/// Decides whether a document's reverse channels are open. Gates, not errors: a closed gate means the connection does not exist
/// for this document. Every caller uses this one method, so flipping a gate flips all of them.
/// </summary>
public static class ReverseChannelGates
{
    /// <summary>
    /// The gates, in one order: a gate earlier in it hides any later gate. The binding states come first (unbound, claim not held,
    /// connected to central), then the wire schema hold, the missing session, another project and another document.
    /// </summary>
    public static ReverseChannelGate Decide(DocumentBinding documentBinding,
        bool heldForWireSchema, bool hasSessionAndSender,
        string documentProjectId, string? sessionProjectId, bool sessionOnAnotherDocument)
    {
        // A null binding throws instead of being reported as a closed gate.
        ArgumentNullException.ThrowIfNull(documentBinding);
        // The binding states return before any other argument is read. An unbound document with no
        // session therefore reports Disconnected, not NoSession. Reason throws for Open, so it is
        // only meant for a closed gate.
        return documentBinding.State switch
        {
            DocumentBindingState.Unbound => ReverseChannelGate.Disconnected,
            DocumentBindingState.ClaimNotHeld => ReverseChannelGate.ClaimNotHeld,
            DocumentBindingState.ConnectedToCentral => ReverseChannelGate.ConnectedToCentral,
            _ => heldForWireSchema ? ReverseChannelGate.HeldForWireSchema
                : !hasSessionAndSender ? ReverseChannelGate.NoSession
                : PaneAttachPolicy.SessionBelongsToADifferentProject(documentProjectId, sessionProjectId) ? ReverseChannelGate.AnotherProject
                : sessionOnAnotherDocument ? ReverseChannelGate.AnotherDocument
                : ReverseChannelGate.Open,
        };
    }

    /// <summary>The human reason a skip logs — every caller has its own log line, so the subject word stays with the caller.</summary>
    public static string Reason(ReverseChannelGate gate) => gate switch
    {
        ReverseChannelGate.Disconnected => "the user disconnected the document from its Lanlafen AI project",
        ReverseChannelGate.ClaimNotHeld => "the server has not shown this file to be the design's (a copy, or a claim not answered yet)",
        ReverseChannelGate.ConnectedToCentral => "the document is connected to its central model, which Lanlafen AI does not work on",
        ReverseChannelGate.HeldForWireSchema => "the connection's grants have not matched the wire schema",
        ReverseChannelGate.NoSession => "there is no live session to post to",
        ReverseChannelGate.AnotherProject => "the document is bound to another project than the live session's",
        ReverseChannelGate.AnotherDocument => "the live session belongs to another document",
        _ => throw new ArgumentOutOfRangeException(nameof(gate), gate, "An open gate keeps nothing from being posted."),
    };
}
