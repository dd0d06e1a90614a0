using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// Where the structural core begins and ends, in whole shell layers counted
/// from each face. It is published only from a boundary the design states or
/// one derived from the layers' own <c>function</c> tags — never from guessing
/// that every layer belongs in the core.
/// </summary>
public readonly record struct CoreBoundaryPlan(int ExteriorShellLayers, int InteriorShellLayers);

/// <summary>
/// The exterior/interior shell-layer counts a structure design itself states.
/// Absent counts are derived from the layers' <c>function</c> tags, the same
/// rule the automatic boundary follows.
/// </summary>
public readonly record struct StatedShellCounts(int? Exterior, int? Interior)
{
    public bool StatesBoundary => Exterior.HasValue || Interior.HasValue;
}

/// <summary>
/// Why the structural core boundary of a compound assembly cannot be published
/// at all — the specific loss that must be announced.
/// </summary>
public readonly record struct CoreBoundaryRefusal(
    CoreBoundaryDecline Reason,
    string Detail,
    bool DroppedStatedBoundary = false);

/// <summary>
/// The single authority for how a compound Wall/Floor type's DSL layer
/// assembly is published and how its stack is recognized again on a rerun.
/// </summary>
public static class CompoundStructurePlan
{
    // Function used for a layer whose function cannot be mapped.
    private const int NoFunction = 0;

    // Function a membrane layer maps to.
    private const int MembraneFunction = 100;

    /// <summary>
    /// Maps each DSL layer to a Revit <c>CompoundStructure</c> layer, in order,
    /// or returns <c>null</c> when any layer cannot be expressed faithfully.
    ///
    /// <para>
    /// Every layer keeps its own exact
    /// <see cref="MaterialLayerSpec.ThicknessMeters"/>. A membrane is published
    /// with no thickness; any other layer without a positive thickness makes the
    /// whole stack inexpressible.
    /// </para>
    /// </summary>
    public static IReadOnlyList<CompoundLayerPlan>? Build(
        IReadOnlyList<MaterialLayerSpec> layers)
    {
        // An empty stack returns null, the same answer as a stack that cannot be expressed.
        if (layers.Count == 0)
        {
            return null;
        }

        // A membrane carries no thickness, so it is laid down at zero whatever
        // the delivery stated for it.
        var plans = new List<CompoundLayerPlan>(layers.Count);
        foreach (var layer in layers)
        {
            // An unmapped function does not reject the stack. The layer is still laid down, with
            // function 0.
            var function = MaterialLayerFunctionMapping.TryMapFunction(layer.Function) ?? NoFunction;
            // A membrane is written at zero thickness, so a zero or negative delivered thickness
            // is accepted only here.
            if (function == MembraneFunction)
            {
                plans.Add(new CompoundLayerPlan(0d, function, layer.MaterialName.Value, layer.Appearance));
                continue;
            }
            // A non-membrane layer with zero or negative thickness rejects the whole stack rather
            // than being skipped.
            if (layer.ThicknessMeters <= 0d)
            {
                return null;
            }
            plans.Add(new CompoundLayerPlan(
                layer.ThicknessMeters,
                function,
                layer.MaterialName.Value,
                layer.Appearance));
        }

        return plans;
    }

    /// <summary>
    /// These overloads pass a default StatedShellCounts, which states no boundary, so the result
    /// comes purely from the function tags.
    /// </summary>
    public static CoreBoundaryPlan? CoreBoundary(IReadOnlyList<MaterialLayerSpec> layers) =>
        CoreBoundary(layers, default, out _);

    public static CoreBoundaryPlan? CoreBoundary(
        IReadOnlyList<MaterialLayerSpec> layers,
        out CoreBoundaryRefusal? refusal) =>
        CoreBoundary(layers, default, out refusal);

