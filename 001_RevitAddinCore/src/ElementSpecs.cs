using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>Creation line for one pile, placed by its top-center point. Equality ignores
/// <see cref="LevelElevationMeters"/>.</summary>
public sealed record CreatePileCommand(
    string SourceName,
    double TopXMeters,
    double TopYMeters,
    double TopZMeters,
    [property: JsonIgnore] double LevelElevationMeters,
    double LengthMeters,
    BoundingSection Section,
    RevitName Family = default,
    RevitName TypeName = default,
    LevelRef LevelName = default,
    string CapSourceName = "",
    string DslTypeName = "",
    string DslCategory = "",
    TypeAuthority Authority = TypeAuthority.Stated) : IElementCommand
{
    public string Kind => "pile";

    /// <summary>Bare piles have no host Source_Name; cap piles name their owning cap.</summary>
    public string? HostSourceName => CapSourceName.Length > 0 ? CapSourceName : null;

    public bool MovesWithHostInRevit => false;

    /// <summary>Pile top-center plan point, in meters.</summary>
    public PointXY? PrimaryAnchor => new(TopXMeters, TopYMeters);

    /// <summary>
    /// Only the plan position moves. TopZMeters, LengthMeters and LevelElevationMeters keep their
    /// values.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with { TopXMeters = TopXMeters + dxMeters, TopYMeters = TopYMeters + dyMeters };

    public bool Equals(CreatePileCommand? other) =>
        other is not null
        && SourceName == other.SourceName
        && TopXMeters.Equals(other.TopXMeters)
        && TopYMeters.Equals(other.TopYMeters)
        && TopZMeters.Equals(other.TopZMeters)
        && LengthMeters.Equals(other.LengthMeters)
        && Section.Equals(other.Section)
        && Family.Equals(other.Family)
        && TypeName.Equals(other.TypeName)
        && LevelName.Equals(other.LevelName)
        && CapSourceName == other.CapSourceName
        && DslTypeName == other.DslTypeName
        && DslCategory == other.DslCategory
        && Authority == other.Authority;

    /// <summary>
    /// HashCode.Combine takes at most eight values, so the thirteen compared fields are grouped
    /// into nested combines. LevelElevationMeters stays out of the hash, as it does in Equals, so
    /// equal records hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            HashCode.Combine(SourceName, TopXMeters, TopYMeters, TopZMeters),
            LengthMeters,
            Section,
            HashCode.Combine(Family, TypeName, LevelName, CapSourceName),
            HashCode.Combine(DslTypeName, DslCategory, Authority));
}

/// <summary>
/// This uses default record equality, so the stored IsU and both elevations take part in
/// comparisons.
/// </summary>
public sealed record CreateGridCommand(
    string SourceName,
    RevitName Tag,
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    bool IsU,
    double? BottomElevationMeters = null,
    double? TopElevationMeters = null) : IElementCommand
{
    /// <summary>A grid line carries no type; its authority is always <see cref="TypeAuthority.Stated"/>.</summary>
    public TypeAuthority Authority => TypeAuthority.Stated;

    public string Kind => "grid";

    /// <summary>Start point in meters.</summary>
    public PointXY? PrimaryAnchor => new(StartXMeters, StartYMeters);

    /// <summary>
    /// Both endpoints shift by the same offset, so length and direction are kept. Elevations are
    /// left unchanged.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            StartXMeters = StartXMeters + dxMeters,
            StartYMeters = StartYMeters + dyMeters,
            EndXMeters = EndXMeters + dxMeters,
            EndYMeters = EndYMeters + dyMeters,
        };
}

/// <summary>Readback shape for one grid axis, in meters.</summary>
public sealed record GridAxisReadback(
    string Tag,
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    double BottomElevationMeters = double.NaN,
    double TopElevationMeters = double.NaN)
{
    /// <summary>Orientation re-derived from the read-back endpoints.</summary>
    public bool IsU => GridAxisMapping.IsU(StartXMeters, StartYMeters, EndXMeters, EndYMeters);

    /// <summary>Convert this read-back axis to the same line-field object the file-side
    /// <c>"grid"</c> stream of <see cref="CreateGridCommand"/> reconciles.</summary>
    public Dictionary<string, object?> ToLineFieldValue()
    {
        // Only the plan line is compared here, so z is always 0.0 and the bottom and top
        // elevations are left out.
        static Dictionary<string, object?> Point(double x, double y) =>
            new() { ["x"] = x, ["y"] = y, ["z"] = 0.0 };

        // Normalize the printed start ≤ end.
        bool flip = StartXMeters > EndXMeters
            || (StartXMeters == EndXMeters && StartYMeters > EndYMeters);
        // Two read-backs of the same axis drawn in opposite directions produce the same value. For
        // example, start (5, 0) and end (2, 0) come out as start (2, 0) and end (5, 0). When both
        // x values are equal, y decides the order.
        return new()
        {
            ["start"] = flip ? Point(EndXMeters, EndYMeters) : Point(StartXMeters, StartYMeters),
            ["end"] = flip ? Point(StartXMeters, StartYMeters) : Point(EndXMeters, EndYMeters),
        };
    }
}
