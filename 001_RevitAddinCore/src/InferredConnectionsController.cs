using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The inferred-connections overlay's wire model: the relationship graph
/// built from the wire groups, plus the per-direction hop cycling.
///
/// • Each direction cycles on its own. The first click turns it on at
///   depth 1, every later click goes one level deeper, and the click after
///   the direction's fix-point turns it off again. The other direction is
///   left alone. The fix-point is the deepest walk from any single selected
///   root. When there are no edges at all, the click reports "no edges"
///   and nothing turns on.
/// • Roots are rendered in the selection's order. The palette colour is the
///   root's index modulo the palette length, so a single root renders amber.
/// </summary>
public sealed class InferredConnectionsController
{
    /// <summary>Per-root colours, picked by root index modulo the count.</summary>
    public static IReadOnlyList<(byte R, byte G, byte B)> RootPalette { get; } =
    [
        (0xFF, 0xB3, 0x00),
        (0x00, 0x96, 0x88),
        (0x1E, 0x88, 0xE5),
        (0x43, 0xA0, 0x47),
        (0xE6, 0x4A, 0x19),
        (0xD8, 0x1B, 0x60),
        (0x00, 0xAC, 0xC1),
        (0x9E, 0x9D, 0x24),
    ];

    /// <summary>
    /// Every read and write of the graph, roots, selected count and direction states happens under
    /// this lock, so a click, a render and a graph swap never interleave.
    /// </summary>
    private readonly object _gate = new();
    private Dictionary<string, List<InferredConnectionsEdge>> _edgesBySource = new();
    private Dictionary<string, List<InferredConnectionsEdge>> _edgesByTarget = new();
    private List<string> _roots = [];
    private int _totalSelectedCount;
    private readonly DirectionState _precedents = new();
    private readonly DirectionState _dependents = new();

    /// <summary>Install a fresh relationship graph.</summary>
    public void ReplaceEdges(IReadOnlyCollection<InferredConnectionsEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);

        // The maps are built outside the lock and swapped in together below, so a walk sees either
        // the whole old graph or the whole new one.
        var bySource = new Dictionary<string, List<InferredConnectionsEdge>>();
        var byTarget = new Dictionary<string, List<InferredConnectionsEdge>>();
        foreach (var edge in edges)
        {
            Group(bySource, edge.SourceKey, edge);
            Group(byTarget, edge.TargetKey, edge);
        }

