using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>Native Drawing Lock undo boundaries.</summary>
public static class NativeCheckpointScope
{
    /// <summary>Unowned pre-checkpoint ids, in current-first first-seen order with duplicates removed.</summary>
    public static IReadOnlyList<string> Unrelated(IEnumerable<string> currentIds,
        IEnumerable<string> checkpointIds, IReadOnlySet<string> reach, IReadOnlySet<string> ownedIds,
        IReadOnlySet<string> designEdits)
        => currentIds
            .Union(checkpointIds, StringComparer.Ordinal)
            .Where(id => !reach.Contains(id) && !ownedIds.Contains(id) && !designEdits.Contains(id))
            .ToArray();

    /// <summary>Exact target UniqueIds — inventory plus pending deletions, all kinds.</summary>
    public static IReadOnlySet<string> OwnedUniqueIds(AcceptedCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // Pending deletions count as owned, so an element the checkpoint will remove is not
        // reported as unrelated.
        return checkpoint.Inventory.Concat(checkpoint.PendingDeletions)
            .Select(entry => entry.NativeUniqueId).ToHashSet(StringComparer.Ordinal);
    }
}

/// <summary>Drawing snapshot comparison without view-driven placement values.</summary>
public static class NativeDrawingPlacementState
{
    /// <summary>
    /// Drops live placement parameters, in both the identity and state sections, whose ids are
    /// absent from the original identity. Placement parameters already present at capture stay.
    /// </summary>
    public static string ForComparison(string original, string current, IReadOnlySet<long> placementParameterIds)
    {
        var targetDocument = JsonNode.Parse(original)!.AsObject();
        var liveDocument = JsonNode.Parse(current)!.AsObject();
        // Each section is a JSON string nested inside the document, so it needs a second parse.
        // Only the original identity section decides which ids are kept.
        var targetIdentity = JsonNode.Parse(targetDocument["identity"]!.GetValue<string>())!.AsObject();
        var targetParameters = targetIdentity["parameters"]!.AsArray();
        var targetIds = targetParameters.Select(parameter => parameter!["PathId"]!.GetValue<long>()).ToHashSet();
        foreach (var section in new[] { "identity", "state" })
        {
            var live = JsonNode.Parse(liveDocument[section]!.GetValue<string>())!.AsObject();
            var liveParameters = live["parameters"]!.AsArray();
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (var index = liveParameters.Count - 1; index >= 0; index--)
            {
                var id = liveParameters[index]!["PathId"]!.GetValue<long>();
                if (placementParameterIds.Contains(id) && !targetIds.Contains(id))
                {
                    liveParameters.RemoveAt(index);
                }
            }

            // The section is written back as a string so the document keeps its nested-string
            // shape for comparison with the original.
            liveDocument[section] = live.ToJsonString();
        }

        return liveDocument.ToJsonString();
    }
}
