namespace RevitAddin.Core;

/// <summary>
/// One loaded structural symbol offered to <see cref="StructuralSectionSelection.Pick"/>.
/// </summary>
/// <param name="Symbol">The catalog entry itself.</param>
/// <param name="Material">The symbol's material class, matched against the request's
/// material when the request names one.</param>
/// <param name="Rectangle">Whether the symbol is a rectangular section. A rectangular
/// request only accepts rectangular candidates; <c>Compatible(...)</c> applies the rule
/// when one candidate is tested.</param>
public sealed record StructuralSectionCandidate(OpeningSymbolInfo Symbol, StructuralMaterialClass? Material, bool Rectangle);

/// <summary>
/// Pure picking rule over the symbols a structural family exposes — split out so the
/// ranking is unit-tested without a Revit document.
/// </summary>
public static class StructuralSectionSelection
{
    /// <summary>
    /// Best compatible candidate for <paramref name="request"/>, in enumeration order:
    ///
    /// 1. a symbol the binder itself minted for THIS profile + DIMENSION pair (read from
    ///    the type's <see cref="SymbolTypeMint"/> derivative stamp — never its name); the
    ///    first such symbol is returned at once, regardless of its current parameter values
    /// 2. otherwise the first exact-size symbol (<see cref="ResizeWrites"/> is empty)
    /// 3. otherwise the first mintable symbol seen before any exact-size one — not itself
    ///    minted by the binder, and accepted by <paramref name="canMint"/>, which dry-runs
    ///    the mint's write plan
    /// 4. otherwise null.
    /// </summary>
    public static StructuralSectionCandidate? Pick(
        StructuralSectionRequest request,
        IEnumerable<StructuralSectionCandidate> candidates,
        System.Func<StructuralSectionCandidate, IReadOnlyList<SymbolParamWrite>, bool> canMint)
    {
        // Tracks only the first exact-size candidate. An exact-size symbol always beats a mintable
        // one, even one seen earlier.
        StructuralSectionCandidate? firstSizeCorrect = null;
        // Set only while no exact-size candidate has been seen yet, so at most one mint is ever
        // planned.
        StructuralSectionCandidate? firstMintable = null;

        foreach (var candidate in candidates)
        {
            if (!Compatible(request, candidate))
            {
                continue;
            }

            var symbol = candidate.Symbol;

            // Checked before any size test, so a prior mint is returned even if its current
            // parameters no longer match the request.
            if (IsPriorMint(request, symbol))
            {
                return candidate;
            }

            var writes = ResizeWrites(request, symbol);
            // No sizing writes means the symbol already carries the authored width, depth and
            // I-section dimensions.
            if (writes.Count == 0)
            {
                firstSizeCorrect ??= candidate;
                // Exact-size candidates never become mint sources.
                continue;
            }

            // The canMint dry run comes last, so it only runs for a compatible, non-binder-minted
            // symbol while nothing better has been found. Once one succeeds, no further dry runs
            // happen.
            if (firstSizeCorrect is null
                && firstMintable is null
                && !symbol.MintedByFennoRa
                && canMint(candidate, writes))
            {
                firstMintable = candidate;
            }
        }

        // A later exact-size candidate overrides an earlier mintable one.
        if (firstSizeCorrect is not null)
        {
            return firstSizeCorrect;
        }

        if (firstMintable is not null)
        {
            return firstMintable;
        }

        return null;
    }

    /// <summary>
    /// A symbol the binder itself minted for this section, at this dimension pair and
    /// I-section dimensions, as recorded by <see cref="SymbolTypeMint"/>.
    /// </summary>
    internal static bool IsPriorMint(StructuralSectionRequest request, OpeningSymbolInfo symbol)
        => SymbolTypeMint.IsMintedDerivativeOf(
            symbol,
            symbol,
            request.WidthMeters,
            request.DepthMeters,
            "",
            request.ISection);

    /// <summary>
    /// The sizing writes the request's authored width/depth pair (and I-section
    /// dimensions) imply for this symbol, planned by <see cref="SymbolParamPlan"/>.
    /// EMPTY when the symbol already carries the authored size.
    /// </summary>
    public static IReadOnlyList<SymbolParamWrite> ResizeWrites(
        StructuralSectionRequest request,
        OpeningSymbolInfo symbol)
        => SymbolParamPlan.Plan(
            request.WidthMeters,
            request.DepthMeters,
            symbol.WidthMeters,
            symbol.HeightMeters,
            request.ISection, symbol.ISection);

    private static bool Compatible(StructuralSectionRequest request, StructuralSectionCandidate candidate)
    {
        // Material is filtered only when the request names one. A candidate with no material class
        // then fails, because null never equals a value.
        if (request.Material is { } material && candidate.Material != material)
        {
            return false;
        }

        // An I-section request only matches a symbol that carries I-section dimensions.
        if (request.ISection is not null && candidate.Symbol.ISection is null)
        {
            return false;
        }

        // A non-rectangular request accepts any shape. A rectangular request accepts only
        // rectangular candidates.
        return !request.Rectangle || candidate.Rectangle;
    }
}
