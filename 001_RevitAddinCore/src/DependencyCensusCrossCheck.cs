using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Core;

/// <summary>Compares two readings of the SAME live graph — the dependency census against the
/// full read — as the census's soundness check. The cross-check READS only: the production read
/// stays the exact one regardless.</summary>
public static class DependencyCensusCrossCheck {
    /// <summary>The on/off switch for the cross-check, parsed by <see cref="Enabled"/>.</summary>
    public const string FlagVariable = "FENNORA_DEPENDENCY_CENSUS_CROSS_CHECK";

    /// <summary>
    /// Unlike DefaultEnabledFlag, a set flag here is off unless spelled on, so "enabled" or "2"
    /// disables the cross-check.
    /// </summary>
    private static readonly HashSet<string> OnSpellings = new(StringComparer.OrdinalIgnoreCase) {
        "1", "true", "on", "yes",
    };

    /// <summary>A set flag decides by its spelling — only an on spelling enables; an unset or
    /// blank flag leaves the decision to <paramref name="verifierMode"/>.</summary>
    public static bool Enabled(string? flag, bool verifierMode) {
        // A blank flag counts as unset and defers to verifierMode.
        if (!string.IsNullOrWhiteSpace(flag))
            return OnSpellings.Contains(flag.Trim());
        return verifierMode;
    }

    /// <returns>The first element whose two readings differ, named for the log; <c>null</c>
    /// is agreement — and agreement under BOTH directions: a census node the full read's reach
    /// never visits is as much a disagreement as one whose fields differ.</returns>
    public static string? FirstDifference(
        IEnumerable<long> roots,
        IReadOnlyDictionary<long, (DependencyNode Node, IReadOnlyCollection<string> RequiredHolds)> census,
        IReadOnlyDictionary<long, (DependencyNode Node, IReadOnlyCollection<string> RequiredHolds)> full) {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(census);
        ArgumentNullException.ThrowIfNull(full);

        // The reach is walked over the full read alone, so the census never vouches for its own
        // nodes.
        var reach = DependencyReach.Walk(roots, id => full.TryGetValue(id, out var held) ? held.Node : null);
        foreach (var node in reach) {
            if (!census.TryGetValue(node.ElementId, out var cheap))
                return $"element {node.ElementId} is in the reach of a full read, not in the census";
            var difference = NodeDifference(cheap.Node, node)
                ?? (cheap.RequiredHolds.SequenceEqual(full[node.ElementId].RequiredHolds)
                    ? null
                    : "its unresolved references differ");
            if (difference is not null)
                return $"element {node.ElementId}: {difference}";
        }

        // The casts to long? make "no excess" come back as null rather than 0. Order reports the
        // smallest excess id, so the message is the same on every run.
        if (census.Keys.Except(reach.Select(node => node.ElementId)).Order().Select(id => (long?)id).FirstOrDefault() is { } excess)
            return $"element {excess} is in the census, not in the reach of a full read";
        return null;
    }

    private static string? NodeDifference(DependencyNode held, DependencyNode read) {
        // Dependencies are compared as sets, so order and duplicates are ignored. Both lists are
        // printed sorted.
        if (!held.Dependencies.ToHashSet().SetEquals(read.Dependencies))
            return $"dependencies [{string.Join(", ", held.Dependencies.Order())}] were read as [{string.Join(", ", read.Dependencies.Order())}]";
        if (held.RelationshipToken != read.RelationshipToken)
            return "its relationship roles differ";
        if (held.Opaque != read.Opaque)
            return $"opaque {held.Opaque} was read as {read.Opaque}";
        if (held.NativeUniqueId != read.NativeUniqueId)
            return "its UniqueId differs";
        if (!SameRoles(held.Roles, read.Roles))
            return "its held-until-reverted roles differ";
        return null;
    }

    private static bool SameRoles(IReadOnlyDictionary<string, string>? held, IReadOnlyDictionary<string, string>? read) {
        // Null roles count as empty, so a null map and an empty map agree.
        if ((held?.Count ?? 0) != (read?.Count ?? 0))
            return false;
        // Equal counts plus every held pair found in the read map mean the two maps are equal.
        return (held ?? new Dictionary<string, string>()).All(role =>
            read is not null && read.TryGetValue(role.Key, out var value) && value == role.Value);
    }
}
