namespace RevitAddin.Core;

/// <summary>
/// A structural or view-detail symbol the resolver did NOT place at the specified dimension pair because no
/// single type in its section store covered that pair — and could not be MINTED to.
///
/// Carried across the mapper → post-apply pass boundary: a substitution recorded while
/// staging a symbol's writes must be recorded at APPLY TIME, when the instance is
/// actually placed (<see cref="StructuralSubstitutionFindings.Report"/>) — recording it at staging would
/// replay it on every pass after observation skips, and could clear a genuine failure
/// once a later pass bound the symbol cleanly.
/// </summary>
/// <param name="PlacedWidthMeters">Width carried by the placed type.</param>
/// <param name="PlacedHeightMeters">Height carried by the placed type.</param>
/// <param name="RequestedWidthMeters">Width authored for the detail.</param>
/// <param name="RequestedHeightMeters">Height authored for the detail.</param>
/// <param name="Cause">Why the exact pair was unavailable.</param>
/// <param name="PlacedDepthMeters">Depth carried by the placed type, when it has one.</param>
/// <param name="RequestedDepthMeters">Depth authored for the detail, when it has one.</param>
public readonly record struct SymbolSizeSubstitution(
    string FamilyName,
    string TypeName,
    double? PlacedWidthMeters,
    double? PlacedHeightMeters,
    double RequestedWidthMeters,
    double RequestedHeightMeters,
    SymbolSizeSubstitutionCause Cause,
    ISectionDimensions? RequestedISection = null,
    ISectionDimensions? PlacedISection = null,
    double? PlacedDepthMeters = null,
    double? RequestedDepthMeters = null);

/// <summary>
/// Turns a <see cref="SymbolSizeSubstitution"/> into the <see cref="InapplicableIntent"/>
/// the CLI's summary promotes to a user-facing banner note — carrying BOTH the authored
/// and the placed size, and an actionable next step (which type to load, or family,
/// would have honoured the authored pair — or, on a mint failure, why it could not).
/// </summary>
public static class StructuralSubstitutionFindings
{
    /// <summary>
    /// Reported on EVERY applied section: a custom-I bind — Lanlafen AI resized the I geometry
    /// in place, so Revit's own analysis properties (catalog area/Ix/moduli) may still
    /// reflect the BASE type — gets a low-confidence verification notice; any other
    /// section is reported clean. Unlike <see cref="AfterPlacement"/> this is not a
    /// substitution (the authored geometry WAS delivered) but a verification notice.
    /// </summary>
    public static void ReportAnalysis(IInapplicableIntentSink? sink, string sourceName, bool customISection)
    {
        // Every applied section reports under "section_analysis", so a clean section still
        // produces an entry of that kind.
        if (!customISection)
        {
            sink?.ReportClean(sourceName, "section_analysis");
            return;
        }

        // With a null sink, nothing is reported in either branch.
        sink?.Report(new InapplicableIntent(
            Element: sourceName,
            Field: "section_analysis",
            Requested: "verified engineering properties for the custom I-section",
            Actual: "native catalog analysis properties inherited from the base type",
            Reason: "Lanlafen AI resized the I-section geometry. Revit's catalog area, inertia, section moduli and other analysis properties may retain the base type's values. Verify these properties and material specifications before using this custom type for structural analysis or fabrication.",
            Severity: "low"));
    }

