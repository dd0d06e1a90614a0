namespace RevitAddin.Core;

/// <summary>
/// What <see cref="SymbolMintDecision.Decide"/> decided to do about one placement request against
/// one inventoried catalog. The caller owns every impure step and carries out the decision.
/// </summary>
/// <param name="Action">
/// The decision itself. The options are: reuse an existing sufficient type, mint a new one, or
/// substitute the chosen closest type without touching its name.
/// </param>
/// <param name="Base">
/// The inventory row the decision acts on. For <see cref="SymbolAction.PlaceExisting"/> and
/// <see cref="SymbolAction.Substitute"/>, this is the type to use. For
/// <see cref="SymbolAction.Mint"/>, this is the type the new one is duplicated from.
/// </param>
/// <param name="MintedName">
/// For <see cref="SymbolAction.Mint"/>, the display name of the new type. For every other action,
/// this is <c>Base.Name</c>.
/// </param>
/// <param name="Writes">The parameter writes the new type needs. Empty for every action except Mint.</param>
/// <param name="ISection">The requested I/C-section for a mint; otherwise <see langword="null"/>.</param>
public sealed record SymbolPlan(
    SymbolAction Action,
    OpeningSymbolInfo Base,
    string MintedName,
    IReadOnlyList<SymbolParamWrite> Writes,
    ISectionDimensions? ISection = null);

/// <summary>
/// The pure decision between reusing, substituting and minting a type. Nothing here touches the
/// Revit API. The input is an already-ranked candidate list (<see cref="OpeningSymbolInspector.Rank"/>).
/// </summary>
public static class SymbolMintDecision
{
    /// <summary>
    /// Walks <paramref name="ranked"/> in its given order. It returns
    /// <see cref="SymbolAction.PlaceExisting"/> for the first candidate that needs no parameter
    /// writes to satisfy every requested dimension.
    /// <para>
    /// If no candidate qualifies, the result is <see cref="SymbolAction.Mint"/> based on the first
    /// ranked candidate. It is <see cref="SymbolAction.Substitute"/> instead when
    /// <paramref name="mintAllowed"/> is <see langword="false"/>, or when the minted name would
    /// merely spell the base name again.
    /// </para>
    /// <para>
    /// An empty ranking returns <see langword="null"/>, never a <see cref="SymbolPlan"/>.
    /// </para>
    /// </summary>
    /// <param name="requestedWidthM">The caller's requested width, in meters.</param>
    /// <param name="requestedHeightM">The caller's requested height, in meters.</param>
    /// <param name="ranked">The ranked candidates for the target category.</param>
    /// <param name="mintAllowed">Whether the caller allows a new type to be duplicated.</param>
    /// <param name="requestedOperation">
    /// Optional operation that goes into the minted name. When blank, that part of the name is left off.
    /// </param>
    /// <param name="requestedISection">
    /// Optional I/C-section request. It is compared against each candidate's section and is used in
    /// the minted name.
    /// </param>
    public static SymbolPlan? Decide(
        double requestedWidthM,
        double requestedHeightM,
        IReadOnlyList<OpeningSymbolInfo> ranked,
        bool mintAllowed,
        string requestedOperation = "",
        ISectionDimensions? requestedISection = null,
        bool inches = false,
        double? requestedDepthM = null)
    {
        // A null ranking throws; only an empty ranking yields null.
        ArgumentNullException.ThrowIfNull(ranked);

        double secondSuffix = SymbolTypeMint.SecondSuffixMeters(requestedHeightM, requestedDepthM);
        double thirdSuffix = SymbolTypeMint.ThirdSuffixMeters(
            requestedHeightM,
            requestedDepthM);

        if (ranked.Count == 0)
        {
            return null;  // Empty catalog — never a SymbolPlan.
        }

        // Check every candidate in order before substituting or minting. A later candidate may
        // already carry the requested size even when the first one doesn't.
        foreach (OpeningSymbolInfo candidate in ranked)
        {
            // Zero writes means no requested dimension or section differs from this candidate. The
            // earliest such candidate wins, so the ranking order breaks ties.
            if (SatisfiedWrites(candidate).Count == 0)
            {
                return new SymbolPlan(
                    SymbolAction.PlaceExisting,
                    candidate,
                    candidate.Name,
                    Array.Empty<SymbolParamWrite>());
            }
        }

        // Past the loop every candidate needs at least one write, and the top-ranked one becomes
        // the base.
        OpeningSymbolInfo base_ = ranked[0];
        // Substitute plans no writes, so the placed type keeps its own size even though it differs
        // from the request.
        if (!mintAllowed)
        {
            return new SymbolPlan(
                SymbolAction.Substitute,
                base_,
                base_.Name, // Substitute keeps the chosen type name.
                Array.Empty<SymbolParamWrite>());
        }

        // The name is built before the spelling check, but it is only used when a Mint is
        // returned.
        var mintedName = SymbolTypeMint.MintTypeName(
            base_.Name,
            requestedWidthM,
            secondSuffix,
            requestedOperation,
            requestedISection,
            inches,
            thirdSuffix);
        // When this check holds, no new type is minted. The base is used as-is with no writes, the
        // same as the no-mint path.
        if (SymbolTypeMint.IsEitherSpelling(base_.Name, base_.Name, requestedWidthM, secondSuffix, requestedOperation, requestedISection, thirdSuffix))
        {
            return new SymbolPlan(
                SymbolAction.Substitute,
                base_,
                base_.Name,
                Array.Empty<SymbolParamWrite>());
        }

        // Writes is never empty here: base_ failed the zero-write check in the loop, and Plan is
        // pure for the same inputs. Only a Mint carries the requested section.
        return new SymbolPlan(
            SymbolAction.Mint,
            base_,
            mintedName,
            SatisfiedWrites(base_),
            requestedISection);

        // The writes needed to bring a candidate up to the requested width, height, depth and section.
        IReadOnlyList<SymbolParamWrite> SatisfiedWrites(OpeningSymbolInfo candidate) =>
            SymbolParamPlan.Plan(
                requestedWidthM: requestedWidthM,
                requestedHeightM: requestedHeightM,
                currentWidthM: candidate.WidthMeters,
                currentHeightM: candidate.HeightMeters,
                requestedISection: requestedISection,
                currentISection: candidate.ISection,
                requestedDepthM: requestedDepthM,
                currentDepthM: candidate.DepthMeters);
    }
}
