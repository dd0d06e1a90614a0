namespace RevitAddin.Update;

/// <summary>
/// How a deploy attempt resolved.&#160; <see cref="Staged"/> is the only outcome that
/// carries a verified payload.
/// </summary>
public abstract record UpdateOutcome(string Reason)
{
    /// <summary>
    /// The manifest is the one this install already runs.
    /// </summary>
    public sealed record UpToDate(string Reason) : UpdateOutcome(Reason);

    /// <summary>
    /// Every safe answer that does not install this attempt's payload: updates switched
    /// off, no addin, quarantine, and the rest.&#160; Whether a response was already staged
    /// (<see cref="AlreadyStaged"/>) and whether quarantine decided the skip
    /// (<see cref="Quarantined"/>) travel with it.
    /// </summary>
    public sealed record Skipped(string Reason) : UpdateOutcome(Reason)
    {
        /// <summary>a response was already staged when the skip was decided</summary>
        public bool AlreadyStaged { get; init; }

        /// <summary>quarantine outranked the manifest</summary>
        public bool Quarantined { get; init; }
    }

    /// <summary>
    /// "Ask" with no host able to raise the dialog.
    /// </summary>
    public sealed record Unanswered(string Reason) : UpdateOutcome(Reason);

    /// <summary>
    /// The loader said no: unsigned manifest, foreign root, or a version guard that does not
    /// fit this Revit year.
    /// </summary>
    public sealed record Refused(string Reason) : UpdateOutcome(Reason);

    /// <summary>
    /// The manifest asks for a newer loader protocol than this session has.
    /// </summary>
    public sealed record NeedsNewLoader(string Reason, LoaderApiVersion Required, string? ClientUpdateUrl) : UpdateOutcome(Reason);

    /// <summary>Staged, with the verified payload and whether it applies at the next start.</summary>
    public sealed record Staged(string Reason, VerifiedPayload Payload, bool ApplyAtNextStart) : UpdateOutcome(Reason);
}