    /// <summary>
    /// The substitution to report after placement: a substitution decided at resolve time
    /// wins; otherwise a degraded mint source, when present, is reported as a failed mint
    /// at its own size; otherwise nothing.
    /// </summary>
    public static SymbolSizeSubstitution? AfterPlacement(
        SymbolSizeSubstitution? decidedAtResolve,
        OpeningSymbolInfo? degradedMintSource,
        double requestedWidthMeters,
        double requestedHeightMeters,
        ISectionDimensions? requestedISection = null,
        double? requestedDepthMeters = null)
    {
        // A substitution DECIDED at resolve wins over this apply's mint fallback:
        // a size-write that failed on a human's corrected type is the better finding,
        // and the type then carries no writes of its own — so mint-fallback detection
        // (which reads those) cannot see it.
        if (decidedAtResolve is { } decided)
        {
            // The resolve-time finding is returned as is. The degraded mint source is ignored even
            // when present.
            return decided;
        }

        var failedMint = degradedMintSource;
        // With no degraded source there is nothing to report. Otherwise placed width, height,
        // depth and I-section come from the source type, and the requested values come from the
        // caller.
        return failedMint is null
            ? null
            : new SymbolSizeSubstitution(
                failedMint.FamilyName,
                failedMint.Name,
                failedMint.WidthMeters,
                failedMint.HeightMeters,
                requestedWidthMeters,
                requestedHeightMeters,
                SymbolSizeSubstitutionCause.MintFailed,
                requestedISection,
                failedMint.ISection,
                failedMint.DepthMeters,
                requestedDepthMeters);
    }

    public static void Report(
        IInapplicableIntentSink? sink,
        SymbolSizeSubstitution? substitution,
        string sourceName,
        string kindNoun)
    {
        // A null sink gets neither the finding nor the clean report.
        if (sink is null)
        {
            return;
        }

        if (substitution is { } found)
        {
            sink.Report(Intent(sourceName, kindNoun, found));
        }
        else
        {
            // Clean is reported under the same kind, "family_type_size", that Intent emits.
            sink.ReportClean(sourceName, "family_type_size");
        }
    }

    public static InapplicableIntent Intent(
        string sourceName,
        string kindNoun,
        in SymbolSizeSubstitution substitution)
    {
        // A requested depth with a zero or negative height marks a plan-sized element. For
        // example, width 0.9 m, height 0 and depth 0.6 m is worded as width × depth rather than as
        // a cross-section.
        if (substitution.RequestedDepthMeters is { } requestedDepth
            && substitution.RequestedHeightMeters <= 0)
        {
            return PlanSizeIntent(sourceName, kindNoun, in substitution, requestedDepth);
        }

        var placedName = $"{substitution.FamilyName}:{substitution.TypeName}";
        // Depth is appended to the authored text only when one was requested.
        var authored = DimensionText.WithDepth(
            DimensionText.Authored(substitution.RequestedWidthMeters, substitution.RequestedHeightMeters),
            substitution.RequestedDepthMeters);
        if (substitution.RequestedISection is { } requestedISection)
        {
            // The I-section suffix is appended to the authored size in millimetres, so the
            // suggested type to load names the full profile.
            authored += $", {requestedISection.MintSuffix} mm";
        }
        string reason;
        switch (substitution.Cause)
        {
            // MintUnavailable and HumanEditWins have their own wording. Every other cause,
            // including MintFailed, falls to the default.
            case SymbolSizeSubstitutionCause.MintUnavailable:
                reason = $"the {kindNoun} type '{placedName}' does not expose writable cross-section "
                    + $"parameters for the requested profile, so Lanlafen AI could not size a duplicate to "
                    + $"the design and placed the type as it stands. Load a {kindNoun} type at {authored} "
                    + "(or add that size to the family's type catalog) and re-apply for an exact section.";
                break;
            case SymbolSizeSubstitutionCause.HumanEditWins:
                reason = $"'{placedName}' is a type Lanlafen AI minted for this section and a human then "
                    + "corrected in Revit; the human's edit stands and Lanlafen AI placed it unchanged rather "
                    + "than reverting it. Update the DSL cross-section to the corrected dimensions, or "
                    + "rename that Revit type so Lanlafen AI mints a fresh one at the authored size.";
                break;
            default:
                reason = $"Lanlafen AI decided to size a duplicate of '{placedName}' to the design, but the "
                    + "duplicate could not be completed on this document (the add-in log carries the Revit "
                    + $"error), so the {kindNoun} was placed at the type's own section. Re-apply to retry; "
                    + $"if it keeps failing, the family cannot be duplicated here — load a {kindNoun} type "
                    + $"at {authored} instead.";
                break;
        }

        // The placed size wording depends on whether anything was measured. When nothing was, the
        // measured text goes in parentheses after the name instead of following "at".
        var placed = DimensionText.NothingMeasured(substitution.PlacedWidthMeters, substitution.PlacedHeightMeters)
            ? $"'{placedName}' (placed section; "
                + $"{DimensionText.Measured(substitution.PlacedWidthMeters, substitution.PlacedHeightMeters)})"
            : $"'{placedName}' at "
                + $"{DimensionText.Measured(substitution.PlacedWidthMeters, substitution.PlacedHeightMeters)} (placed section)";
        // A lifted comparison with a null requested depth is false, so depth is shown only when a
        // positive depth was requested. A missing placed depth is then rendered as 0.
        if (substitution.RequestedDepthMeters > 0)
        {
            placed = DimensionText.WithDepth(placed, substitution.PlacedDepthMeters ?? 0);
        }

        // Placed I-section facts are mentioned only when the request had an I-section. Otherwise
        // the placed type's I-section is not shown.
        if (substitution.RequestedISection is not null)
        {
            if (substitution.PlacedISection is { } placedISection)
            {
                placed += $"; {placedISection.MintSuffix} mm";
            }
            else
            {
                placed += "; I-section dimensions unavailable";
            }
        }

        return new InapplicableIntent(
            Element: sourceName,
            Field: "family_type_size",
            Requested: $"a {kindNoun} section {authored}",
            Actual: placed,
            Reason: reason,
            Severity: "low");
    }

