using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The stamps of one reverse-read baseline pass, sorted by what the live element allows:
/// stamps already on their element are acknowledged without a write, stamps whose element
/// cannot be written now are held, and the rest are written. Stamps of a deleted element
/// fall out of the plan.
/// </summary>
internal sealed record ReverseReadStampPlan(
    IReadOnlyList<ReverseReadStampWrite> AcknowledgeNow,
    IReadOnlyList<ReverseReadStampWrite> Held,
    IReadOnlyList<ReverseReadStampWrite> Write)
{
    /// <summary>The line logged when stamps are held, or null when none are.</summary>
    public string? HeldWarning => Held.Count == 0
        ? null
        : $"{Held.Count} native evidence stamp(s) cannot be written now "
          + $"(elements {string.Join(", ", Held.Select(stamp => stamp.ElementId))}); they are offered again later.";

    /// <summary>
    /// Walks the candidates in order until <paramref name="expired"/> says time is up; the
    /// stamps not reached stay pending for a later pass.
    /// </summary>
    public static ReverseReadStampPlan Walk(
        IEnumerable<ReverseReadStampWrite> candidates,
        Func<bool> expired,
        Func<ReverseReadStampWrite, StampTarget> targetOf)
    {
        var acknowledge = new List<ReverseReadStampWrite>();
        var held = new List<ReverseReadStampWrite>();
        var write = new List<ReverseReadStampWrite>();
        foreach (var stamp in candidates)
        {
            if (expired()) break;
            switch (targetOf(stamp))
            {
                case StampTarget.Writable:
                    write.Add(stamp);
                    break;
                case StampTarget.StillPlanted:
                    acknowledge.Add(stamp);
                    break;
                case StampTarget.ForeignHeld:
                case StampTarget.NativeGroupMember:
                    held.Add(stamp);
                    break;
            }
        }
        return new ReverseReadStampPlan(acknowledge, held, write);
    }
}
