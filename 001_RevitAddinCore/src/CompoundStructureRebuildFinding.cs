using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// Turns defects of a compound structure design — a layer stack that could not
/// be rebuilt, or a core boundary that could not be applied — into publishable
/// findings.
/// </summary>
public static class CompoundStructureRebuildFinding
{
    /// <summary>
    /// A rebuild that can never converge because a layer could not be published
    /// faithfully. Declaring the rebuilt type structurally correct would be
    /// false, so it is inapplicable instead.
    /// </summary>
    public static InapplicableIntent LayerParity(
        string sourceName,
        int dslLayerCount,
        int liveLayerCount,
        string reason)
    {
        // Severity is always high, because the rebuilt type cannot match the design.
        return new InapplicableIntent(
            sourceName,
            "structure",
            $"{dslLayerCount} layer(s)",
            $"{liveLayerCount} layer(s)",
            $"the {dslLayerCount}-layer assembly could not be rebuilt and was " +
            $"flattened to {liveLayerCount} layer(s) by proportional scaling: {reason}",
            "high");
    }

    /// <summary>
    /// The structural core boundary could not be published even though every
    /// layer is kept — the core boundary the published element is bounded by
    /// cannot be honored.
    /// </summary>
    public static InapplicableIntent CoreBoundaryNotApplied(
        string sourceName,
        int dslLayerCount,
        string detail,
        bool droppedStatedBoundary = false,
        string? cure = null)
    {
        // Losing a boundary the design stated is high severity. Losing one derived only from
        // function tags is low.
        var expected = droppedStatedBoundary
            ? "the design's stated core boundary"
            : "core boundary from the DSL layer functions";

        return new InapplicableIntent(
            sourceName,
            "structure",
            expected,
            "every layer in the core (Revit's default)",
            $"the {dslLayerCount}-layer assembly keeps every layer, but its core boundary was " +
            $"declined: {detail}. A core-face location line on this type means the finish " +
            $"face. {cure ?? "Revit requires each shell's layer priorities to ascend " +
                "outward from the core; reorder that shell outward as substrate, " +
                "insulation, finish_1, finish_2 (structure and structural_deck are the " +
                "core itself, never shell layers)"}",
            droppedStatedBoundary ? "high" : "low");
    }

    /// <summary>
    /// The type's core boundary in Revit differs from the design's and was not
    /// placed there by the add-in, so the human edit is left as set.
    /// </summary>
    public static InapplicableIntent CoreBoundaryHeldInRevit(
        string sourceName,
        CoreBoundaryPlan live,
        CoreBoundaryPlan wanted,
        CoreBoundaryPlan? lastWritten)
    {
        // A null lastWritten means the add-in has never written a boundary to this type.
        var placed = lastWritten is { } written
            ? "it last placed " + Counts(written)
            : "it has not placed a boundary on this type";

        return new InapplicableIntent(
            sourceName,
            "structure",
            "core boundary " + Counts(wanted) + " from the design",
            "core boundary " + Counts(live) + " as set in Revit",
            $"the type's Core Boundary in Revit sits at {Counts(live)} shell layers, not the design's {Counts(wanted)}, " +
            "and Lanlafen AI did not place it there (" + placed + "): a person dragged it, or an older add-in left " +
            "every layer in the core. Lanlafen AI leaves it as set — the human edit wins. To use the design's " +
            "boundary, drag the Core Boundary rows in Edit Assembly; to keep Revit's, state it in the design",
            "low");
    }

    /// <summary>
    /// Revit refused moving the type's core boundary in place, so the element
    /// keeps the boundary last placed.
    /// </summary>
    public static InapplicableIntent CoreBoundaryNotMoved(
        string sourceName,
        CoreBoundaryPlan live,
        CoreBoundaryPlan wanted,
        bool statesBoundary)
    {
        // Severity is high only when the design itself states the boundary that could not be
        // moved.
        return new InapplicableIntent(
            sourceName,
            "structure",
            "core boundary " + Counts(wanted) + " from the design",
            "core boundary " + Counts(live) + " as Lanlafen AI last placed it",
            $"Revit refused moving the type's Core Boundary from {Counts(live)} to the design's {Counts(wanted)} " +
            "shell layers in place, so the element keeps the boundary Lanlafen AI last placed. Drag the Core " +
            "Boundary rows in Edit Assembly, or change the design's layers",
            statesBoundary ? "high" : "low");
    }

    /// <summary>
    /// The invariant culture keeps the pair the same in every locale. For example, (1, 2) gives
    /// "(1, 2)".
    /// </summary>
    private static string Counts(CoreBoundaryPlan plan) =>
        $"({plan.ExteriorShellLayers.ToString(CultureInfo.InvariantCulture)}, {plan.InteriorShellLayers.ToString(CultureInfo.InvariantCulture)})";
}
