namespace RevitAddin.Core;

/// <summary>Whether a live wall type carries the attributes a command asks for.</summary>
public static class WallTypeMatch
{
    public static bool Satisfies(
        int typeFunctionValue,
        double? typeWidthMeters,
        string liveTypeName,
        string requestedFunction,
        double requestedThicknessMeters,
        IReadOnlyList<MaterialLayerSpec> commandLayers,
        CoreBoundaryPlan? liveBoundary = null,
        StatedShellCounts stated = default,
        int? revitYear = null,
        CoreBoundaryPlan? lastWrittenBoundary = null,
        RevitName? designTypeName = null,
        IReadOnlyList<ReadMaterialLayer>? liveLayers = null)
    {
        // Only a function that maps to a value constrains the match; an unmapped function accepts
        // any type function.
        if (WallFunctionResolution.TryMapFunction(requestedFunction) is { } functionValue
            && typeFunctionValue != functionValue)
        {
            return false;
        }

        // A zero or negative requested thickness (such as the stacked-wall marker) or an unknown
        // type width skips the width check.
        if (requestedThicknessMeters > 0.0
            && typeWidthMeters is { } typeWidth
            && !WallTypeResolution.WidthsMatch(typeWidth, requestedThicknessMeters))
        {
            return false;
        }

        // A type the design names by name is adopted when it holds the command's layers.
        if (commandLayers.Count > 0
            && designTypeName is { } designName
            && NamedHostTypeAdoption.Adopts(designName, liveTypeName,
                NamedHostTypeAdoption.HoldsLayers(commandLayers, liveLayers, false)))
        {
            return true;
        }

        // Reached also with no command layers or no design type name; the signature check decides
        // from here.
        return CompoundStructurePlan.LayerSignatureSatisfied(
            liveTypeName, commandLayers, liveBoundary, stated, revitYear, lastWrittenBoundary);
    }

    /// <summary>
    /// The core boundary to write onto a live type whose layers otherwise serve the command, or null
    /// when the type's boundary is reused as it stands or the type does not serve the command.
    /// </summary>
    public static CoreBoundaryPlan? BoundaryToRepair(
        int typeFunctionValue,
        double? typeWidthMeters,
        string liveTypeName,
        string requestedFunction,
        double requestedThicknessMeters,
        IReadOnlyList<MaterialLayerSpec> commandLayers,
        CoreBoundaryPlan? liveBoundary,
        StatedShellCounts stated,
        int? revitYear,
        CoreBoundaryPlan? lastWrittenBoundary)
    {
        // Without command layers or a live boundary there is no boundary to repair.
        if (commandLayers.Count == 0 || liveBoundary is not { } live)
        {
            return null;
        }

        CoreBoundaryPlan asBuilt = CoreBoundaryApplication.AsBuilt(commandLayers, stated, revitYear);
        // Only a Repair verdict continues. The Satisfies check afterwards passes null boundaries,
        // so the boundary being repaired cannot fail it, and no design type name, so named
        // adoption plays no part.
        if (CoreBoundaryApplication.DecideReuse(live, asBuilt, lastWrittenBoundary) != CoreBoundaryReuse.Repair)
        {
            return null;
        }

        // The type must serve the command on everything but the boundary being repaired.
        return Satisfies(typeFunctionValue, typeWidthMeters, liveTypeName, requestedFunction,
                requestedThicknessMeters, commandLayers, liveBoundary: null, stated, revitYear,
                lastWrittenBoundary: null)
            ? asBuilt
            : null;
    }

    /// <summary>
    /// High severity: the minted name is already taken by a type whose width or function differs.
    /// The thickness is shown in metres.
    /// </summary>
    public static InapplicableIntent MintedCollisionFinding(string sourceName, string mintedName,
        string requestedFunction, double requestedThicknessMeters) =>
        new(
            sourceName,
            "family_type",
            $"{mintedName} (width={requestedThicknessMeters} m, function={requestedFunction})",
            mintedName + " (existing type with different attributes)",
            "a type already carries the minted name with mismatched attributes",
            "high");

    /// <summary>
    /// Low severity: the named type is left in place rather than adopted without the design's layer
    /// breakdown.
    /// </summary>
    public static InapplicableIntent NamedTypeLayersDifferFinding(string sourceName, string namedType,
        int layerCount) =>
        new(
            sourceName,
            "family_type",
            $"{namedType} ({layerCount}-layer command)",
            namedType + " (existing type with other layers)",
            "the named type's layers are not the design's; adopting it would drop the layer breakdown",
            "low");
}
