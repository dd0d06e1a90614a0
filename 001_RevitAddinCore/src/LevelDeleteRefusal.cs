namespace RevitAddin.Core;

/// <summary>The reason class of a refused level deletion.</summary>
public enum LevelDeleteRefusalCause
{
    /// <summary>Any other refusal.</summary>
    Other,

    /// <summary>The deletion would change protected state.</summary>
    ProtectedStateChanged,

    /// <summary>The deletion announced native effects that were refused.</summary>
    NativeEffectAudit,
}

/// <summary>
/// The recorded specifics of one level-delete refusal.
/// </summary>
public sealed record LevelDeleteStop(
    LevelDeleteRefusalCause Cause,
    string Reason,
    IReadOnlyList<NativeEffectFact> Effects)
{
    /// <summary>
    /// For refusals that carry no native effects.
    /// </summary>
    public static LevelDeleteStop Of(LevelDeleteRefusalCause cause, string reason)
        => new(cause, reason, Array.Empty<NativeEffectFact>());
}

/// <summary>
/// The named consequences of a refused level deletion: its cause, its stop and the finding
/// reported to the designer.
/// </summary>
public static class LevelDeleteRefusal
{
    /// <summary>The field a level-delete finding is reported on.</summary>
    public const string ExistenceField = "existence";

    /// <summary>The refusal's cause class.</summary>
    public static LevelDeleteRefusalCause CauseOf(System.Exception refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal switch
        {
            NativeEffectsRefusedException { Effects: { Count: > 0 } } => LevelDeleteRefusalCause.NativeEffectAudit,
            NativeProtectedStateRefusedException => LevelDeleteRefusalCause.ProtectedStateChanged,
            _ => LevelDeleteRefusalCause.Other,
        };
    }

    /// <summary>The stop for a refusal, with its cause and effects.</summary>
    public static LevelDeleteStop StopOf(System.Exception refusal)
        => new(CauseOf(refusal), refusal.Message,
            refusal is NativeEffectsRefusedException absorbed ? absorbed.Effects : System.Array.Empty<NativeEffectFact>());

    /// <summary>
    /// Whether the stop still holds: its cause is a named one and the kept level is not
    /// declared by the design.
    /// </summary>
    public static bool Holds(
        LevelDeleteRefusalCause cause,
        LevelState kept,
        IReadOnlyList<LevelSpec> designLevels,
        IReadOnlyList<HeldOutLevel> heldOut)
        => cause != LevelDeleteRefusalCause.Other
            && !LevelIdentity.DeclaredInDsl(kept, designLevels, heldOut);

    /// <summary>
    /// The finding the designer needs for a level that could not be deleted.
    /// </summary>
    public static InapplicableIntent Finding(string levelName, IReadOnlyList<NativeEffectFact> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        // With no listed effects the finding falls back to a generic phrase.
        var what = effects.Count == 0
            ? "change what depends on it"
            : NativeEffectRefusal.Listed(effects);

        return new InapplicableIntent(
            Element: levelName,
            Field: ExistenceField,
            Requested: "deleted",
            Actual: "preserved",
            Reason: $"Deleting level '{levelName}' would also {what}, which Lanlafen AI may not change. The level is kept and the rest of the design was written. The delete is retried on each later sync. In Revit, move or remove what depends on the level.",
            Severity: "high");
    }
}