        lock (_gate)
        {
            _edgesBySource = bySource;
            _edgesByTarget = byTarget;
        }
    }

    /// <summary>
    /// Accept the selection's walkable roots. The total selected count
    /// covers every selected element, walkable or not. Directions that
    /// are on restart at depth 1.
    /// </summary>
    public void SetSelection(IReadOnlyList<string> boundKeys, int totalSelectedCount)
    {
        ArgumentNullException.ThrowIfNull(boundKeys);

        lock (_gate)
        {
            // The keys are copied, so later changes to the caller's list don't move the roots.
            _roots = boundKeys.ToList();
            _totalSelectedCount = totalSelectedCount;
            // An off direction always holds depth 1, so only directions that are on need
            // resetting.
            if (_precedents.On) _precedents.Depth = 1;
            if (_dependents.On) _dependents.Depth = 1;
        }
    }

    /// <summary>Apply one direction click to that direction alone.</summary>
    public InferredConnectionsFeedback HandleClick(InferredConnectionsDirection direction)
    {
        lock (_gate)
        {
            // This is checked before roots: a selection holding only unwalkable elements answers
            // NotTracked, and an empty selection answers NoSelection.
            if (_totalSelectedCount == 0) return InferredConnectionsFeedback.NoSelection;
            if (_roots.Count == 0) return InferredConnectionsFeedback.NotTracked;

            var state = direction == InferredConnectionsDirection.Precedents ? _precedents : _dependents;
            // The fix-point is recomputed on every click from the current graph and roots, so a
            // swapped graph takes effect on the next click.
            var fixpoint = FixpointDepth(direction);

            if (!state.On)
            {
                // The direction stays off and no depth is spent.
                if (fixpoint == 0) return InferredConnectionsFeedback.NoEdges;
                state.On = true;
                state.Depth = 1;
                // With a fix-point of 1 the first click already reports FullReach, and the next
                // click turns the direction off.
                return state.Depth >= fixpoint ? InferredConnectionsFeedback.FullReach : InferredConnectionsFeedback.None;
            }

            // ">=" rather than "==" also turns a direction off when a new graph leaves it deeper
            // than the fix-point, or when the fix-point drops to 0. For example, with fix-point 3
            // the clicks go on@1, 2, 3 (FullReach), then off.
            if (state.Depth >= fixpoint)
            {
                state.On = false;
                state.Depth = 1;
                return InferredConnectionsFeedback.None;
            }

            state.Depth++;
            return state.Depth >= fixpoint ? InferredConnectionsFeedback.FullReach : InferredConnectionsFeedback.None;
        }
    }

    /// <summary>
    /// A different document: no selection anywhere, both directions off at
    /// depth 1. The graph isn't cleared here; the next
    /// <see cref="ReplaceEdges"/> replaces it.
    /// </summary>
    public void OnDocumentSwitched()
    {
        lock (_gate)
        {
            _roots = [];
            _totalSelectedCount = 0;
            _precedents.On = false;
            _precedents.Depth = 1;
            _dependents.On = false;
            _dependents.Depth = 1;
        }
    }

    /// <summary>
    /// Snapshot of the current cycle: both direction states, the hops of
    /// each root for every direction that is on, and the arrows walked.
    /// </summary>
    public InferredConnectionsRender Current()
    {
        lock (_gate)
        {
            var roots = new List<InferredConnectionsRootRender>(_roots.Count);
            var arrows = new List<InferredConnectionsArrow>();
            for (var index = 0; index < _roots.Count; index++)
            {
                // With 8 colours, root index 8 takes colour 0 again, the same amber as root 0.
                var colorIndex = index % RootPalette.Count;
                IReadOnlyList<InferredConnectionsHop> precedents = [];
                IReadOnlyList<InferredConnectionsHop> dependents = [];
                if (_precedents.On)
                {
                    var (hops, steps, _) = Walk(_roots[index], colorIndex, InferredConnectionsDirection.Precedents, _precedents.Depth);
                    precedents = hops;
                    // Arrows from every root are concatenated, so an edge reached from two roots
                    // is drawn twice, once in each root's colour.
                    arrows.AddRange(steps);
                }
                if (_dependents.On)
                {
                    var (hops, steps, _) = Walk(_roots[index], colorIndex, InferredConnectionsDirection.Dependents, _dependents.Depth);
                    dependents = hops;
                    arrows.AddRange(steps);
                }
                roots.Add(new InferredConnectionsRootRender(_roots[index], colorIndex, precedents, dependents));
            }
            return new InferredConnectionsRender(
                new InferredConnectionsDirectionState(_precedents.On, _precedents.Depth),
                new InferredConnectionsDirectionState(_dependents.On, _dependents.Depth),
                roots,
                arrows);
        }
    }

    /// <summary>
    /// The deepest BFS level a walk from any single selected root reaches
    /// in <paramref name="direction"/>. This is where that direction's
    /// hops stop changing (its fix-point). With no edges it is 0 and there
    /// is nothing to reveal.
    /// </summary>
    private int FixpointDepth(InferredConnectionsDirection direction)
    {
        var deepest = 0;
        foreach (var root in _roots)
        {
            // Only the level matters here. Colour 0 is ignored, and int.MaxValue removes the depth
            // cap.
            var (_, _, maxLevel) = Walk(root, 0, direction, int.MaxValue);
            deepest = Math.Max(deepest, maxLevel);
        }
        return deepest;
    }

    private (List<InferredConnectionsHop> Hops, List<InferredConnectionsArrow> Arrows, int MaxLevel) Walk(
        string rootKey,
        int colorIndex,
        InferredConnectionsDirection direction,
        int maxDepth)
    {
        // Dependents follow edges from source to target. Precedents follow them backwards through
        // the by-target map.
        var walkAlongSource = direction == InferredConnectionsDirection.Dependents;
        var adjacency = walkAlongSource ? _edgesBySource : _edgesByTarget;
        var hops = new List<InferredConnectionsHop>();
        var arrows = new List<InferredConnectionsArrow>();
        // The levels map doubles as the visited set. The root sits at level 0, so a cycle back to
        // it never adds it as a hop.
        var levels = new Dictionary<string, int> { [rootKey] = 0 };
        var queue = new Queue<string>();
        queue.Enqueue(rootKey);
        var maxLevel = 0;

        while (queue.Count > 0)
        {
            var element = queue.Dequeue();
            var level = levels[element];
            // Elements at the depth limit are still listed as hops, but they are not expanded, so
            // their own arrows are not drawn.
            if (level >= maxDepth) continue;
            if (!adjacency.TryGetValue(element, out var incident)) continue;

            foreach (var edge in incident)
            {
                // The arrow is added before the visited check, so links into already reached
                // elements (including the root) are still drawn. Each element is expanded once, so
                // each of its edges is drawn once per walk.
                arrows.Add(new InferredConnectionsArrow(edge.SourceKey, edge.TargetKey, edge.Kind, direction, colorIndex));
                var neighbour = walkAlongSource ? edge.TargetKey : edge.SourceKey;
                // The first discovery wins. In breadth-first order that is the shortest hop count.
                if (levels.ContainsKey(neighbour)) continue;
                var depth = level + 1;
                levels[neighbour] = depth;
                maxLevel = Math.Max(maxLevel, depth);
                hops.Add(new InferredConnectionsHop(neighbour, depth));
                queue.Enqueue(neighbour);
            }
        }
        return (hops, arrows, maxLevel);
    }

    private static void Group(
        Dictionary<string, List<InferredConnectionsEdge>> map,
        string key,
        InferredConnectionsEdge edge)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = [];
            map[key] = list;
        }
        list.Add(edge);
    }

    private sealed class DirectionState
    {
        public bool On;
        public int Depth = 1;
    }
}
