using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The verdict on a pass's mandatory reads: any refusal rolls the change back, and the
/// reason names the refused elements, their fields and why. When the document still held an
/// undrained human change at the start of the pass, the reason says so.
/// </summary>
internal static class MandatoryReadVerdict
{
    /// <summary>The rollback reason, or null when no mandatory read was refused.</summary>
    public static string? RollbackReason(IReadOnlyList<ReverseReadRefusal> refusals, bool undrained)
    {
        ArgumentNullException.ThrowIfNull(refusals);
        if (refusals.Count == 0) return null;
        var named = string.Join("; ", refusals.Select(refusal =>
            $"element {refusal.ElementId} [{string.Join(", ", refusal.Fields)}]: {refusal.Reason}"));
        return "A mandatory native read was refused, so the change must roll back: " + named
            + (undrained ? " (a human change in this document was not yet read back)" : "");
    }

    /// <summary>
    /// The one element the refusals name, so the caller can hold it; null when they name none
    /// or more than one.
    /// </summary>
    public static long? RolledBackElementId(IReadOnlyList<ReverseReadRefusal> refusals)
    {
        ArgumentNullException.ThrowIfNull(refusals);
        var ids = refusals.Select(refusal => refusal.ElementId).Where(id => id > 0).Distinct().ToArray();
        return ids.Length == 1 ? ids[0] : null;
    }
}
