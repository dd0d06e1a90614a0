namespace RevitAddin.Core;

using System;
using System.Linq;

/// <summary>
/// The step's name and the policy of its verdict shape. The body decides what
/// is written from the model it reads; this type decides what the named step's
/// failure may claim and what its inputs identify.
/// </summary>
public static class ProjectInformationStep
{
    public const string Name = "Project Information";

    /// <summary>
    /// The exact decided values, carrier first, terse and
    /// unit-bearing - one line for each value the step offered, sorted by the
    /// field so the string is a function of the values alone. The same string
    /// names the independent step's inputs and the compound step's
    /// [Project Information] verdict part.
    /// </summary>
    public static string Inputs(ProjectInformationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Writes and agreed values are joined in one ordinal-sorted list, so plan order never
        // changes the string. For example "b=2" and "a=1" give "a=1\nb=2". An empty plan gives an
        // empty string.
        return string.Join(
            "\n",
            plan.Writes.Concat(plan.Agreed)
                .Select(write => write.Carrier.Field + "=" + write.Text)
                .Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// The classified exception to surface for one refused step. A refusal
    /// that no committed write can have woven - a coordinate-system-only pair
    /// - is the independent step's to claim, and its inputs are the exact
    /// decided values. Every other refusal propagates as itself: a datum the
    /// hub cannot state is the whole action's disposition, and the carriers
    /// of promoted rows decide no compound part. Either way nothing was saved.
    /// </summary>
    public static Exception Refusal(ProjectInformationPlan plan, Exception refusal)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(refusal);
        // Only a native-effects refusal with no survey-frame write is claimed by this step. Any
        // survey-frame write leaves it to propagate.
        if (refusal is NativeEffectsRefusedException &&
            !plan.Writes.Any(
                write => write.Carrier.Kind == ProjectCarrierKind.SurveyFrame))
        {
            return new IndependentStepRefusedException(
                Name, "Model[root]", Inputs(plan), refusal);
        }

        // Every other refusal is returned unchanged, never wrapped.
        return refusal;
    }
}
