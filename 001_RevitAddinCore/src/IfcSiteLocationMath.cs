using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

public static class IfcSiteLocationMath
{
    public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    public static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;
}

/// <summary>
/// The merge of the projected standard Psets into the native ones, as a pure
/// operation.
/// </summary>
public static class IfcStandardPropertyProjection
{
    /// <summary>The union of the native sets, or null where two of them share
    /// a name: they would otherwise overwrite one another in the flat map.</summary>
    public static IReadOnlyDictionary<string, int> UnionNative(
        IEnumerable<IReadOnlyDictionary<string, int>> sets)
    {
        ArgumentNullException.ThrowIfNull(sets);
        var union = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (name, modelkey) in sets.SelectMany(set => set))
        {
            // The first name repeated across sets makes the whole union null, even when both sets
            // map it to the same key.
            if (!union.TryAdd(name, modelkey)) return null;
        }
        return union;
    }

    public static MergeResult Merge(
        IReadOnlyDictionary<string, int> native,
        IReadOnlyDictionary<string, int> projected,
        bool hasOwnedCurrentFireRating)
    {
        // Copied, so the caller's native map is never changed; projected entries then overwrite
        // same-named ones.
        var canonical = new Dictionary<string, int>(native, StringComparer.Ordinal);
        var retained = new Dictionary<string, int>(StringComparer.Ordinal);
        var dropped = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (name, modelkey) in projected)
        {
            if (name == "FireRating" && !hasOwnedCurrentFireRating)
            {
                dropped.Add(name, modelkey);
                continue;
            }
            if (native.TryGetValue(name, out var native0))
                retained.Add(name == "FireRating" ? name : $"Native_{name}", native0);
            canonical[name] = modelkey;
        }

        return new MergeResult(canonical, retained, dropped);
    }

    public sealed record MergeResult(
        IReadOnlyDictionary<string, int> Canonical,
        IReadOnlyDictionary<string, int> RetainedNative,
        IReadOnlyDictionary<string, int> Unapplied);
}
