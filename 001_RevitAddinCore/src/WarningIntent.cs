namespace RevitAddin.Core;

/// <summary>A pinned Revit warning whose diagnosis names what the agent forgot.</summary>
public sealed record WarningIntentRule(string Field, string Requested, string Reason)
{
    /// <summary>The finding one rule match produces, keyed (element, field).</summary>
    public InapplicableIntent For(string element, string actual) => new(
        element,
        Field,
        Requested,
        actual,
        Reason,
        "low",
        null,
        null,
        null);
}

/// <summary>Warning→authored-intent rules keyed by Revit's stable warning id.</summary>
public static class WarningIntentPolicy
{
    /// <summary>A room whose boundary segments fail to close is zero-area. The remedy is a
    /// RoomSeparator on the open edge, checked by the closure pass at authoring time.</summary>
    public static readonly WarningIntentRule RoomNotEnclosed = new(
        "boundary",
        "an enclosed room",
        "Revit computes Area only inside a closed loop of room-bounding elements; " +
        "author a RoomSeparator on the open edge (the closure check flags it at authoring time)");

    /// <summary>A through-opening whose rectangle misses its host entirely (created but
    /// cuts nothing — the whole authored rectangle is lost).</summary>
    public static readonly WarningIntentRule OpeningDoesNotCut = new(
        "opening",
        "a hole through the host",
        "the opening was created but intersects no host solid — " +
        "check its origin, its host, and that its rectangle falls inside the host's extent");

    /// <summary>An opening that overlapped its host but extended past the host's edge:
    /// the cut is the intersection, so the realized hole is smaller than authored.</summary>
    public static readonly WarningIntentRule OpeningPartiallyCuts = new(
        "opening",
        "a hole the full size of the authored rectangle",
        "the opening extends past the host's edge, so Revit cut only the overlapping part; " +
        "move the opening inside the host or enlarge the host");

    /// <summary>Converts every observed condition on an authored element into an intent.</summary>
    public static IReadOnlyList<InapplicableIntent> Intents(
        IReadOnlyList<CapturedWarning> warnings,
        IReadOnlyDictionary<Guid, WarningIntentRule> rules,
        Func<long, string> resolveOwnedName)
    {
        // All three inputs are required; a missing rule table or resolver would otherwise fail
        // partway through the loop.
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(resolveOwnedName);

        var intents = new List<InapplicableIntent>();
        // Several warnings may name the same element and field; each key is reported once.
        var reported = new HashSet<string>(StringComparer.Ordinal);
        foreach (var warning in warnings)
        {
            // Warnings whose id has no rule produce no finding, so unknown Revit warnings are
            // dropped here rather than reported.
            if (!rules.TryGetValue(warning.FailureId, out var rule))
                continue;

            foreach (var id in warning.FailingElementIds)
            {
                var element = resolveOwnedName(id);
                // Elements the resolver cannot name are skipped, so a warning can yield fewer
                // findings than it has failing ids.
                if (element is null)
                    continue;

                // Only the first warning to reach a key is kept, and its description becomes the
                // finding's actual value; later duplicates are discarded.
                var intent = rule.For(element, warning.Description);
                if (reported.Add(intent.Key))
                    intents.Add(intent);
            }
        }
        // Findings keep warning order, then element order within each warning.
        return intents;
    }
}
