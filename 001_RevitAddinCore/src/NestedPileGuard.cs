namespace RevitAddin.Core;

/// <summary>
/// Decides whether a pile command should be placed beside its cap, and records why it
/// was withheld when the cap's family already nests Structural Foundations sub-components.
/// </summary>
public static class NestedPileGuard
{
    /// <summary>
    /// Whether one pile command should create its Structural Foundation in the model:
    /// a pile with no named cap (<see cref="CreatePileCommand.CapSourceName"/> empty), or
    /// one whose cap nests no Structural Foundations sub-components.
    /// </summary>
    /// <param name="pile">The pile command being considered.</param>
    /// <param name="nestedFoundationCount">
    /// The number of Structural Foundations sub-components the cap's family already nests.
    /// </param>
    public static bool ShouldCreate(CreatePileCommand pile, int nestedFoundationCount)
    {
        // A negative count is not zero, so it withholds a pile with a named cap just as a positive
        // count does.
        ArgumentNullException.ThrowIfNull(pile);
        // Without a named cap the count is never consulted. With one, any nested foundation
        // withholds the pile.
        return pile.CapSourceName.Length == 0 || nestedFoundationCount == 0;
    }

    /// <summary>The record of a suppressed pile, naming the cap that already nests one and why the duplicate is withheld.</summary>
    /// <param name="pile">The pile command that was suppressed.</param>
    /// <param name="nestedFoundationCount">
    /// The number of Structural Foundations sub-components the cap's family already nests,
    /// quoted back in the record's warning.
    /// </param>
    public static InapplicableIntent NotCreated(CreatePileCommand pile, int nestedFoundationCount)
    {
        ArgumentNullException.ThrowIfNull(pile);
        // Authored names the DSL field that links the pile to its cap, and Observed carries that
        // field's value (the cap's source name).
        return new InapplicableIntent(
            pile.SourceName,
            Field: "cap_id",
            Requested: pile.CapSourceName,
            Actual: $"{nestedFoundationCount} Structural Foundations sub-component(s) nested in the cap's family",
            Reason: $"the pile cap '{pile.CapSourceName}' is a family that already nests {nestedFoundationCount} " +
                     "Structural Foundations sub-component(s) (stock pile cap families nest their piles that way), " +
                     "so Lanlafen AI does not place this pile beside it (it would stand twice). The DSL and IFC still " +
                     "carry the pile; to model the piles separately, use a pile cap family without nested foundations.");
    }
}
