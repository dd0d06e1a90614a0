namespace RevitAddin.Core;

/// <summary>
/// How an in-place update of a bound element ended: its outcome, the fields the write held back,
/// the host's reason when it refused, the stand-in type a rebuild landed instead of the requested
/// one (and what it missed), and whether Revit or the add-in itself refused.
/// </summary>
public sealed record UpdateResult(
    UpdateOutcome Outcome,
    HeldFields Held = HeldFields.None,
    string? HostReason = null,
    string? StandIn = null,
    string? StandInMissing = null,
    bool RevitRefused = false,
    bool RefusedByFennoRa = false)
{
    /// <summary>A bare outcome, with nothing held back and no reason.</summary>
    public static implicit operator UpdateResult(UpdateOutcome outcome) => new(outcome);
}
