using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Core;

/// <summary>A host delete's verdict: applied, applied in place, deferred, or failed — with the
/// reason a failed delete kept its elements.</summary>
[ExcludeFromCodeCoverage(Justification = "a positional record: Equals/GetHashCode/ToString/Deconstruct are language-generated, and every reachable statement lives in its static factories or tested semantic helper")]
public readonly record struct DeleteOutcome(DeleteStatus Status, IReadOnlyCollection<long> RemovedIds) {
    /// <summary>Applied IN PLACE: the element was kept under its original UniqueId rather than
    /// removed, so <see cref="RemovedIds"/> is empty.</summary>
    public static DeleteOutcome AppliedInPlace { get; } = new(DeleteStatus.Applied, Array.Empty<long>()) {
        WroteInPlace = true,
    };

    /// <summary>
    /// WroteInPlace stays false here, and callers pass the removed ids.
    /// </summary>
    public static DeleteOutcome Applied(IReadOnlyCollection<long> removedIds) =>
        new(DeleteStatus.Applied, removedIds);

    /// <summary>The delete was deferred and removed nothing.</summary>
    public static DeleteOutcome Deferred { get; } = new(DeleteStatus.Deferred, Array.Empty<long>());

    public static DeleteOutcome NotPreserved(ReplacementRefusal cause, IReadOnlyList<string> keptCategories) {
        ArgumentNullException.ThrowIfNull(keptCategories);
        // None is the value every other outcome carries, so a kept delete must name a real cause.
        if (cause == ReplacementRefusal.None)
            throw new ArgumentOutOfRangeException(nameof(cause), cause,
                "a kept delete names what deleting would not keep");
        // NotPreserved, Unauthorized and Failed all share the Failed status. Only
        // PreservationCause and UnauthorizedReason tell them apart.
        return new(DeleteStatus.Failed, Array.Empty<long>()) {
            PreservationCause = cause,
            KeptCategories = keptCategories,
        };
    }

    public static DeleteOutcome Unauthorized(string reason) {
        // A null, empty or whitespace-only reason throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new(DeleteStatus.Failed, Array.Empty<long>()) {
            UnauthorizedReason = reason,
        };
    }

    /// <summary>The delete failed and removed nothing.</summary>
    public static DeleteOutcome Failed { get; } = new(DeleteStatus.Failed, Array.Empty<long>());

    /// <summary><c>true</c> when the delete applied in place (the element and its UniqueId survive).</summary>
    public bool WroteInPlace { get; private init; }

    /// <summary>
    /// Only NotPreserved sets a cause. Every other outcome reads None.
    /// </summary>
    public ReplacementRefusal PreservationCause { get; private init; } = ReplacementRefusal.None;

    public IReadOnlyList<string> KeptCategories { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// This is null on every outcome except Unauthorized.
    /// </summary>
    public string? UnauthorizedReason { get; private init; }
}
