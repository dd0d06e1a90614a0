/*
 * Plans corrections to IFC export output and reports export failures. Plan finds levels exported
 * neither as building stories nor as exported stories, and pairs each product recorded on one of
 * them with that level's global id. Rekey merges projected products' global ids into an exported
 * global-id-to-element map and refuses conflicts. The failure report decides rollback from a
 * severity string and folds failures into summary lines. These parts share no state and need no
 * call order.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// An IFC export product with its recorded level and containing story. The
/// exporter may place a product on a datum level while still assigning it to a
/// building story object; that container, not the recorded datum, is part of
/// the export-native model.
/// </summary>
public sealed record IfcExportedProduct(
    string GlobalId,
    long? RecordedLevelId,
    string? ContainerGlobalId);

public sealed record IfcContainmentMove(string Product, string ToStory);

public sealed record IfcDatumStoryPlan(
    IReadOnlyList<IfcExportLevel> DatumStories,
    IReadOnlyList<IfcContainmentMove> Moves)
{
    public static IfcDatumStoryPlan Plan(
        IReadOnlyList<IfcExportLevel> levels,
        IReadOnlySet<string> exportedStories,
        IReadOnlyList<IfcExportedProduct> products)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(exportedStories);
        ArgumentNullException.ThrowIfNull(products);
        // Returns an empty plan unless at least one level's GlobalId is among the exported
        // stories, even when datum levels exist.
        if (!levels.Any(level => exportedStories.Contains(level.GlobalId)))
        {
            return new IfcDatumStoryPlan([], []);
        }

        var datumLevels = levels
            .Where(level => !level.IsBuildingStory && !exportedStories.Contains(level.GlobalId))
            .ToArray();
        var datumStories = datumLevels.ToDictionary(level => level.Id, level => level.GlobalId);
        // Example: datum level Id 7 with GlobalId G7 and product P recorded on level 7 with
        // container S1 yields move (P, G7); a product with no container or no recorded level is
        // left out.
        var moves = products
            .Where(product => product.ContainerGlobalId is not null &&
                product.RecordedLevelId is { } levelId && datumStories.ContainsKey(levelId))
            .Select(product => new IfcContainmentMove(product.GlobalId, datumStories[product.RecordedLevelId!.Value]))
            .ToArray();
        return new IfcDatumStoryPlan(datumLevels, moves);
    }
}

/// <summary>A projected product's native element id and its IFC global id.</summary>
public sealed record IfcProjectedIdentity(long NativeId, string GlobalId);

public static class IfcExportedIdentityMap
{
    public static IReadOnlyDictionary<string, long> Rekey(
        IReadOnlyDictionary<string, long> exportedIds,
        IReadOnlyCollection<IfcProjectedIdentity> projected,
        Func<string, Exception> refuse,
        IReadOnlyCollection<long>? unprojected = null)
    {
        ArgumentNullException.ThrowIfNull(exportedIds);
        ArgumentNullException.ThrowIfNull(projected);
        ArgumentNullException.ThrowIfNull(refuse);
        // Seeding with unprojected ids makes a projected identity whose native id is listed there
        // fail as repeated, and those ids are also dropped from the merge below.
        var natives = new HashSet<long>(unprojected ?? []);
        var globals = new HashSet<string>(StringComparer.Ordinal);
        foreach (var identity in projected)
        {
            if (!natives.Add(identity.NativeId) || !globals.Add(identity.GlobalId))
            {
                throw refuse("A projected identity is repeated.");
            }
            if (exportedIds.TryGetValue(identity.GlobalId, out var owner) &&
                owner != identity.NativeId)
            {
                throw refuse("A different native element claims a projected identity.");
            }
        }
        // Every exported entry owned by a projected or unprojected native id is removed, so the
        // later Add cannot collide. Example: exported {A:5, B:6} with projected (5, P) gives {B:6,
        // P:5}.
        var merged = new Dictionary<string, long>(
            exportedIds.Where(pair => !natives.Contains(pair.Value)), StringComparer.Ordinal);
        foreach (var identity in projected)
        {
            merged.Add(identity.GlobalId, identity.NativeId);
        }
        return merged;
    }
}

public static class IfcExportFailureReport
{
    public const int SampleElementIds = 10;

    /// <summary>
    /// Any severity other than exactly None or Warning, including an empty or unknown string,
    /// requires rollback.
    /// </summary>
    public static bool RequiresRollback(string severity) =>
        severity is not "None" and not "Warning";

    public static IReadOnlyList<string> Lines(IEnumerable<IfcExportFailure> failures)
    {
        var lines = new List<string>();
        lines.AddRange(failures
            .GroupBy(failure => (failure.Severity, failure.Description))
            .Select(group =>
            {
                // Ids are de-duplicated across the group, so the element count can be below the
                // message count; with 12 distinct ids the line lists the first 10 and ends with ",
                // ...".
                var ids = group.SelectMany(failure => failure.ElementIds).Distinct().ToArray();
                var sample = string.Join(", ", ids.Take(SampleElementIds));
                var suffix = ids.Length > SampleElementIds ? ", ..." : string.Empty;
                return $"{group.Count()} {group.Key.Severity} message(s) '{group.Key.Description}'" +
                    $" on {ids.Length} element(s) [{sample}{suffix}]";
            }));
        return lines;
    }
}
