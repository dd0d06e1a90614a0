namespace RevitAddin.Core;

/// <summary>
/// The domain side of holding one <c>CreatePileCommand</c>: the result of
/// <c>PileCreateGate.Hold</c>. A pure value, so the gate outcomes are decided where they are
/// tested, not in Revit.
/// </summary>
/// <param name="Wait">The <c>CreateResult</c> the held command reports.</param>
/// <param name="Finding">The stated finding to report beside the code, or <c>null</c>.</param>
public sealed record PileHold(CreateResult Wait, InapplicableIntent? Finding);

/// <summary>
/// The decision of whether a <c>CreatePileCommand</c> is held back from the Revit bus.
/// </summary>
public static class PileCreateGate
{
    /// <summary>
    /// The conditions under which a pile is declined - returning <c>null</c> for a pile that
    /// may be created.
    /// </summary>
    /// <remarks>
    /// A named cap that is not bound defers the pile; a cap that Revit holds as something other
    /// than a foundation family instance holds it for an authored value; a placed cap whose
    /// nested-pile guard declines holds it for user input. A pile that names neither a family
    /// nor a type is held for an authored value rather than created without one.
    /// </remarks>
    public static PileHold? Hold(CreatePileCommand pile, PileCapReading cap, int nestedFoundationCount)
    {
        ArgumentNullException.ThrowIfNull(pile);

        // The cap readings matter only when a cap name is given; with an empty name the pile goes
        // straight to the family and type check.
        if (pile.CapSourceName.Length > 0)
        {
            switch (cap)
            {
                // An unbound cap defers without a finding.
                case PileCapReading.NotBound:
                    return new PileHold(CreateResult.Deferred, null);
                // Revit resolved this id but holds the element as a non-foundation family
                // instance (a strip footing is a wall foundation).
                case PileCapReading.NotAFamilyInstance:
                    return new PileHold(
                        CreateResult.DeferredNeedsAuthoredValue,
                        CapIsNoFoundationFamily(pile));
                // Other readings, and a placed cap whose guard allows creation, fall through to
                // the family and type check below.
                case PileCapReading.Placed when !NestedPileGuard.ShouldCreate(pile, nestedFoundationCount):
                    return new PileHold(
                        CreateResult.DeferredNeedsUserInput,
                        NestedPileGuard.NotCreated(pile, nestedFoundationCount));
            }
        }

        // A pile with neither a family nor a type name would be created typeless and
        // family-less, so it is held for an authored value.
        if (!pile.Family.IsEmpty || !pile.TypeName.IsEmpty)
            return null;

        // Reached only when both Family and TypeName are empty.
        return new PileHold(CreateResult.DeferredNeedsAuthoredValue,
            new InapplicableIntent(pile.SourceName, "family_type", "(no pile family named)",
                "(no pile placed)",
                "this pile names no pile family, so Lanlafen AI cannot place it in Revit; name a "
                    + "loaded Structural Foundations pile family (family and type_name) and "
                    + "re-apply. The DSL and IFC still carry the pile."));
    }

    // The decline the NotAFamilyInstance case holds: the element is not a Structural
    // Foundations family instance, so the pile cannot be placed under it.
    private static InapplicableIntent CapIsNoFoundationFamily(CreatePileCommand pile)
    {
        // Called only from the NotAFamilyInstance case, so CapSourceName is never empty here.
        return new InapplicableIntent(pile.SourceName, "cap_id", pile.CapSourceName,
            "(not a Structural Foundations family instance)",
            $"cap_id names '{pile.CapSourceName}', which Revit holds as an element that is "
                + "not a Structural Foundations family instance (a strip footing is a wall "
                + "foundation), so the pile is not placed under it; name a pad or pile cap as "
                + "its cap_id. The DSL and IFC still carry the pile.");
    }
}
