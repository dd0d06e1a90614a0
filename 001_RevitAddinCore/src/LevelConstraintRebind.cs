namespace RevitAddin.Core;

/// <summary>
/// A level of a plan element as the design states it: the level's name <b>and</b> the
/// elevation the design gives it.
/// </summary>
public readonly record struct LevelStatement(LevelRef Level, double ElevationMeters)
{
    /// <summary>
    /// The level of the model the statement resolves to, or null when none does.
    /// </summary>
    public LevelCandidate? ResolveIn(IReadOnlyList<LevelCandidate> levels)
        => LevelResolution.PickIndex(levels, RevitLengthUnits.ToFeet(ElevationMeters), Level) is var index && index >= 0
            ? levels[index]
            : null;

    /// <summary>
    /// Whether the name denotes a level the model does not contain.
    /// </summary>
    public bool NamesALevelMissingFrom(IReadOnlyList<LevelCandidate> levels)
        => LevelResolution.NamesAMissingLevel(levels, Level);
}

/// <summary>
/// The identity of the level an element's constraint was last set to.
/// </summary>
public readonly record struct LastWrittenLevel(long? LevelId)
{
    /// <summary>
    /// What was set as a level constraint, resolved to the model's current identity.
    /// </summary>
    public static LastWrittenLevel Resolved(IReadOnlyList<LevelCandidate> levels, LevelStatement? written)
        => new(written is { } w && w.ResolveIn(levels) is { } found ? found.Id : null);
}

/// <summary>
/// The forward pass's decision for a plan element's level constraint.
/// </summary>
public enum LevelConstraintAction
{
    /// <summary>The constraint is already what the design asks for.</summary>
    Keep,
    /// <summary>Set — or move — the constraint. <see cref="LevelConstraintDecision.DesiredLevelId"/> is the target.</summary>
    Rebind,
    /// <summary>
    /// The constraint was changed in Revit by a person; it stands and the divergence is reported.
    /// </summary>
    KeepHumanConstraint,
}

/// <summary>
/// <see cref="Action"/> says what to do with the live constraint. When
/// <see cref="Action"/> is <see cref="LevelConstraintAction.Rebind"/>,
/// <see cref="DesiredLevelId"/> is which Revit level to constrain the element to.
/// </summary>
/// <param name="MissingLevelName">
/// Set only when the design names a level that does not exist in Revit
/// (<see cref="LevelResolution.NamesAMissingLevel"/>).
/// </param>
public readonly record struct LevelConstraintDecision(
    LevelConstraintAction Action,
    long? DesiredLevelId,
    string? MissingLevelName = null)
{
    /// <summary>
    /// Nothing to bind: the design's level does not resolve in the model. The element keeps
    /// what Revit placed it on.
    /// </summary>
    public static LevelConstraintDecision NothingToBind { get; } = new(LevelConstraintAction.Keep, null);
}

/// <summary>
/// The rule for an element's level constraint: the design is authoritative for what it
/// declares, a person's change in Revit is not overwritten, and a divergence is reported.
/// </summary>
public static class LevelConstraintRebind
{
    /// <summary>
    /// The forward pass's decision for one element's level constraint, judged from the
    /// level Revit reports now and the level the constraint was last written to.
    /// </summary>
    public static LevelConstraintDecision Decide(
        IReadOnlyList<LevelCandidate> levels,
        LevelStatement? desired,
        long? liveLevelId,
        LastWrittenLevel? lastWritten,
        WriteIntent intent,
        bool revitShowsLastWrite = false)
    {
        ArgumentNullException.ThrowIfNull(levels);

        // Null both when no level is stated and when the stated level does not resolve.
        var desiredLevelId = desired is { } d && d.ResolveIn(levels) is { } onLevel
            ? onLevel.Id : (long?)null;

        if (desired is { } want && desiredLevelId is null)
        {
            // The design's level resolves to no level of the model. The element keeps
            // what Revit placed it on.
            return LevelConstraintDecision.NothingToBind;
        }

        // The design names a level the model lacks only when the name itself resolved
        // to nothing (see LevelResolution.NamesAMissingLevel).
        var missingLevelName = desired is { } MissingCandidate && MissingCandidate.NamesALevelMissingFrom(levels)
            ? MissingCandidate.Level.Name.Value
            : null;

        if (liveLevelId == desiredLevelId)
        {
            return new LevelConstraintDecision(LevelConstraintAction.Keep, desiredLevelId, missingLevelName);
        }

        bool followRevit;
        // A human-originated write, or Revit showing the last write, applies the design's level
        // whatever the recorded history says.
        if (intent == WriteIntent.HumanOriginated || revitShowsLastWrite)
        {
            followRevit = true;
        }
        else if (lastWritten is { } written)
        {
            // The element still stands where it was last written, so the difference is
            // no person's edit.
            followRevit = written.LevelId == liveLevelId;
        }
        else
        {
            // No recorded write: a live level that differs from the design is kept.
            followRevit = false;
        }

        // With no level stated, desiredLevelId is null, so a Rebind here targets no level.
        return followRevit
            ? new LevelConstraintDecision(LevelConstraintAction.Rebind, desiredLevelId, missingLevelName)
            : new LevelConstraintDecision(LevelConstraintAction.KeepHumanConstraint, desiredLevelId, missingLevelName);
    }

