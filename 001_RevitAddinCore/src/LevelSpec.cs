namespace RevitAddin.Core;

/// <summary>
/// One level the design states: its Revit name, elevation, whether it is a building story, the DSL
/// entity name it was read from, its FennoRa uid (empty when the design gives none), and whether the
/// import invented it as a datum.
/// </summary>
public sealed record LevelSpec(
    RevitName Name,
    double ElevationMeters,
    bool IsBuildingStory,
    string DslName,
    string Uid,
    bool IsImportInventedDatum = false)
{
    /// <summary>
    /// The DSL name a level created under a derived name traces back to; null when the level is
    /// created under its own name.
    /// </summary>
    public string? SourceName { get; init; }
}
