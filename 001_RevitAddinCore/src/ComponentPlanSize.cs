namespace RevitAddin.Core;

/// <summary>
/// Sizing for components: a component's footprint (width and depth) is set on its type.
/// Height is type-owned and is only reported, never substituted.
/// </summary>
public static class ComponentPlanSize
{
    /// <summary>The size selection a primitive fit writes into.</summary>
    public const string Field = "family_type_size";

    /// <summary>
    /// The kind name used in finding text and in substitution intents.
    /// </summary>
    private const string Kind = "component";

    /// <summary>The footprint writes of a rectangular component, on the type — one write per
    /// dimension that differs from the placed type.</summary>
    public static IReadOnlyList<SymbolParamWrite> Writes(double widthMeters, double depthMeters, LiveSymbol live)
    {
        ArgumentNullException.ThrowIfNull(live);
        // Height goes in as null, so no height write is ever planned here; height is only
        // reported.
        return SymbolParamPlan.Plan(widthMeters, 0, live.WidthMeters, currentHeightM: null, null, null, depthMeters, live.DepthMeters);
    }

    /// <summary>True when every write names a width or depth the live symbol can write.</summary>
    public static bool CanWrite(LiveSymbol live, IReadOnlyList<SymbolParamWrite> writes)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(writes);
        // Any dimension other than width or depth makes this false. An empty list gives true.
        return writes.All(write => write.Dimension switch
        {
            SymbolDimension.Width => live.WidthWritable,
            SymbolDimension.Depth => live.DepthWritable,
            _ => false,
        });
    }

    /// <summary>The finding a component placed at another footprint or height carries, or
    /// <c>null</c> when both match. The height is the type's own value, so it is stated and
    /// never substituted.</summary>
    public static InapplicableIntent? Finding(CreateFamilyCommand command, LiveSymbol placed)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(placed);
        var planSize = PlanSizeFinding(command, placed);
        // Null when the designed height is not positive or matches the type's.
        var height = HeightSentence(command.HeightMeters, placed);
        if (height is null) return planSize;
        // A size finding takes the height sentence appended to its reason, so one finding covers
        // both.
        if (planSize is not null) return planSize with { Reason = $"{planSize.Reason} {height}" };
        var placedId = $"{placed.FamilyName}:{placed.Name}";
        // When only the height differs, it gets its own low-severity finding, quoting the type's
        // height or saying the type reports none.
        return new(command.SourceName, Field, $"a component {DimensionText.High(command.HeightMeters)}",
            placed.HeightMeters is { } h ? $"'{placedId}' at {DimensionText.High(h)} (placed type)"
                : $"'{placedId}' (placed type; this type reports no height)", height, "low");
    }

    /// <summary>True when the fit could not land for this placed component because the mint is
    /// unavailable.</summary>
    public static bool IsUnsizable(CreateFamilyCommand command, LiveSymbol placed)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(placed);
        return PlanSizeCause(command, placed) is SymbolSizeSubstitutionCause.MintUnavailable;
    }

    /// <summary>The placed component's size-fit substitution cause, or <c>null</c> when there
    /// is nothing to write.</summary>
    private static SymbolSizeSubstitutionCause? PlanSizeCause(CreateFamilyCommand command, LiveSymbol placed)
    {
        var writes = Writes(command.WidthMeters, command.DepthMeters, placed);
        // No writes means no cause. A symbol minted by Lanlafen AI is always MintUnavailable,
        // whatever it can write.
        return writes.Count == 0 ? null
            : placed.MintedByFennoRa ? SymbolSizeSubstitutionCause.MintUnavailable
            : CanWrite(placed, writes) ? SymbolSizeSubstitutionCause.NotWritable
            : SymbolSizeSubstitutionCause.NoMatchingType;
    }

    /// <summary>The size-fit finding for a placed component, or null when there is no cause.</summary>
    private static InapplicableIntent? PlanSizeFinding(CreateFamilyCommand command, LiveSymbol placed)
    {
        if (PlanSizeCause(command, placed) is not { } cause) return null;
        return StructuralSubstitutionFindings.Intent(
            command.SourceName, Kind, new SymbolSizeSubstitution(placed.FamilyName, placed.Name, placed.WidthMeters,
                placed.HeightMeters, command.WidthMeters, 0, cause, null, null,
                PlacedDepthMeters: placed.DepthMeters, RequestedDepthMeters: command.DepthMeters));
    }

    private static string? HeightSentence(double heightMeters, LiveSymbol placed)
    {
        // A designed height of zero or less is not checked.
        if (heightMeters <= 0) return null;
        var designed = DimensionText.High(heightMeters);
        // A type with no height gives the unconfirmed sentence. A height SymbolParamPlan.Matches
        // rejects gives the mismatch sentence; otherwise null.
        return placed.HeightMeters is not { } height ? $"Lanlafen AI sizes a {Kind} by its width and depth; its height comes from the type, and "
                + $"'{placed.FamilyName}:{placed.Name}' reports no height, so Lanlafen AI cannot confirm the design's {designed}."
            : !SymbolParamPlan.Matches(heightMeters, height) ? $"Lanlafen AI sizes a {Kind} by its width and depth; its height comes from the type: {DimensionText.High(height)} "
                + $"vs the design's {designed}. Pick a type of that height, or change the DSL height to the type's."
            : null;
    }
}
