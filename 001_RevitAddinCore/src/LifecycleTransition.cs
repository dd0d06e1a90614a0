namespace RevitAddin.Core;

/// <summary>The resolved result of one lifecycle observation.</summary>
/// <param name="State">The next internal estimate.</param>
/// <param name="ChargeBudget">True when expected work may have begun (including failed attempts).</param>
/// <param name="GuardStateMoved">
/// True when guard-relevant identity changed under an onlooking tracker. The caller must put the
/// changed PROOF ("one that holds unless X") back into its DEMAND ("one that holds regardless of X")
/// and re-check from the start: this transition claims nothing about whether the demand holds, and a
/// bare synchronously sampled observation no longer claims it either — REMEMBERED component
/// observations join as evidence only while their TRANSACTION holds them accountable (the principal
/// out-parameter's gate), because a dead author's component data has no author left to forget it. The
/// join primitive and the audit of every application are verified
/// and pinned by <c>TestInterruptionProofRevalidation</c> in the host Revit project.
/// </param>
/// <param name="Report">FA's outcome vocabulary: <see cref="LifecycleReport.Gone"/> for a live demand.</param>
public readonly record struct LifecycleTransition(
    ElementState State,
    bool ChargeBudget,
    bool GuardStateMoved,
    LifecycleReport Report);
