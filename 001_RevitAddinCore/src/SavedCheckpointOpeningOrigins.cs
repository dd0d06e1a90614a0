/*
 * Rewrites the origin of saved changes to opening elements. An origin is kept only when evidence
 * exists, the entry's forward command is a slab opening at exactly the evidence frame's level
 * elevation, and the origin reads as a point; it is then re-posted through that evidence.
 * Otherwise the origin is dropped and the change is flagged unreadable, while other changes pass
 * through unchanged.
 */
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

internal static class SavedCheckpointOpeningOrigins
{
    public static SavedCheckpointDelta Project(
        AcceptedCheckpoint checkpoint,
        SavedCheckpointDelta delta,
        Func<NativeCheckpointEntry, WallOpeningOriginEvidence?>? evidenceFor)
    {
        // Returning early skips building the command map and opening set when no change carries an
        // origin.
        if (!delta.Changes.Any(change => change.Fields.ContainsKey("origin"))) return delta;
        var commands = ForwardTranslator.CommandsBySourceName(checkpoint.Snapshot);
        var openings = checkpoint.Snapshot.Entities
            .Where(entity => entity.Type == "OpeningElement")
            .Select(entity => entity.Name)
            .ToHashSet(StringComparer.Ordinal);
        var changes = new List<SavedCheckpointChange>();
        foreach (var change in delta.Changes)
        {
            if (!change.Fields.TryGetValue("origin", out var origin) ||
                !openings.Contains(change.Entry.SourceName))
            {
                changes.Add(change);
                continue;
            }

            var fields = new Dictionary<string, JsonElement>(change.Fields, StringComparer.Ordinal);
            var evidence = evidenceFor?.Invoke(change.Entry);
            var trustworthy = evidence is not null &&
                commands.TryGetValue(change.Entry.SourceName, out var command) &&
                command is CreateSlabOpeningCommand opening &&
                evidence.Value.Frame.LevelElevationMeters == opening.LevelElevationMeters &&
                WallOpeningOriginEvidence.TryPoint(origin, out _);
            if (!trustworthy)
            {
                fields.Remove("origin");
            }
            else
            {
                // This repeat read cannot fail, because the trust check above already parsed the
                // same origin.
                WallOpeningOriginEvidence.TryPoint(origin, out var firstOrigin);
                fields["origin"] = JsonSerializer.SerializeToElement<object>(evidence!.Value.Posted(firstOrigin));
            }
            // The original Fields stay intact, and only PostedFields holds the edited copy.
            changes.Add(change with { PostedFields = fields, OriginUnreadable = !trustworthy });
        }
        return delta with { Changes = changes.AsReadOnly() };
    }
}
