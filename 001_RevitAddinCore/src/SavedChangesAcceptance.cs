namespace RevitAddin.Core;

/// <summary>
/// Whether the person has accepted the model's current saved changes. A request is made by the addin's own
/// action and taken later, when the application is idle; an accepted document and incarnation are remembered
/// until the document closes or its record is written.
/// </summary>
public sealed class SavedChangesAcceptance<TDocument> where TDocument : class
{
    // A document and the incarnation it was accepted as, kept together as one value.
    private readonly List<(TDocument Document, string Incarnation, bool Recorded)> _accepted = [];
    /// <summary>
    /// Only one request is pending at a time; a later Request replaces an earlier one.
    /// </summary>
    private TDocument? _requested;

    /// <summary>A request the addin's own action made, deferred until the application has no unfinished work.</summary>
    public void Request(TDocument document) => Volatile.Write(ref _requested, document);

    /// <summary>
    /// The application is idle. A pending request for <paramref name="document"/> is spent here; it is accepted
    /// only when <paramref name="held"/> says the person may accept, and refused otherwise.
    /// </summary>
    public SavedChangesAcceptanceTake Take(TDocument document, string incarnation, SavedRecoveryGate? held, Func<TDocument, bool> isOpen)
    {
        ArgumentNullException.ThrowIfNull(isOpen);

        // A request whose document has closed is dropped.
        TDocument? requested = Volatile.Read(ref _requested);
        if (requested is null) return SavedChangesAcceptanceTake.None;

        if (!isOpen(requested))
        {
            Volatile.Write(ref _requested, default);
        }
        // A pending request for another document is left in place for that document's own Take.
        if (!requested.Equals(document)) return SavedChangesAcceptanceTake.None;

        // The request is spent here, whether it ends up accepted or refused.
        Volatile.Write(ref _requested, default);

        // Accepted documents that are no longer open are forgotten.
        _accepted.RemoveAll(accepted => !isOpen(accepted.Document));

        // A missing gate refuses, the same as a gate that forbids acceptance.
        if (held is null || !held.PersonMayAccept) return SavedChangesAcceptanceTake.Refused;

        // A new acceptance starts with its record not yet written.
        _accepted.Add((document, incarnation, false));
        return SavedChangesAcceptanceTake.Accepted;
    }

    /// <remarks>
    /// Keyed by both the document and its incarnation, so an acceptance for one incarnation does not stand for
    /// another.
    /// </remarks>
    public bool IsAccepted(TDocument document, string incarnation) => IndexOf(document, incarnation) >= 0;

    /// <summary>
    /// The checkpoint an identity should carry once a Save As lands. Null when this instance did not accept the
    /// document and incarnation, when its record is already written, when the final gate may not seed forward or
    /// has no checkpoint, or when the stored checkpoint does not match the final one.
    /// </summary>
    /// <remarks>
    /// A mismatch marks the acceptance as recorded, so this instance stops looking for it.
    /// </remarks>
    public AcceptedCheckpoint? ToRecord(TDocument document, string incarnation, SavedRecoveryGate? final, Func<AcceptedCheckpoint?> stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        int index = IndexOf(document, incarnation);
        // Once an acceptance is marked recorded, this returns null for it from then on.
        if (index >= 0 && !_accepted[index].Recorded && final is { MaySeedForward: true, Checkpoint: { } sealed_ })
        {
            // Checkpoints are compared by their JSON text, so two checkpoints that serialise
            // differently count as a mismatch.
            if (stored()?.ToJson() == sealed_.ToJson()) return sealed_;
            _accepted[index] = _accepted[index] with { Recorded = true };
        }
        return null;
    }

    /// <summary>
    /// A Save As took the record on the acceptance's behalf. This instance's work for the document is done.
    /// </summary>
    public void Recorded(TDocument document, string incarnation)
    {
        int index = IndexOf(document, incarnation);
        // A document and incarnation this instance never accepted is ignored.
        if (index >= 0) _accepted[index] = _accepted[index] with { Recorded = true };
    }

    /// <summary>
    /// Incarnations are compared as exact, case-sensitive strings.
    /// </summary>
    private int IndexOf(TDocument document, string incarnation) => _accepted.FindIndex(accepted =>
        accepted.Document.Equals(document) && accepted.Incarnation == incarnation);
}
