using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// What a live update concluded — each the only honest means to an apply step
/// executing with no new evidence.
/// </summary>
public abstract record ElementUpdateDecision(KeptValues Kept);

/// <summary>
/// The live element already carries the intended value on every applicable field
/// (and no identity break). Nothing to write, nothing to recreate: re-applying would
/// destroy an element that needs no replacing. Stamps the present element's Id.
/// </summary>
public sealed record AlreadyCurrent(KeptValues Kept) : ElementUpdateDecision(Kept);

/// <summary>
/// Every drifted applicable field is in the in-place set, so the apply step writes
/// exactly those values onto the live element and stamps its `CreatedElementId` from
/// it. Nothing else is touched — the same pin-resistance [NsPinReplace] has, with a
/// mutation-capable fence standing between the values and the write.
/// </summary>
public sealed record UpdateInPlace(
    System.Collections.Generic.IReadOnlyList<ElementField> Fields,
    KeptValues Kept) : ElementUpdateDecision(Kept);

/// <summary>
/// The device is traded only where it has no value for the drift: an identity break
/// (head type) or a decision that has no live analogue.
/// </summary>
public sealed record Recreate(
    ElementField Reason,
    KeptValues Kept) : ElementUpdateDecision(Kept)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a check when
    /// only Reason is given.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ElementField> Fields { get; init; } =
        System.Array.Empty<ElementField>();
}

/// <summary>
/// What a reader observed about a placed element, in the intent's own language.
/// Only the seams the applicable fields read through are carried; everything else
/// reads back as absent rather than as a guess.
///
/// It covers one element. <see cref="CrossSectionState"/> carries a device's two
/// independent ends ([CrossSectionEndsFromMemberMarks]): the readers collect the
/// parts, the host resolves them once. Covering a property only to be unable to
/// represent it is the same class of lie the walk reader had to have closed.
/// </summary>
public abstract record ElementLive(bool Pinned)
{
    public FireRatingReading? FireRating { get; init; }
}

/// <summary>
/// What the reader looked at, read or not — solid so the caller maps it onto the
/// batch's outcome without re-asking the source about why nothing came back.
///
/// At most one of <see cref="Live"/> and <see cref="NotRead"/> is set, so
/// "not covered" is a third state rather than a null beside two others: the adapter
/// that declines to read a kind produces <see cref="NotCovered"/>, and every caller
/// that maps "nothing came back" onto an outcome ([DecideOutcome], the apply step)
/// relies on the readers deciding that already.
/// </summary>
public sealed partial record LiveReadResult
{
    /// <summary>
    /// The constructor is private so only the factories build instances; that is what keeps Live
    /// and NotRead from ever both being set.
    /// </summary>
    private LiveReadResult(ElementLive? live, RevitAddin.Core.UpdateOutcome? notRead)
    {
        Live = live;
        NotRead = notRead;
    }

    public ElementLive? Live { get; }

    public RevitAddin.Core.UpdateOutcome? NotRead { get; }

    /// <summary>
    /// Both members null is the "not covered" state, distinct from Refused and Unread, which always
    /// set NotRead.
    /// </summary>
    public static LiveReadResult NotCovered { get; } = new(null, null);

    /// <summary>
    /// Covered, but the driver's own preflight refused the intent — no read at all,
    /// and the mapping reproduces <see cref="UpdateBatchResult.FailedPreflight"/>'s
    /// outcome and its per-element message (`Refusal.Reason`) exactly.
    /// </summary>
    public static LiveReadResult Refused(RevitAddin.Core.InapplicableIntent finding)
    {
        var f = finding ?? throw new System.ArgumentNullException(nameof(finding));
        // A refusal maps to Failed with Live left null; Refusal is the only member that tells it
        // apart from Unread(Failed).
        return new LiveReadResult(null, RevitAddin.Core.UpdateOutcome.Failed) { Refusal = f };
    }

    /// <summary>
    /// Throwing on null guarantees that a non-null Live always means an actual read happened.
    /// </summary>
    public static LiveReadResult Read(ElementLive live) =>
        new(live ?? throw new System.ArgumentNullException(nameof(live)), null);

    /// <summary>
    /// Deferred, missing, mistyped and failed are exactly the four outcomes no read
    /// can produce — so a caller cannot hand back one this type's mapping would place
    /// but nothing observed results in (<c>UpdateScheduled</c> included).
    /// </summary>
    public static LiveReadResult Unread(RevitAddin.Core.UpdateOutcome outcome)
    {
        // Any other outcome throws, UpdateScheduled included, and so does an enum value outside
        // the defined members, because the pattern lists exactly four names.
        if (outcome is not (
            RevitAddin.Core.UpdateOutcome.Deferred or
            RevitAddin.Core.UpdateOutcome.ElementMissing or
            RevitAddin.Core.UpdateOutcome.WrongElementType or
            RevitAddin.Core.UpdateOutcome.Failed))
        {
            throw new System.ArgumentOutOfRangeException(nameof(outcome),
                outcome, "a read is only deferred, missing, of the wrong type or failed");
        }
        return new(null, outcome);
    }

    /// <summary>Set when the preflight refused the intent; an otherwise-empty member.</summary>
    public RevitAddin.Core.InapplicableIntent? Refusal { get; init; }
}

public static class PinRule
{
    /// <summary>The move surface: an update showing one of these is what a pin resists.</summary>
    private static readonly ElementField[] Moves =
    {
        ElementField.Sketch, ElementField.Position, ElementField.Height,
        ElementField.Rotation, ElementField.Mirrored, ElementField.Line,
        ElementField.WallFlip,
    };

    /// <summary>
    /// This is a linear scan over seven entries, with no set lookup.
    /// </summary>
    public static bool IsMove(ElementField field) => Moves.Contains(field);

    /// <summary>
    /// Whether the live element's pin can hold the update against one of
    /// <paramref name="fields"/>. Only the move surface qualifies — an in-place
    /// mutation never changes geometry, so pinning is no protection against it and
    /// the update proceeds regardless.
    /// </summary>
    public static bool Blocks(IElementCommand target, IReadOnlyList<ElementField> fields)
    {
        System.ArgumentNullException.ThrowIfNull(target);
        System.ArgumentNullException.ThrowIfNull(fields);
        // True when any listed field is on the move surface; an empty list returns false, so
        // nothing is blocked. For example, [Position] returns true.
        return fields.Any(IsMove);
    }

}

/// <summary>
/// The trailing two members default to null, so positional construction may leave them out and they
/// read back as absent.
/// </summary>
public sealed record CurtainGridLive(
    CurtainSpacingLayout? Layout,
    double? SpacingMeters,
    CurtainGridAlign? Align,
    int? CellCount,
    bool? AdjustForMullionSize = null,
    double? AngleRadians = null);
