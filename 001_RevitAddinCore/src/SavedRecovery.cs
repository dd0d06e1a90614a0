using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The fetch-time gate over the concrete Saved parent.</summary>
public sealed record SavedRecoveryGate(
    SavedRecoveryStatus Status,
    string? Reason,
    AcceptedCheckpoint? Checkpoint = null)
{
    /// <summary>
    /// Only Ready allows forward seeding. Pending and every other status block it, whatever Settled
    /// or PersonMayAccept hold.
    /// </summary>
    public bool MaySeedForward => Status == SavedRecoveryStatus.Ready;

    /// <summary>Saved entries whose native parent cannot prove one governed element.</summary>
    public IReadOnlyList<string> DistrustedSourceNames { get; init; } = Array.Empty<string>();

    /// <summary>Members whose native parent is absent or deleted: only a concurrent host Reflection may remove them.</summary>
    public IReadOnlyList<string> ReflectedDeletedNativeUniqueIds { get; init; } = Array.Empty<string>();

    /// <summary>Every native Saved member left or newly unmodelled after hold exclusions.</summary>
    public IReadOnlyList<string> HoldNativeUniqueIds { get; init; } = Array.Empty<string>();

    /// <summary>Deferred governed native input that must settle before the person may be offered recovery.</summary>
    public bool Settled { get; init; }
    /// <summary>True only for a pending commit already serialized in the current parent projection.</summary>
    public bool PersonMayAccept { get; set; }
    /// <summary>
    /// Matches on the exact Reason text. These two pending reasons mark a recovery waiting on its
    /// own queued operation, so any rewording of either message makes this false.
    /// </summary>
    public bool AwaitsItsOwnOperation =>
        Status == SavedRecoveryStatus.Pending &&
        Reason is "Saved native changes were queued once against the current design revision; forward seeding waits for their receipt and matching model effects." or
            "Saved native changes remain protected until the existing recovery operation has a receipt and a matching model represents every recovered effect.";
}

/// <summary>One bounded preflight step: retire, follow, or submit through an unchanged sealed hold.</summary>
public sealed record SavedRecoveryStep(SavedRecoveryAction Action, SavedRecoveryGate? Gate = null);

/// <summary>A neutral human intent and its exact already-sealed prior Saved parent.</summary>
public sealed record SavedRecoverySubmission(
    SavedRecoveryGate Hold,
    HumanEditPass Pass,
    SavedCheckpointPrecondition Precondition);