    /// <summary>
    /// Works out the structural core's span, <em>in whole shell layers counted
    /// from each face</em>: from the counts the design states, with any absent
    /// count taken from the layers' own <c>function</c> tags, or — when nothing
    /// is stated — from the first and last core layer. Returns <c>null</c>, with
    /// the <paramref name="refusal"/> that explains it, when no layer resolves
    /// into the core, the stated counts do not fit the stack, or a shell's
    /// priorities do not ascend outward from the core.
    /// </summary>
    public static CoreBoundaryPlan? CoreBoundary(
        IReadOnlyList<MaterialLayerSpec> layers,
        StatedShellCounts stated,
        out CoreBoundaryRefusal? refusal)
    {
        var (firstCore, lastCore) = DerivedCoreSpan(layers);
        int exterior;
        int interior;
        if (stated.StatesBoundary)
        {
            // An absent stated count falls back to the tag-derived one. When no layer is core, it
            // falls back to 0.
            var derived = firstCore < 0
                ? (Exterior: 0, Interior: 0)
                : (Exterior: firstCore, Interior: layers.Count - 1 - lastCore);
            exterior = stated.Exterior ?? derived.Exterior;
            interior = stated.Interior ?? derived.Interior;
            // The counts must be non-negative and fit the stack. For example, (3, 3) on 5 layers
            // is refused because 3 + 3 > 5.
            if (exterior < 0 || interior < 0 || exterior + interior > layers.Count)
            {
                refusal = new CoreBoundaryRefusal(
                    CoreBoundaryDecline.StatedCountsDoNotFit,
                    $"the stated shell-layer pair ({exterior}, {interior}) does not fit {layers.Count} layer(s)",
                    true);
                return null;
            }
        }
        else
        {
            // With nothing stated, a stack without any core layer has no boundary to publish.
            if (firstCore < 0)
            {
                refusal = new CoreBoundaryRefusal(
                    CoreBoundaryDecline.NoCoreLayer,
                    "no layer resolves into the core (none carries structure / structural_deck, and the design states no boundary)",
                    false);
                return null;
            }

            // Layers between the first and last core layer stay in the core whatever their tags.
            // For example, tags finish, structure, insulation, structure, finish give (1, 1).
            exterior = firstCore;
            interior = layers.Count - 1 - lastCore;
        }

        // The exterior shell is read from the layer just outside the core down to index 0. The
        // interior shell is read from Count - interior up to the last layer.
        if (!ShellAscendsOutward(layers, exterior - 1, -1, "exterior", out var exteriorCollision))
        {
            refusal = new CoreBoundaryRefusal(
                CoreBoundaryDecline.ShellPrioritiesDescend,
                exteriorCollision!,
                stated.StatesBoundary);
            return null;
        }

        if (!ShellAscendsOutward(layers, layers.Count - interior, 1, "interior", out var interiorCollision))
        {
            refusal = new CoreBoundaryRefusal(
                CoreBoundaryDecline.ShellPrioritiesDescend,
                interiorCollision!,
                stated.StatesBoundary);
            return null;
        }

        refusal = null;
        return new CoreBoundaryPlan(exterior, interior);
    }

    private static (int First, int Last) DerivedCoreSpan(IReadOnlyList<MaterialLayerSpec> layers)
    {
        var first = -1;
        var last = -1;
        for (var index = 0; index < layers.Count; index++)
        {
            if (MaterialLayerFunctionMapping.IsCoreFunction(layers[index].Function))
            {
                if (first < 0)
                {
                    first = index;
                }

                last = index;
            }
        }

        return (first, last);
    }

    /// <summary>
    /// Whether the shell layers on one side, read from the core outward, keep
    /// priorities that ascend or stay level. Layers without a shell priority
    /// are skipped.
    /// </summary>
    private static bool ShellAscendsOutward(
        IReadOnlyList<MaterialLayerSpec> layers,
        int startIndex,
        int step,
        string sideName,
        out string? collision)
    {
        // Starting at int.MinValue means the first prioritized layer always passes. Equal
        // priorities also pass, because only a strict drop fails.
        var highest = int.MinValue;
        var highestFunction = string.Empty;
        for (var index = startIndex; index >= 0 && index < layers.Count; index += step)
        {
            if (MaterialLayerFunctionMapping.ShellPriority(layers[index].Function) is not { } priority)
            {
                continue;
            }

            if (priority < highest)
            {
                collision = $"the {sideName} shell places {FunctionName(layers[index].Function)} (priority {priority}) " +
                            $"outside {FunctionName(highestFunction)} (priority {highest})";
                return false;
            }

            highest = priority;
            highestFunction = layers[index].Function;
        }

        collision = null;
        return true;
    }

