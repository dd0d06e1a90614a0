namespace RevitAddin.Core;

/// <summary>
/// One logically independent pre-pass step's failure — a positioning step whose refusal must not
/// abort its independent siblings, surface distinctly from the fatal native
/// half, and still collect into the text committed to the accountability document.
/// </summary>
/// <remarks>
/// Thrown inside the pre-pass before the group opens: when the group <i>is</i> open, native effects
/// already applied to the model can only roll back through <c>RollBack</c>, and only when every
/// intent in the batch could have failed. A step whose failure contract lets it return a sealed
/// skipped result, or one whose failure stays out of the native transaction because its effect is
/// held outside the native model until the whole plan is accepted, is isolated rather than thrown;
/// everything else keeps fail-fast semantics.
/// </remarks>
public sealed class IndependentStepRefusedException : System.InvalidOperationException
{
    public IndependentStepRefusedException(string step, string element, string inputs, System.Exception inner)
        : base($"{step} refused on {element}: {inner.Message}", inner) => (Step, Element, Inputs) = (step, element, inputs);

    /// <summary>Which pre-pass step refused.</summary>
    public string Step { get; }

    /// <summary>The element it refused on, empty when it was not about one element.</summary>
    public string Element { get; }

    /// <summary>What the refusal was refused over.</summary>
    public string Inputs { get; }

    /// <summary>
    /// The retained native refusal facts when the pre-pass failed through a native call, empty
    /// otherwise — the facts an accountability document logs as already applied, sparing a
    /// reconciler from reading the drained positioning record as though nothing else had changed. Reaches the
    /// exception through promotion (<see cref="System.Exception.InnerException"/>), where a reflective
    /// walk reading only the outermost shape would find none.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<NativeEffectFact> Effects =>
        (InnerException as NativeEffectsRefusedException)?.Effects ?? System.Array.Empty<NativeEffectFact>();

    /// <summary>
    /// The refusal that says "<b>that failure never opened the group</b>", whether this step threw it
    /// directly or another element's AggregateException promotion wrapped it; null when the failure
    /// touched no positioning step at all.
    /// </summary>
    /// <remarks>
    /// Walks the whole <see cref="System.Exception.InnerException"/> chain rather than testing the
    /// outermost type, because promotion can hide this type one level down: the flight that refused
    /// becomes a <i>sibling</i>flight–aggregate promotion wraps step refusals in
    /// <see cref="System.AggregateException"/>, and a watch that reads only the outermost shape
    /// would misfile that vacuous pass as a broken family instead.
    /// </remarks>
    public static IndependentStepRefusedException FirstIn(System.Exception failure)
    {
        // A null failure throws instead of returning null, so null from this method always means
        // the chain was searched and held no refusal.
        System.ArgumentNullException.ThrowIfNull(failure);
        // Follows only InnerException links, one exception per level, from the outermost inward; a
        // failure with no inner exception is checked alone.
        for (System.Exception? current = failure; current != null; current = current.InnerException)
        {
            // The class is sealed, so only this exact type matches.
            if (current is IndependentStepRefusedException refusal)
            {
                // The outermost refusal wins; a refusal nested deeper inside it is never returned.
                return refusal;
            }
        }

        // Reached only when no link in the chain is an IndependentStepRefusedException.
        return null;
    }
}
