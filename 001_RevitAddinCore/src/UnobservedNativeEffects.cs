using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>What a structural attempt may have left behind that its fault contract does not record.</summary>
/// <remarks>
/// <see cref="UnobservedEffects"/> names the ids a backend's edits modified or deleted without the fault
/// recording them.
/// </remarks>
public sealed record UnobservedEffects(IReadOnlyList<long> Modified, IReadOnlyList<long> Deleted) {
    public static readonly UnobservedEffects None = new([], []);

    public bool IsEmpty => Modified.Count == 0 && Deleted.Count == 0;
}

/// <summary>
/// The test deciding which of a fault's uncontracted ids may be retried: only when none of them was added and
/// every one of them was modified or deleted. The deleted ids are reported as deleted, the rest as modified.
/// </summary>
public static class UnobservedNativeEffects {
    public static UnobservedEffects Retryable(
        IReadOnlyCollection<long> uncontracted,
        IReadOnlySet<long> added,
        IReadOnlySet<long> modified,
        IReadOnlySet<long> deleted) {
        ArgumentNullException.ThrowIfNull(uncontracted);
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(modified);
        ArgumentNullException.ThrowIfNull(deleted);

        // All or nothing. One id that was added, or that was neither modified nor deleted, makes
        // the whole result None. An id that is both modified and deleted is reported only as
        // deleted. For example, {1,2} with modified {1} and deleted {2} gives Modified [1] and
        // Deleted [2].
        return uncontracted.Count == 0
            || uncontracted.Any(id => added.Contains(id) || (!modified.Contains(id) && !deleted.Contains(id)))
            ? UnobservedEffects.None
            : new UnobservedEffects(
                [.. uncontracted.Where(id => !deleted.Contains(id))],
                [.. uncontracted.Where(deleted.Contains)]);
    }
}
