using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// Builds the inferred-connections graph of one document. It fetches the
/// service's relationship groups and installs the host and derivation
/// groups as the edge set of the
/// <see cref="InferredConnectionsController"/>.
///
/// Unrecognised group kinds are collected by name and reported in a
/// warning rather than dropped silently.
/// </summary>
public static class InferredConnectionsEdgeFetch
{
    /// <summary>Map the wire's relationship groups onto graph edges.</summary>
    public static (IReadOnlyList<InferredConnectionsEdge> Edges, IReadOnlyList<string> UnknownKinds) Map(
        IReadOnlyList<Wire.RelationshipGroup> wireGroups)
    {
        ArgumentNullException.ThrowIfNull(wireGroups);

        var edges = new List<InferredConnectionsEdge>();
        var unknownKinds = new List<string>();
        // Repeats of an edge already mapped, whether within one group or across groups, are
        // dropped as judged by the edge type's equality. First-seen order is kept.
        var seen = new HashSet<InferredConnectionsEdge>();
        foreach (var group in wireGroups)
        {
            InferredConnectionsEdgeKind kind;
            switch (group.Kind)
            {
                case "host":
                    kind = InferredConnectionsEdgeKind.Host;
                    break;
                case "derivation":
                    kind = InferredConnectionsEdgeKind.Derivation;
                    break;
                default:
                    // The name is recorded once per group, so the warning's count is a group count
                    // and a kind can appear more than once.
                    unknownKinds.Add(group.Kind);
                    continue;
            }

            // Each group expands to every source–target pair. For example, 2 sources and 3 targets
            // give up to 6 edges.
            foreach (var target in group.Targets)
            {
                foreach (var source in group.Sources)
                {
                    // Empty keys and self-loops never become edges.
                    if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || source == target) continue;
                    var edge = new InferredConnectionsEdge(source, target, kind);
                    if (seen.Add(edge)) edges.Add(edge);
                }
            }
        }
        return (edges, unknownKinds);
    }

    /// <summary>
    /// Fetch and install one document's graph. Failures other than
    /// cancellation are warned and reported as <c>false</c>, and the
    /// controller keeps its last edge list.
    /// </summary>
    public static async Task<bool> FetchIntoAsync(
        ServiceClient client,
        string sessionId,
        string sessionToken,
        InferredConnectionsController controller,
        Action<Exception?, string> warn,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(warn);
        try
        {
            // The continuation may run off the caller's context, so warn must not depend on it.
            // ReplaceEdges takes its own lock.
            var relationships = await client.GetRelationshipsAsync(sessionId, sessionToken, cancellationToken).ConfigureAwait(false);
            var (edges, unknownKinds) = Map(relationships.Groups);
            if (unknownKinds.Count > 0)
            {
                warn(
                    null,
                    $"inferred-connections: dropped {unknownKinds.Count} relationship group(s) with unknown kind(s) "
                    + $"[{string.Join(", ", unknownKinds)}] — update the add-in to draw them");
            }
            // The controller is only touched after mapping succeeds, so a failure anywhere above
            // leaves the previous graph in place.
            controller.ReplaceEdges(edges);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warn(ex, "inferred-connections: relationships fetch failed; keeping the last edge list until the next model change");
            return false;
        }
    }
}