    /// <summary>
    /// The report for a constraint that differs from the design, or null when there is
    /// nothing to say.
    /// </summary>
    public static InapplicableIntent? Divergence(
        string element,
        string elementNoun,
        string field,
        string constraintLabel,
        LevelConstraintDecision decision,
        long? liveLevelId,
        string designLevelName,
        string? liveLevelName)
    {
        // Record-struct equality also matches any Keep whose target and missing name are null,
        // such as no stated level with an unconnected live constraint.
        if (decision == LevelConstraintDecision.NothingToBind)
        {
            return null;
        }

        var desiredLevelId = decision.DesiredLevelId;
        // A null live level is reported under Revit's own word for no constraint.
        var liveName = liveLevelName ?? "Unconnected";

        if (liveLevelId == desiredLevelId)
        {
            // The element stands where the decision put it; only a stand-in level is worth a word.
            return decision.MissingLevelName is { } missing
                ? StandInFinding(element, elementNoun, field, constraintLabel, missing, liveName)
                : null;
        }

        var heldAt = desiredLevelId is null
            ? "Unconnected"
            : (decision.MissingLevelName ?? designLevelName);

        // Any other action that still differs means the write did not take. That is certain, hence
        // high confidence.
        if (decision.Action != LevelConstraintAction.KeepHumanConstraint)
        {
            return new InapplicableIntent(
                Element: element,
                Field: field,
                Requested: heldAt,
                Actual: liveName,
                Reason: $"the design sets this {elementNoun}'s {constraintLabel} to '{heldAt}', but it could not be moved there — Revit refused the change, or that level cannot constrain this {elementNoun}; it is still '{liveName}'.",
                Severity: "high",
                ActualValue: null,
                Remediation: null,
                Missing: null);
        }

        // A kept human edit may be intentional, so it is reported with low confidence.
        return new InapplicableIntent(
            Element: element,
            Field: field,
            Requested: heldAt,
            Actual: liveName,
            Reason: liveLevelId is null && field == "top_level"
                ? UnboundByAPersonReason(elementNoun, constraintLabel, heldAt)
                : $"the design sets this {elementNoun}'s {constraintLabel} to '{heldAt}', but in Revit it is '{liveName}' — a human edit the forward pass will not overwrite. It stands until the reverse channel incorporates it into the design; if nobody changed it, set the {constraintLabel} to '{heldAt}' in Revit.",
            Severity: "low",
            ActualValue: null,
            Remediation: null,
            Missing: null);
    }

    /// <summary>The sentence for a constraint a person left unconnected.</summary>
    public static string UnboundByAPersonReason(string elementNoun, string constraintLabel, string designLevelName)
        => $"the design sets this {elementNoun}'s {constraintLabel} to '{designLevelName}', but in Revit it is 'Unconnected' — a human edit the forward pass will not overwrite. Lanlafen AI cannot yet carry an Unconnected top back into the design, so this stands until the design states an unconnected height for the {elementNoun}, or the {constraintLabel} is set back to '{designLevelName}' in Revit.";

    /// <summary>The report for an element held on the level nearest a missing level's elevation.</summary>
    public static InapplicableIntent StandInFinding(
        string element,
        string elementNoun,
        string field,
        string constraintLabel,
        string missingLevelName,
        string standInLevelName)
        => new InapplicableIntent(
            Element: element,
            Field: field,
            Requested: missingLevelName,
            Actual: standInLevelName,
            Reason: $"the design sets this {elementNoun}'s {constraintLabel} to '{missingLevelName}', but that level does not exist in Revit yet, so Lanlafen AI set it to '{standInLevelName}', the level nearest its elevation. Once '{missingLevelName}' exists, Lanlafen AI moves the {constraintLabel} there the next time it updates this {elementNoun}.",
            Severity: "low",
            ActualValue: null,
            Remediation: null,
            Missing: null);
}
