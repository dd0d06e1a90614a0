namespace RevitAddin.Core;

/// <summary>Proves a native symbol's measured section against the authored
/// section, and builds the findings raised when it cannot be proven.
/// </summary>
public static class StructuralSectionProof {
    /// <summary>
    /// One millimetre. A request of 0.300 accepts 0.3009 but not 0.302.
    /// </summary>
    private const double ToleranceMeters = 0.001;

    /// <summary>The field under which a section size finding is reported.</summary>
    public const string SizeField = "family_type_size";

    /// <summary>
    /// Both dimensions must pass. Width is not swapped with depth.
    /// </summary>
    public static bool Matches(
        double requestedWidth, double requestedDepth,
        double actualWidth, double actualDepth) =>
        MatchesDimension(requestedWidth, actualWidth)
        && MatchesDimension(requestedDepth, actualDepth);

    /// <summary>
    /// A requested value of zero or less leaves that dimension unconstrained. Otherwise the actual
    /// value must be finite, positive and within tolerance.
    /// </summary>
    private static bool MatchesDimension(double requested, double actual) =>
        requested <= 0
        || (double.IsFinite(actual) && actual > 0
            && Math.Abs(requested - actual) <= ToleranceMeters);

    /// <summary>Without a requested I-section, the symbol's envelope must need
    /// no parameter writes (and the symbol must be rectangular when a
    /// rectangle is requested); with one, the symbol must measure an
    /// I-section that needs no writes.</summary>
    public static bool MatchesFraming(
        LiveSymbol actual, double width, double depth,
        ISectionDimensions? section, bool rectangle) {
        // If a rectangle is required and the symbol is not rectangular, this fails without
        // planning. An empty plan means no parameter writes are needed.
        if (section is null)
            return !rectangle || actual.IsRectangularSection
                ? SymbolParamPlan.Plan(width, depth,
                        actual.WidthMeters, actual.HeightMeters)
                    .Count == 0
                : false;
        // A symbol with no measured I-section never matches a requested one.
        return actual.ISection is { } measured
            && SymbolParamPlan.Plan(width, depth, measured.WidthMeters,
                measured.DepthMeters, section, measured).Count == 0;
    }

    /// <summary>The finding raised when a framing member's section could not
    /// be proven.</summary>
    public static InapplicableIntent? FramingRefusal(
        string sourceName, FramingDesign design, string field) =>
        new(sourceName, field,
            $"{DimensionText.Authored(design.WidthMeters, design.DepthMeters)} " +
                $"{design.ISection?.MintSuffix ?? "rectangular section"}",
            "no verified native section",
            "Revit could not prove the requested member section. Load a structural framing family with a " +
                "matching or writable profile, then reapply.",
            "high");

    /// <summary>
    /// Null when no profile was requested or the native I-section needs no writes. This is reported
    /// as low, unlike the high section refusals.
    /// </summary>
    public static InapplicableIntent? ProfileFinding(
        string sourceName, ISectionDimensions? requested,
        OpeningSymbolInfo actual) =>
        requested is not { } r
        || r.WritesAgainst(actual.ISection).Count == 0
            ? null
            : new InapplicableIntent(sourceName, "family_type_profile",
                $"{r.MintSuffix} mm",
                $"'{actual.FamilyName}:{actual.Name}' native profile parameters: {(actual.ISection is { } native ? native.MintSuffix + " mm" : "unavailable")}",
                "The native I-section parameters do not verify the requested web, flange and fillet dimensions. A matching outer section does not establish profile fidelity. Existing native types and human edits are preserved. Load a matching profile or update the design to the native profile after review.",
                "low");

    /// <summary>The finding raised for an untyped support whose authored
    /// I-section the native symbol does not already satisfy; null when the
    /// support names a family or type, no I-section was requested, or the
    /// measured I-section needs no writes or is a prior mint.
    /// </summary>
    public static InapplicableIntent? UntypedISectionRefusal(
        string sourceName, RevitName family, RevitName type,
        ISectionDimensions? requested, OpeningSymbolInfo? actual,
        string field) {
        // A named family or type returns null here, so only untyped supports are checked.
        if (requested is null || !family.IsEmpty || !type.IsEmpty)
            return null;
        var request = new StructuralSectionRequest(
            requested.WidthMeters, requested.DepthMeters, requested,
            Rectangle: false, Material: null);
        // A null symbol, or one without a measured I-section, falls through to the refusal.
        if (actual?.ISection is not null
            && (StructuralSectionSelection.ResizeWrites(request, actual)
                    .Count == 0
                || StructuralSectionSelection.IsPriorMint(request, actual)))
            return null;
        return new(sourceName, field,
            $"{DimensionText.Authored(requested.WidthMeters, requested.DepthMeters)} " +
                requested.MintSuffix,
            "no verified native I-section",
            "Revit could not prove the requested I-section. Load a structural family with a matching or " +
            "writable I-section, then reapply.",
            "high");
    }

    /// <summary>
    /// Always returns a finding. If either measured value is not positive, it reports the section
    /// as unavailable rather than printing it.
    /// </summary>
    public static InapplicableIntent Refusal(
        string sourceName, double width, double depth,
        double actualWidth, double actualDepth,
        string field = SizeField) =>
        new(sourceName, field, DimensionText.Authored(width, depth),
            actualWidth > 0 && actualDepth > 0
                ? DimensionText.Authored(actualWidth, actualDepth)
                : "native solid section unavailable",
            "The native column's measured section does not prove the authored dimensions. The change was refused; load a column family with the required geometry or writable section parameters, then re-apply. Existing elements and human edits are preserved.",
            "high");
}
