using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// Which elements of a saved model are unrelated to the accepted checkpoint, judged from the Revit
/// document itself.
internal static class RevitSavedCheckpointScope
{
    /// <summary>
    /// An empty list means no element is treated as unrelated.
    /// </summary>
    internal sealed record Scope(IReadOnlyList<string> UnrelatedUniqueIds);

    /// Reads the scope of a saved model: elements reached from the checkpoint's owned elements and the
    /// stamped levels, together with the elements whose state was compared, are judged; design edits
    /// outside that reach are found separately.
    internal static Scope Read(
        Document document, AcceptedCheckpoint checkpoint,
        IReadOnlyDictionary<string, Element> census, IReadOnlyDictionary<string, long> elementIds,
        IReadOnlySet<string> stateCompared)
    {
        // The reverse of elementIds, keyed by element id.
        var anchors = elementIds.ToDictionary(pair => pair.Value, pair => pair.Key);
        var nativeOwned = NativeCheckpointScope.OwnedUniqueIds(checkpoint);
        // Seeds are the owned elements present in the model plus every stamped level. Owned ids
        // the model no longer holds are skipped.
        var seeds = nativeOwned.Where(elementIds.ContainsKey).Select(uid => elementIds[uid])
            .Concat(census.Values.OfType<Level>().Where(RevitManagedDependencyGuard.IsFennoRaLevel).Select(level => level.Id.Value));
        var reach = RevitManagedDependencyGuard.OfAnchors(document, anchors, seeds);
        // With an incomplete reach, nothing may be called unrelated, so the scope is empty.
        if (reach.Unreadable is { } offending)
        {
            Log.Warning(
                "[recovery] the reach is incomplete, so every element is judged: relationships unreadable for {Element}", offending);
            return new([]);
        }

        // The reached elements and the state-compared ones are judged.
        var judged = reach.UniqueIds
            .Concat(stateCompared)
            .ToHashSet(StringComparer.Ordinal);

        var designEdits = DesignEdits(document, checkpoint, census, elementIds, judged);

        return new(NativeCheckpointScope.Unrelated(census.Keys, checkpoint.NativeVersions.Keys, judged, nativeOwned, designEdits));
    }

    /// The elements outside the checkpoint and outside the reach that read as an addition, or that could
    /// not be read at all: both are judged as a person's design edit.
    private static HashSet<string> DesignEdits(
        Document document, AcceptedCheckpoint checkpoint,
        IReadOnlyDictionary<string, Element> census, IReadOnlyDictionary<string, long> elementIds,
        IReadOnlySet<string> reach)
    {
        var designEdits = new HashSet<string>(StringComparer.Ordinal);
        // Maps the model element id of each inventory entry still present to its server key, for
        // the reader to resolve references.
        var accepted = checkpoint.Inventory.Where(entry => elementIds.ContainsKey(entry.NativeUniqueId))
            .ToDictionary(entry => elementIds[entry.NativeUniqueId], entry => entry.ServerKey);
        // The model's levels, fetched once and only when needed.
        IReadOnlyDictionary<string, Level>? levels = null;
        foreach (var (uniqueId, element) in census)
        {
            // Elements already in the checkpoint or inside the judged set are never design edits
            // here.
            if (checkpoint.NativeVersions.ContainsKey(uniqueId) || reach.Contains(uniqueId)) continue;
            try
            {
                // A null read means the element is no addition and is skipped. A non-null read
                // falls through to be recorded. The GlobalId passed is empty.
                if (RevitReverseAddReader.TryRead(
                    document, element, string.Empty,
                    id => accepted.GetValueOrDefault(id),
                    levels ??= RevitReverseAddReader.LevelsByName(document), null, null) is null)
                    continue;
            }
            catch (Exception error)
            {
                // A thrown read also falls through, so the element is recorded as a design edit.
                Log.Warning(error, "[recovery] a new element could not be read; recovery judges it as a person's design edit ({UniqueId})", uniqueId);
            }

            designEdits.Add(uniqueId); // a read the model will not give, or a kind this store does not carry, is not recovered onto
        }

        return designEdits;
    }
}
