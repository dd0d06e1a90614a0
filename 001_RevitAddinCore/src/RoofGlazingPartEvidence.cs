/*
 * Reads two JSON evidence documents, the accepted one and the current one, into id-to-hash maps
 * through ReadState, then walks the given parts against both. Qualify returns Unavailable when
 * either document is absent or unreadable, the part list is empty, or any part lacks data;
 * otherwise it returns Changed or Matches.
 */
namespace RevitAddin.Core;

// Whether the glazing parts of the roof being applied are the ones that were
// previewed, judged part by part: the evidence accepted with the preview and the
// evidence read now each map a part's unique id to its semantic hash, and every
// part must also have an accepted version.
public sealed record RoofGlazingPartWitness(string UniqueId, bool IsMullion);

public static class RoofGlazingPartEvidence
{
    private const string Profile = "native-root-destructive-sha256-v1";

    public static RoofGlazingPartQualification Qualify(
        string? acceptedEvidence,
        string? currentEvidence,
        IReadOnlyList<RoofGlazingPartWitness> parts,
        IReadOnlyDictionary<string, Guid?> acceptedVersions,
        bool representedFieldsChanged)
    {
        var accepted = ReadState(acceptedEvidence);
        var current = ReadState(currentEvidence);
        if (accepted is null || current is null || parts.Count == 0)
            return RoofGlazingPartQualification.Unavailable;

        var changed = false;
        foreach (var part in parts)
        {
            // Any part missing a non-null accepted version or a hash in either map ends the walk
            // at once with Unavailable, even after an earlier part has already changed.
            if (!acceptedVersions.TryGetValue(part.UniqueId, out var version) ||
                version is null ||
                !accepted.TryGetValue(part.UniqueId, out var acceptedHash) ||
                !current.TryGetValue(part.UniqueId, out var currentHash))
                return RoofGlazingPartQualification.Unavailable;

            // A mullion's differing hash always counts. A non-mullion's counts only when
            // representedFieldsChanged is false: with it true, a differing panel hash leaves the
            // result Matches.
            changed |= (part.IsMullion || !representedFieldsChanged) &&
                currentHash != acceptedHash;
        }

        return changed
            ? RoofGlazingPartQualification.Changed
            : RoofGlazingPartQualification.Matches;
    }

    private static Dictionary<string, string>? ReadState(string? evidence)
    {
        if (evidence is null) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(evidence);
            var root = document.RootElement;
            // Only an object whose profile equals Profile and whose state holds nothing but string
            // values is accepted; ids are then matched ordinally.
            return root.ValueKind is System.Text.Json.JsonValueKind.Object &&
                   root.TryGetProperty("profile", out var profile) &&
                   profile.ValueKind is System.Text.Json.JsonValueKind.String &&
                   profile.GetString() == Profile &&
                   root.TryGetProperty("state", out var state) &&
                   state.ValueKind is System.Text.Json.JsonValueKind.Object &&
                   !state.EnumerateObject().Any(part =>
                       part.Value.ValueKind is not System.Text.Json.JsonValueKind.String)
                ? state.EnumerateObject().ToDictionary(
                    part => part.Name, part => part.Value.GetString()!, StringComparer.Ordinal)
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated like absent evidence.
            return null;
        }
    }
}
