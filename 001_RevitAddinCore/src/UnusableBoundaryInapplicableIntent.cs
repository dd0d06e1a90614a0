namespace RevitAddin.Core;

/// <summary>The finding for an element whose boundary outline is missing or cannot be traced.</summary>
public static class UnusableBoundaryInapplicableIntent {
    /// <remarks>
    /// Below this many corner points Revit cannot trace a closed outline for the element, so a build that carries
    /// one anyway has nothing to draw.
    /// </remarks>
    private const int MinOutlinePoints = 3;

    /// <summary>One declared element's boundary is missing or cannot be traced by Revit.</summary>
    public static InapplicableIntent For(string entityName, string entityType) {
        // The name is both the finding's element key and the quoted name in the summary, so
        // neither may be empty.
        ArgumentException.ThrowIfNullOrEmpty(entityName);
        ArgumentException.ThrowIfNullOrEmpty(entityType);
        // The outcome and reason texts read MinOutlinePoints, so changing the constant also
        // changes the user-facing wording.
        return new InapplicableIntent(
            Element: entityName,
            Field: "create",
            Requested: $"create {entityType} '{entityName}' from its boundary outline",
            Actual: "not created — its boundary is missing, or has fewer than "
                + $"{MinOutlinePoints} usable corner points",
            Reason: "Revit builds this element by tracing a closed outline, so it needs a boundary of at "
                + $"least {MinOutlinePoints} corner points; this one has no usable "
                + "outline, so nothing could be drawn and the element was skipped. Give it a boundary "
                + "polygon in the design and re-sync. A shape that only carries a tessellated mesh "
                + "(no polygon) hits this too — Lanlafen AI places these elements from an outline, not a mesh.",
            "high");
    }
}
