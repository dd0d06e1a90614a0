namespace RevitAddin.Core;

/// <summary>
/// Whether a build that wrote nothing still honours the write contract about evidence, and the text a
/// stood-down write falls back to.
/// </summary>
/// <remarks>
/// A plan without a refusal whose live parameters could not be read at all is unjudged: the host never had
/// anything to apply it against.
/// </remarks>
public static class UnreadableEvidenceCarriers {
    /// <summary>
    /// A plan with a refusal is never unjudged, even when nothing was read. A null live set means
    /// unread, which is not the same as read but empty.
    /// </summary>
    public static bool Unjudged(EvidenceStampPlan plan, EquatableArray<EvidenceStamp>? live) =>
        plan is { Refusal: null } && live is null;

    /// <summary>
    /// The stamp record a stood-down write falls back to: the same plan with every stamp's text emptied.
    /// </summary>
    public static EvidenceStampPlan Emptied(EvidenceStampPlan plan) {
        ArgumentNullException.ThrowIfNull(plan);

        // The copy gets a new Stamps array, so the caller's plan keeps its texts.
        return plan with { Stamps = new(plan.Stamps.Select(stamp => stamp with { Text = string.Empty }).ToArray()) };
    }

    /// <summary>The write whose stand-down names the unreadable parameters: the plan's own field with ".carriers",
    /// so the finding's origin names both the package and the part of the plan.</summary>
    public static string FieldOf(string pset) => $"{EvidenceStampPlan.FieldOf(pset)}.carriers";

    /// <summary>
    /// Only a plan that would have written some text raises a finding; an unjudged plan whose
    /// stamps are all empty yields null. The finding's Field is rewritten to end in ".carriers".
    /// </summary>
    public static InapplicableIntent? FindingOn(string element, EvidenceStampPlan plan, EquatableArray<EvidenceStamp>? live, string holder) =>
        Unjudged(plan, live) && plan.Stamps.Any(stamp => stamp.Text.Length > 0)
            ? plan.Unwritable(element, $"{holder} has no readable {plan.Pset} parameter: one of "
                + $"{string.Join(", ", plan.Stamps.Select(stamp => stamp.Parameter))} "
                + "was deleted, is not a Text parameter, or its binding did not take. The element still takes every other change, "
                + "and the declaration is kept in the design and its IFC export. Bind the parameters again (re-sync the project "
                + "parameters); the declaration is written on the element's next change or re-apply.") with { Field = FieldOf(plan.Pset) }
            : null;
}
