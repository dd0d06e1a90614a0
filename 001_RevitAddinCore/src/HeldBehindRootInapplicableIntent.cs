using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// A downstream target that did NOT land because the element it hangs from is
/// being held back - not because its own value is bad. The holding root's name
/// rides here so the reason can point at what has to change rather than saying
/// only "waiting".
/// </summary>
public static class HeldBehindRootInapplicableIntent
{
    /// <summary>The inapplicable intent for an element held back behind its root.</summary>
    public static InapplicableIntent Of(
        string name,
        string kind,
        bool elementBound,
        string rootName,
        string rootKind,
        NativeRelation how,
        RootHoldCause cause,
        string? viaName = null,
        string? viaKind = null)
    {
        // The names and kinds are quoted in the sentences built below, so empty values are refused
        // up front.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(kind);
        ArgumentException.ThrowIfNullOrEmpty(rootName);
        ArgumentException.ThrowIfNullOrEmpty(rootKind);

        // The sentence's lead-in.
        var leadIn = $"it waits for {rootKind} '{rootName}'";

        // The path clause: why that root is itself part of this change.
        var path = viaName is null
            ? $"that {rootKind}"
            : $"{viaKind} '{viaName}', which waits for that {rootKind}";

        // Example: KeptInPlace, BoundedRoom, Level 'L2' gives "it waits for Level 'L2', which
        // Revit kept where it stands. Its boundary follows that Level, so they land together or
        // not at all. Once the design agrees…". An unlisted relation throws.
        var because =
            $"{leadIn}, {CauseOf(cause)}. {Follows(how, path)}, so they land together or not at all. {Repair(cause, rootName)}.";

        // A bound element exists in Revit, so it reads "not updated"; otherwise it reads "not
        // created". Only a refused root carries the host_refused_write code. Held-for-a-person and
        // kept-in-place share one cause, and every other cause counts as a dependency.
        return new InapplicableIntent(
            name,
            "create",
            viaName is null
                ? $"apply {kind} '{name}' to Revit, with {rootKind} '{rootName}'"
                : $"apply {kind} '{name}' to Revit, with {viaKind} '{viaName}' and {rootKind} '{rootName}'",
            elementBound
                ? $"not updated, {leadIn} — the element is in Revit but still shows its previous version"
                : $"not created, {leadIn}",
            because,
            "high",
            null,
            cause == RootHoldCause.RefusedByRevit ? "host_refused_write" : null)
        {
            Cause = cause switch
            {
                RootHoldCause.RefusedByRevit => "refused_by_revit",
                RootHoldCause.HeldForAPerson or RootHoldCause.KeptInPlace
                    => "kept_human_value",
                _ => "dependency",
            },
        };
    }

    /// <summary>Why that root is being held - what its own next step is.</summary>
    private static string CauseOf(RootHoldCause cause) => cause switch
    {
        RootHoldCause.HeldForAPerson =>
            "which is held for a person's change the design has not taken yet",
        RootHoldCause.KeptInPlace => "which Revit kept where it stands",
        RootHoldCause.RefusedByRevit => "which Revit refused to write",
        _ => "which Revit did not apply",
    };

    /// <summary>
    /// How this element follows that root, by the relation its change derives
    /// from; <see cref="NativeRelation.None"/> is a coordinated change.
    /// </summary>
    private static string Follows(NativeRelation how, string touched) => how switch
    {
        NativeRelation.SketchedHost => "Its outline follows " + touched,
        NativeRelation.BoundedRoom => "Its boundary follows " + touched,
        NativeRelation.JoinedWall => "Its end joins " + touched,
        NativeRelation.HostedInsert => "Its host is " + touched,
        NativeRelation.None => "Its coordinated change depends on " + touched,
        _ => throw new ArgumentOutOfRangeException(nameof(how), how, "not a relation a design change derives"),
    };

    /// <summary>
    /// How to make the gap close, in the words of the cause.
    /// </summary>
    private static string Repair(RootHoldCause cause, string rootName) => cause switch
    {
        RootHoldCause.HeldForAPerson =>
            $"Once the design takes the person's change to '{rootName}', re-sync, and this element applies with it",
        RootHoldCause.KeptInPlace =>
            $"Once the design agrees with where '{rootName}' stands in Revit, re-sync, and this element applies with it",
        RootHoldCause.RefusedByRevit =>
            $"The row of '{rootName}' quotes Revit's reason; this element applies once Revit takes that write, and changing this element does not help",
        _ => $"Fix what holds '{rootName}' back (its own row says what) and re-sync, and this element applies with it",
    };
}
