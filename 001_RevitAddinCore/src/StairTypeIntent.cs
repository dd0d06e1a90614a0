namespace RevitAddin.Core;

/// <summary>What a stair type is asked to be: its nosing projection, its riser kind, and any warnings about conflicting requests.</summary>
public sealed record StairTypeIntent(
    double? NosingProjectionMeters,
    string RiserKind,
    IReadOnlyList<string> ConflictWarnings)
{
    /// <param name="nosingProjectionMeters">Nosing projection in meters, null if the intent does not express one.</param>
    /// <param name="riserKind">Riser kind.</param>
    public StairTypeIntent(double? nosingProjectionMeters, string riserKind)
        : this(nosingProjectionMeters, riserKind, Array.Empty<string>()) { }
}
