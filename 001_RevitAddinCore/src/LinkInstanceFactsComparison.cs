/*
 * Decides whether two readings of link instances hold the same instances with identical fields, in
 * any order. A count or field difference, or an id without a partner, gives false.
 */
namespace RevitAddin.Core;

internal static class LinkInstanceFactsComparison
{
    public static bool Same(
        IReadOnlyList<LinkInstanceFacts> sent,
        IReadOnlyList<LinkInstanceFacts> now)
    {
        if (sent.Count != now.Count) return false;

        var sentById = new Dictionary<string, LinkInstanceFacts>(StringComparer.Ordinal);
        foreach (var facts in sent)
        {
            // A repeated id in sent makes the readings differ, since the keyed match could not
            // pair both copies.
            if (!sentById.TryAdd(facts.InstanceUniqueId, facts)) return false;
        }

        // Remove consumes each match, so a repeated id in now fails on its second lookup. For
        // example, sent [A,B] and now [B,A] with equal fields gives true.
        return now.All(facts => sentById.Remove(facts.InstanceUniqueId, out var before) && Same(before, facts));
    }

    private static bool Same(LinkInstanceFacts before, LinkInstanceFacts now) =>
        before.LinkTypeUniqueId == now.LinkTypeUniqueId &&
        before.ProjectInformationUniqueId == now.ProjectInformationUniqueId &&
        before.CreationGuid == now.CreationGuid &&
        before.DisplayName == now.DisplayName &&
        before.IsLoaded == now.IsLoaded &&
        before.IsNested == now.IsNested &&
        before.VersionStamp == now.VersionStamp &&
        before.TransformMeters.SequenceEqual(now.TransformMeters);
}
