using System.Collections.Generic;
using System.Linq;
using System;

namespace RevitAddin.Core;

public static class DependencyReach
{
    /// <summary>Reads every element reachable from the roots through direct dependencies, each
    /// once; elements the reader returns nothing for are skipped. Ordered by element id.</summary>
    public static IReadOnlyList<DependencyNode> Walk(
        IEnumerable<long> roots, Func<long, DependencyNode?> read)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(read);
        var found = new List<DependencyNode>();
        var seen = new HashSet<long>();
        // Roots and dependencies are queued in id order, so the calls to read happen in a fixed
        // order.
        var queue = new Queue<long>(roots.Order());
        while (queue.TryDequeue(out var id))
        {
            // The check runs at dequeue, so duplicate queue entries are harmless and read is
            // called at most once per id. An id that read returns null for stays marked and is not
            // read again.
            if (!seen.Add(id))
            {
                continue;
            }
            var node = read(id);
            if (node is null)
            {
                continue;
            }
            found.Add(node);
            foreach (var dependency in node.Dependencies.Order())
            {
                queue.Enqueue(dependency);
            }
        }
        // Sorted by id whatever order the traversal found the nodes in.
        return [.. found.OrderBy(node => node.ElementId)];
    }

    /// <summary>The changed elements together with every element that reads one of them,
    /// directly or transitively.</summary>
    public static IReadOnlySet<long> Readers(IEnumerable<DependencyNode> nodes, IEnumerable<long> changed)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(changed);
        var readers = new Dictionary<long, List<long>>();
        foreach (var node in nodes)
        {
            foreach (var dependency in node.Dependencies)
            {
                if (!readers.TryGetValue(dependency, out var list))
                {
                    readers[dependency] = list = new List<long>();
                }
                list.Add(node.ElementId);
            }
        }
        // Changed ids are included even when no node mentions them. The Add check stops self-reads
        // and cycles from being enqueued again.
        HashSet<long> reached = [.. changed];
        var queue = new Queue<long>(reached);
        while (queue.TryDequeue(out var id))
        {
            foreach (var reader in readers.GetValueOrDefault(id) ?? [])
            {
                if (reached.Add(reader))
                {
                    queue.Enqueue(reader);
                }
            }
        }
        return reached;
    }

    /// <summary>How cached relationship data can be reused: whole when the generation and element
    /// count match, patched when only the program's own changes separate them and a patch is
    /// possible, otherwise not at all.</summary>
    public static RelationshipReuse ReuseOf(
        long cachedGeneration, int cachedElementCount, long? generation, int elementCount,
        long? ownThroughGeneration, int ownCountChange, Func<bool> canPatch)
    {
        ArgumentNullException.ThrowIfNull(canPatch);
        if (generation is null)
        {
            return RelationshipReuse.None;
        }
        if (cachedGeneration == generation && cachedElementCount == elementCount)
        {
            return RelationshipReuse.Whole;
        }
        // A patch needs the program's own edits to reach the current generation and to explain the
        // whole count difference. For example, 100 cached elements plus 3 of its own makes 103
        // now. canPatch is evaluated last, so it runs only when the cheaper checks pass.
        if (ownThroughGeneration != generation
            || cachedElementCount + ownCountChange != elementCount
            || !canPatch())
        {
            return RelationshipReuse.None;
        }
        return RelationshipReuse.Patch;
    }
}

/// <summary>One derived artifact a managed element needs: its root, kind and part.</summary>
public readonly record struct DerivedRow(string Root, NativeRelation Kind, int Part);
