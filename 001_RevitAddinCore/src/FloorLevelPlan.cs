namespace RevitAddin.Core;

/// <summary>
/// How a floor command's level constraint is decided when the command may still write, over the
/// live levels the adapter has just read.
///
/// This lives in the core because the choice — which level a write may land on, and which fields a
/// refusal kept instead — is a decision, not a Revit call.
/// </summary>
public static class FloorLevelPlan
{
    /// <summary>Decides the write's level constraint from the live levels and the session's records.</summary>
    public static LevelConstraintDecision DecideLevel(
        IReadOnlyList<LevelCandidate> levels,
        CreateFloorCommand target,
        long? liveLevelId,
        UpdateContext context,
        LastWrittenLevel? recordedLevel)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A last-written level the session recorded beats the last-written command's own field;
        // without a record, the last-written command's own level is resolved against the live levels.
        LastWrittenLevel? last = context.LastWritten is CreateFloorCommand priorFloor
            ? recordedLevel ?? LastWrittenLevel.Resolved(levels, Statement(priorFloor))
            : null;

        // The last-written level is null when the context's last write was not a floor, so the
        // rebind decides with no prior level.
        return LevelConstraintRebind.Decide(
            levels,
            Statement(target),
            liveLevelId,
            last,
            context.Intent,
            context.RevitShowsLastWrite);
    }

    /// <summary>The fields a refusal holds: the level when the decision keeps the human constraint, none otherwise.</summary>
    public static HeldFields Held(LevelConstraintDecision decision) =>
        decision.Action == LevelConstraintAction.KeepHumanConstraint
            ? HeldFields.Level
            : HeldFields.None;

    /// <summary>The command's own level statement.</summary>
    public static LevelStatement Statement(CreateFloorCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Both the name and the elevation go into the statement, so the rebind can match a level
        // by either.
        return new LevelStatement(command.LevelName, command.LevelElevationMeters);
    }
}
