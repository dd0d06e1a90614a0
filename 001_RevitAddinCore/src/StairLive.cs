namespace RevitAddin.Core;

/// <summary>One run stamp: its source name, its layout in feet and its riser count.</summary>
public readonly record struct StairRunReading(string StampSourceName, StraightRunLayout LayoutFeet, int RiserCount);

/// <summary>One landing stamp: its ring in feet and its elevation in meters.</summary>
public readonly record struct StairLandingReading(IReadOnlyList<PointXYZ> RingFeet, double ElevationMeters);

/// <summary>Live reading of a persisted stair: its base/top levels, the candidate levels and the
/// as-built climb, plus the stamped runs and landings and the board-read signals.</summary>
public sealed record StairLive(
    bool Pinned,
    long? BaseLevelId,
    long? TopLevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double? BuiltClimbMeters) : ElementLive(Pinned)
{
    /// <summary>Every stamped run, carrying each run's source name.</summary>
    public IReadOnlyList<StairRunReading> Runs { get; init; }

    /// <summary>Every stamped landing.</summary>
    public IReadOnlyList<StairLandingReading> Landings { get; init; }

    /// <summary>The board-read thickness of the landing type; null = not read.</summary>
    public double? LandingTypeThicknessMeters { get; init; }

    /// <summary>The board-read as-built stance of the rails; null = not yet read.</summary>
    public bool? RailsStandAsBuilt { get; init; }

    /// <summary>Revit's own Arc.Tessellate <c>shortCurveTol</c> in FEET.</summary>
    public double ShortCurveToleranceFeet { get; init; }
}