    /// <summary>
    /// The core delta that enters the signature — "|core:E,I" when the author
    /// states a boundary that fits and differs from the derived one, empty
    /// otherwise.
    /// </summary>
    private static string CoreDelta(IReadOnlyList<MaterialLayerSpec> layers, StatedShellCounts stated)
    {
        if (!stated.StatesBoundary)
        {
            return string.Empty;
        }

        if (CoreBoundary(layers, stated, out _) is not { } statedBoundary)
        {
            return string.Empty;
        }

        // When no layer is core, the derived boundary counts as (0, 0). A stated (0, 0) then adds
        // no delta.
        var derived = CoreBoundary(layers, out _) ?? new CoreBoundaryPlan(0, 0);
        // A stated boundary equal to the derived one adds nothing. Such a design keeps the same
        // signature as one that states no boundary.
        return statedBoundary != derived
            ? "|core:" + statedBoundary.ExteriorShellLayers.ToString(CultureInfo.InvariantCulture) + "," +
              statedBoundary.InteriorShellLayers.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// A layer's function phrased for a sentence: its own spelling, or
    /// "an unclassified layer" when the field was left empty.
    /// </summary>
    private static string FunctionName(string function) =>
        string.IsNullOrEmpty(function) ? "an unclassified layer" : function;

    /// <summary>
    /// The summed thickness of every layer that is not a membrane.
    /// </summary>
    public static double BuildableTotalMeters(IReadOnlyList<MaterialLayerSpec> layers)
    {
        var total = 0d;
        foreach (var layer in layers)
        {
            if (!MaterialLayerFunctionMapping.IsMembrane(layer.Function))
            {
                total += layer.ThicknessMeters;
            }
        }

        return total;
    }

    /// <summary>
    /// The width the strata assemble to when they carry a buildable total;
    /// otherwise the scalar thickness stands.
    /// </summary>
    public static double BuildableWidthMeters(IReadOnlyList<MaterialLayerSpec> layers, double scalarThicknessMeters) =>
        layers.Count > 0 && BuildableTotalMeters(layers) > 0
            ? BuildableTotalMeters(layers)
            : scalarThicknessMeters;

    public static string Signature(IReadOnlyList<MaterialLayerSpec> layers) =>
        Signature(layers, default);

    public static string Signature(
        IReadOnlyList<MaterialLayerSpec> layers,
        StatedShellCounts stated)
    {
        if (layers.Count == 0)
        {
            return string.Empty;
        }

        // This is FNV-1a 64-bit: the standard offset basis here, the standard prime below.
        var hash = 14695981039346656037UL;
        foreach (var layer in layers)
        {
            // Thickness is quantized to whole millimetres. For example, 0.2004 m and 0.1996 m both
            // give 200, so sub-millimetre differences do not change the signature.
            var quantized = (long)Math.Round(layer.ThicknessMeters * 1000d);
            var layerToken = layer.Function + ":" + quantized.ToString(CultureInfo.InvariantCulture) + ":" + layer.MaterialName.Value + "|";
            // The appearance travels with the layer it asks for. It extends
            // the token only when present, so a delivery without it keeps the
            // same hash.
            if (layer.Appearance is { } appearance)
            {
                layerToken += appearance.Signature + "|";
            }

            foreach (var character in layerToken)
            {
                // Each UTF-16 char value is hashed, not encoded bytes. The multiply wraps on
                // overflow by design of the hash.
                hash = unchecked((hash ^ character) * 1099511628211UL);
            }
        }

        var boundaryDelta = CoreDelta(layers, stated);
        foreach (var character in boundaryDelta)
        {
            hash = unchecked((hash ^ character) * 1099511628211UL);
        }

        // Only the low 32 bits are kept. A three-layer stack gives "L3-" followed by 8 lowercase
        // hex digits.
        return "L" + layers.Count.ToString(CultureInfo.InvariantCulture) + "-" +
               (hash & 0xFFFFFFFFUL).ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether a live compound wall/floor type already models the DSL layer stack
    /// the command would publish.
    ///
    /// <para>
    /// An empty stack is always satisfied. Otherwise the live type name must carry
    /// the stack's signature, with or without the stated boundary. Without a live
    /// boundary only the signature including the stated boundary counts; with one,
    /// the type is satisfied unless the boundary reuse decision calls for a repair.
    /// </para>
    /// </summary>
    public static bool LayerSignatureSatisfied(
        string? liveTypeName,
        IReadOnlyList<MaterialLayerSpec> commandLayers,
        CoreBoundaryPlan? liveBoundary = null,
        StatedShellCounts stated = default,
        int? revitYear = null,
        CoreBoundaryPlan? lastWrittenBoundary = null)
    {
        ArgumentNullException.ThrowIfNull(commandLayers);

        // This early return means the empty signature of an empty stack is never matched, since
        // Contains("") would match any name.
        if (commandLayers.Count == 0)
        {
            return true;
        }

        if (liveTypeName is null)
        {
            return false;
        }

        // The expected name fragment is derived only from the commands
        // currently being published.
        var marker = Signature(commandLayers, stated);
        // A name carrying either the stated or the unstated signature passes this first check.
        var unstatedMarker = Signature(commandLayers);
        if (!(liveTypeName.Contains(marker, StringComparison.Ordinal) ||
              liveTypeName.Contains(unstatedMarker, StringComparison.Ordinal)))
        {
            return false;
        }

        // With no live boundary, only the signature that includes the stated boundary counts.
        if (liveBoundary is not { } live)
        {
            // No boundary known for the live type: the marker is the whole
            // recognition.
            return liveTypeName.Contains(marker, StringComparison.Ordinal);
        }

        // With a live boundary, the type is satisfied unless comparing the live boundary with the
        // as-built one, given the last written boundary, calls for Repair.
        return CoreBoundaryApplication.DecideReuse(
            live,
            CoreBoundaryApplication.AsBuilt(commandLayers, stated, revitYear),
            lastWrittenBoundary) != CoreBoundaryReuse.Repair;
    }
}
