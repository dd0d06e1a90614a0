namespace RevitAddin.Core;

/// <summary>
/// The plain-language statement of an operation the mass-delete breaker is holding for an answer — or
/// refusing because the person said no — so the reason Revit changed nothing travels the same road as
/// every other "I could not do that" the plugin sends back (ADR 0069's rules, ADR 0072's channel).
/// </summary>
/// <remarks>
/// The <see cref="MassDeleteHold"/> is the machine's version of the same refusal: the hash-keyed record
/// the forward handler consults so an unanswered operation stays parked across every reconcile, and a
/// declined one stays shut until the design itself changes. This is that record's telling-off face — it
/// is what lets the operation park answer a forward push carrying it and lets the next reconcile report
/// the held element, instead of either one speaking for the other.
/// </remarks>
public static class MassDeleteInapplicableIntent
{
    /// <summary>
    /// The pin the inapplicable intent carries.
    /// </summary>
    /// <remarks>
    /// Anchoring it to <see cref="Field"/> lets the answer recorded against this very statement build its
    /// push action: the breaker keeps no operation to replay, so the primitive has to travel with the
    /// problem (ADR 0069, decision 2).
    /// </remarks>
    public const string Element = "forward-sync";

    /// <summary>
    /// The intent field — the one key the push availability and the operation-park answer resolver
    /// share in name, so the confirmation's means side answers this very intent.
    /// </summary>
    public const string Field = "mass_delete";

    /// <summary>The statement for an operation awaiting an answer.</summary>
    public static InapplicableIntent Parked(int deletes, int boundCount) => new(
        Element,
        Field,
        $"remove {CountPhrase.Of(deletes, "element")} from Revit",
        $"Revit is waiting for a person to confirm removing {deletes} of the " +
        $"{CountPhrase.Of(boundCount, "element")} Lanlafen AI placed — the design dropped more than half " +
        "of them at once.",
        "A delete this large is more often a design that lost elements than an intended edit, so Revit " +
        "asks before removing them. Until someone answers, Revit keeps every element and its binding.",
        "high");

    /// <summary>The statement for an operation whose answer was no.</summary>
    public static InapplicableIntent Declined(int deletes, int boundCount) => new(
        Element,
        Field,
        $"remove {CountPhrase.Of(deletes, "element")} from Revit",
        $"Revit kept {deletes} of the {CountPhrase.Of(boundCount, "element")} the design dropped — " +
        "a person declined removing them.",
        "The person's answer wins: Revit keeps these elements and their bindings. Add them back to the " +
        "design, or change the design again to ask anew.",
        "high");
}
