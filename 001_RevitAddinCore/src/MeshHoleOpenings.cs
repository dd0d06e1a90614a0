using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>A hole baked into a mesh floor, stated as an opening: the opening's name and its host floor's name.</summary>
public sealed record MeshHoleCut(string Name, string HostName);

/// <summary>The classify, hold, and finding vocabulary for baked mesh holes, kept pure so tests can pin the exact lines.</summary>
public static class MeshHoleOpenings
{
    /// <summary>The opening pset the baked-mesh-hole marker travels under.</summary>
    public const string Pset = "FennoRa_Opening";

    /// <summary>The opening pset key the baked-mesh-hole marker travels under.</summary>
    public const string Key = "HostMeshHole";

    /// <summary>The finding field for a single kept hole.</summary>
    public const string Field = "mesh_hole";

    /// <summary>The finding field reporting the kept holes as a whole.</summary>
    public const string KeptField = "mesh_holes_kept";

    /// <summary>What Lanlafen AI says each time it keeps a hole it cannot cut, so the person reads why a design hole is still in the model.</summary>
    public const string KeptReason =
        "The floor's source mesh has this hole, but Lanlafen AI did not create the floor (it is an observed or adopted import, or a person's), so Lanlafen AI " +
        "does not cut it. The opening stays in the design and the IFC export keeps the hole; cut it in Revit if the floor should have it.";

    /// <summary>How many kept holes the finding lists by name before it elides the rest.</summary>
    private const int KeptExamples = 3;

    /// <summary>Whether <paramref name="opening"/> carries the baked-mesh-hole marker.</summary>
    public static bool IsMeshHole(OpeningElement opening)
    {
        ArgumentNullException.ThrowIfNull(opening);
        // Only a JSON true counts; a string "true" or the number 1 does not mark a mesh hole.
        return opening.PropertySets?.GetValueOrDefault(Pset)?.GetValueOrDefault(Key) is { } key
            && key.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>The holds for the mesh cuts that are not made, by cut name.</summary>
    /// <remarks>Only a cut that is not bound and whose host floor Lanlafen AI did not create is held.</remarks>
    public static IReadOnlyDictionary<string, InapplicableIntent> Holds(IReadOnlyList<MeshHoleCut> cuts, Func<string, HostFloor> hostOf, Func<string, bool> isBound)
    {
        ArgumentNullException.ThrowIfNull(cuts);
        ArgumentNullException.ThrowIfNull(hostOf);
        ArgumentNullException.ThrowIfNull(isBound);
        var holds = new Dictionary<string, InapplicableIntent>(StringComparer.Ordinal);
        // isBound is tested first, so hostOf is never called for a bound cut.
        foreach (var cut in cuts.Where(cut => !isBound(cut.Name) && hostOf(cut.HostName) == HostFloor.NotCreatedByFennoRa))
        {
            // Cuts sharing a name yield one hold; the last one written stays.
            holds[cut.Name] = new InapplicableIntent(
                cut.Name, Field, "cut this baked hole into its host floor in Revit", "kept in the design, not cut", KeptReason, "low");
        }

        return holds;
    }

    /// <summary>The finding for the kept holes; <paramref name="kept"/> must not be empty.</summary>
    public static InapplicableIntent KeptFinding(IReadOnlyList<string> kept)
    {
        ArgumentNullException.ThrowIfNull(kept);
        // An empty list throws, since a finding about no kept holes would be empty.
        ArgumentOutOfRangeException.ThrowIfZero(kept.Count);

        // Sorted ordinally so the text does not depend on list order; with five names the first
        // three are listed, then ", ...".
        var examples = string.Join(", ", kept.Order(StringComparer.Ordinal).Take(KeptExamples).Select(name => $"'{name}'"))
            + (kept.Count > KeptExamples ? ", ..." : string.Empty);
        // One hole reads "1 baked floor hole"; four read "4 baked floor holes".
        var count = kept.Count == 1 ? "1 baked floor hole" : $"{kept.Count} baked floor holes";
        return new InapplicableIntent(
            "Model[root]",
            KeptField,
            "cut each floor's baked holes in Revit",
            count + " not cut",
            count + " (" + examples + ") are kept, not cut: Lanlafen AI did not create their floors, so the Revit floors keep material the source does not have. Cut them in Revit if the floors should have them.",
            "low");
    }
}
