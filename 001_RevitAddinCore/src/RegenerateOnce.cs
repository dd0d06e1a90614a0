namespace RevitAddin.Core;

/// <summary>The collapse of "regenerate at most once" to once per command: stage every item's tentative value, regenerate once, then judge each item over that one regeneration.</summary>
public static class RegenerateOnce
{
    /// <summary>Stage over <paramref name="items"/>, call <paramref name="regenerate"/> exactly once when there is at least one item, and answer <paramref name="judge"/> over the regeneration in item order. Empty input regenerates nothing and judges nothing.</summary>
    public static IReadOnlyList<TResult> Run<TItem, TStaged, TResult>(
        IReadOnlyList<TItem> items,
        Func<TItem, TStaged> stage,
        Action regenerate,
        Func<TItem, TStaged, TResult> judge)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(regenerate);
        ArgumentNullException.ThrowIfNull(judge);
        if (items.Count == 0)
        {
            return Array.Empty<TResult>();
        }

        // ToList runs every stage before regenerate; a lazy Select would put off staging until
        // after the regeneration.
        var staged = items.Select(stage).ToList();
        regenerate();
        // The index pairs each item with its own staged value, and ToList runs every judge now,
        // over this one regeneration.
        return items.Select((item, i) => judge(item, staged[i])).ToList();
    }
}
