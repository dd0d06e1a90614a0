/*
 * Derives IFC identity data: a map from global ids to native element ids parsed from exported
 * products, deterministic global ids for projected products with no element, and story global ids
 * attached to levels. WithStoryGlobalIds builds on ElementIdsByGlobalId.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace RevitAddin.Core;

public static class IfcFileIdentity
{
    public static IReadOnlyDictionary<string, long> ElementIdsByGlobalId(
        IEnumerable<(string GlobalId, string NativeElementId)> products)
    {
        ArgumentNullException.ThrowIfNull(products);
        // A global id is kept only when it appears once and its native tag parses as an integer;
        // ("A","12") with ("A","13") drops A, and ("B","x") drops B.
        return products
            .GroupBy(product => product.GlobalId, StringComparer.Ordinal)
            .Where(group => group.Count() == 1 &&
                ElementId(group.Single().NativeElementId) is not null)
            .ToDictionary(
                group => group.Key,
                group => ElementId(group.Single().NativeElementId)!.Value,
                StringComparer.Ordinal);
    }

    /// <summary>A stable 22-character handle for a semantic product which has no
    /// Revit element. The anchor must already be the element's stable handle.</summary>
    public static string ProjectedGlobalId(string anchorGlobalId, IfcProjectedRole role)
    {
        ArgumentException.ThrowIfNullOrEmpty(anchorGlobalId);
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }
        // The role enters by its enum name, so the same anchor and role always give the same id,
        // and renaming a role member changes it.
        return IfcGuidEncoder.DeterministicIfcGuidFromName(string.Create(
            CultureInfo.InvariantCulture,
            $"lanlafen-ai/linked-ifc-projection/{anchorGlobalId}/{role}"));
    }

    private static long? ElementId(string tag) =>
        long.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ?
            value : null;

    public static IReadOnlyList<IfcExportLevel> WithStoryGlobalIds(
        IReadOnlyList<IfcExportLevel> levels,
        IEnumerable<(string GlobalId, string NativeElementId)> stories)
    {
        ArgumentNullException.ThrowIfNull(levels);
        var storiesByLevel = ElementIdsByGlobalId(stories)
            .GroupBy(story => story.Value, story => story.Key)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // A level takes a story's global id only when exactly one story maps to its Id; otherwise
        // it is returned unchanged.
        return levels
            .Select(level => storiesByLevel.TryGetValue(level.Id, out var gids) && gids.Length == 1 ?
                level with { GlobalId = gids[0] } :
                level)
            .ToArray();
    }
}