    private static InapplicableIntent PlanSizeIntent(
        string sourceName,
        string kindNoun,
        in SymbolSizeSubstitution substitution,
        double requestedDepthMeters)
    {
        var placedName = $"{substitution.FamilyName}:{substitution.TypeName}";
        // Plan wording pairs width with depth. The requested height is not used here.
        var authored = DimensionText.AuthoredPlan(substitution.RequestedWidthMeters, requestedDepthMeters);
        var measured = DimensionText.MeasuredPlan(substitution.PlacedWidthMeters, substitution.PlacedDepthMeters);
        string reason;
        switch (substitution.Cause)
        {
            case SymbolSizeSubstitutionCause.MintUnavailable:
                reason = $"the {kindNoun} type '{placedName}' does not expose writable Width and Depth type parameters, so "
                    + "Lanlafen AI could not size a duplicate to the design and placed the type as it stands. "
                    + $"Load a {kindNoun} type at {authored} (or a family whose Width and Depth are type "
                    + "parameters) and re-apply for an exact size.";
                break;
            case SymbolSizeSubstitutionCause.HumanEditWins:
                reason = $"'{placedName}' is a type Lanlafen AI minted for this size and a human then "
                    + "corrected in Revit; the human's edit stands and Lanlafen AI placed it unchanged rather "
                    + "than reverting it. Update the DSL width and depth to the corrected dimensions, or "
                    + "rename that Revit type so Lanlafen AI mints a fresh one at the authored size.";
                break;
            // As in Intent, any cause other than the two named ones gets the failed-duplicate
            // wording.
            default:
                reason = $"Lanlafen AI decided to size a duplicate of '{placedName}' to the design, but the "
                    + "duplicate could not be completed on this document (the add-in log carries the Revit "
                    + $"error), so the {kindNoun} was placed at the type's own size. Re-apply to retry; "
                    + $"if it keeps failing, the family cannot be duplicated here — load a {kindNoun} type "
                    + $"at {authored} instead.";
                break;
        }

        return new InapplicableIntent(
            Element: sourceName,
            Field: "family_type_size",
            Requested: $"a {kindNoun} sized {authored}",
            Actual: $"'{placedName}' ({measured}; placed size)",
            Reason: reason,
            Severity: "low");
    }
}
