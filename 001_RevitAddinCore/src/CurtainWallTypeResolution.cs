namespace RevitAddin.Core;

/// <summary>Which curtain type one build edit resolves to, and under what name, from what the
/// DSL alone can see. The composed-assembly analogue of <c>WallTypeResolution</c>.</summary>
public static class CurtainWallTypeResolution {
    /// <summary>The suffix an empty-panels build's type carries.</summary>
    public const string EmptyPanelsSuffix = " (empty panels)";

    /// <summary>The type name the DSL names: the command's own type name, or one minted from its
    /// source name. A straight wall's name follows whether it carries grid overrides; a curved
    /// wall's name carries an explicit grid.</summary>
    public static string DslTypeName(CreateCurtainWallCommand command) {
        // A null command throws here, before any of its fields are read.
        ArgumentNullException.ThrowIfNull(command);
        // A command with no type name gets one minted from a fixed prefix and its source name,
        // sanitized.
        var baseName = command.TypeName.IsEmpty
            ? RevitNameSanitizer.Sanitize("Lanlafen AI Curtain " + command.SourceName)
            : command.TypeName.Value;
        // A straight wall's name depends only on whether grid overrides exist. A curved wall
        // always takes the explicit-grid suffix.
        if (!command.LocationCurveIsCurved)
            return CurtainGridPlan.TypeNameFor(baseName, command.GridOverrides is not null);
        return RevitNameSanitizer.Sanitize(baseName + " Explicit Grid");
    }

    /// <summary>The name a variant mints: the DSL name, minted for the requested function when it
    /// maps to one, then the empty-panels, framing and grid suffixes, then
    /// <see cref="RevitNameSanitizer.Sanitize"/>.</summary>
    public static string VariantName(string dslTypeName, string requestedFunction, bool emptyPanels = false, string framingSuffix = "", string gridSuffix = "") {
        // Only a function that maps gets minted into the name. An unmapped one leaves the DSL name
        // as it is.
        var name = WallFunctionResolution.TryMapFunction(requestedFunction) is null
            ? dslTypeName
            : WallTypeResolution.MintTypeName(dslTypeName, 0.0, requestedFunction, string.Empty, false);
        // The suffixes go in a fixed order (empty panels, then framing, then grid), and the whole
        // name is sanitized once at the end.
        return RevitNameSanitizer.Sanitize((emptyPanels ? name + EmptyPanelsSuffix : name) + framingSuffix + gridSuffix);
    }

    /// <summary>The plan for <paramref name="dslTypeName"/> when the build asks for no empty
    /// panels, framing or grid suffix.</summary>
    public static CurtainTypePlan Plan(string dslTypeName, int? namedTypeFunctionValue, string requestedFunction) =>
        Plan(dslTypeName, namedTypeFunctionValue, namedTypeHasEmptyPanels: false, requestedFunction,
            emptyPanels: false, namedTypeHoldsFraming: true);

    /// <summary>The plan for one build edit. With nothing to stamp the DSL name stays as it is;
    /// a type not yet in the catalog is stamped under that name; a named type that already holds
    /// everything asked for is reused; otherwise a variant is named with the suffixes the named
    /// type lacks.</summary>
    public static CurtainTypePlan Plan(
        string dslTypeName, int? namedTypeFunctionValue, bool namedTypeHasEmptyPanels,
        string requestedFunction, bool emptyPanels, bool namedTypeHoldsFraming = true,
        string framingSuffix = "", bool namedTypeHoldsGrid = true, string gridSuffix = "") {
        var function = WallFunctionResolution.TryMapFunction(requestedFunction);
        // With nothing to stamp, the named type is used under the DSL name and no function is
        // stamped.
        if (function is null && !emptyPanels && framingSuffix.Length == 0 && gridSuffix.Length == 0)
            return new CurtainTypePlan(dslTypeName, null);
        // A null function value means the named type is not in the catalog yet, so it is stamped
        // under the DSL name rather than given a variant.
        if (namedTypeFunctionValue is null)
            return new CurtainTypePlan(dslTypeName, function, emptyPanels);
        // A request with no mapped function accepts whatever function the named type already has.
        var functionMatches = function is null || namedTypeFunctionValue.Value == function.Value;
        var panelsMatch = !emptyPanels | namedTypeHasEmptyPanels;
        var framingMatches = framingSuffix.Length == 0 | namedTypeHoldsFraming;
        var gridMatches = gridSuffix.Length == 0 | namedTypeHoldsGrid;
        // A reused type gets a null function so it is not stamped again.
        if (functionMatches && panelsMatch && framingMatches && gridMatches)
            return new CurtainTypePlan(dslTypeName, null);
        // Only the suffixes the named type lacks go into the name. For example, "Wall A" with
        // empty panels missing becomes "Wall A (empty panels)".
        return new CurtainTypePlan(VariantName(dslTypeName, requestedFunction, emptyPanels,
            framingMatches ? string.Empty : framingSuffix,
            gridMatches ? string.Empty : gridSuffix), function, emptyPanels);
    }
}
