using System.Runtime.CompilerServices;
using RevitAddin.Core.Json;

namespace RevitAddin.Core;

/// <summary>
/// Create a railing along a path of one or more segments at a name-resolved railing type.
/// Heights are in meters.
/// </summary>
public sealed record CreateRailingCommand : IElementCommand
{
    private EquatableArray<RailingSegment> _pathSegmentsMeters;

    public CreateRailingCommand(
        string sourceName,
        IReadOnlyList<PointXYZ> pathMeters,
        double baseElevationMeters,
        double heightMeters,
        string railingKind = "guardrail",
        double? gripDiameterMeters = null,
        RevitName? familyTypeKey = null,
        LevelRef baseLevelName = default,
        double baseOffsetMeters = 0.0,
        bool pathElevationIsAbsolute = false,
        double? balusterSpacingMeters = null)
    {
        SourceName = sourceName;
        // This assigns through the init accessor, which copies the segments into an EquatableArray
        // and clears the point cache.
        PathSegmentsMeters = RailingPath.SegmentsOf(pathMeters);
        BaseElevationMeters = baseElevationMeters;
        HeightMeters = heightMeters;
        RailingKind = railingKind;
        GripDiameterMeters = gripDiameterMeters;
        FamilyTypeKey = familyTypeKey;
        BaseLevelName = baseLevelName;
        BaseOffsetMeters = baseOffsetMeters;
        PathElevationIsAbsolute = pathElevationIsAbsolute;
        BalusterSpacingMeters = balusterSpacingMeters;
    }

    public string SourceName { get; }

    /// <summary>The structured railing path — the truth an edit revises. Path
    /// arrives as points and becomes segments, so <see cref="PathMeters"/> is a
    /// projection, not an edit surface.</summary>
    public IReadOnlyList<RailingSegment> PathSegmentsMeters
    {
        get => _pathSegmentsMeters;
        init
        {
            _pathSegmentsMeters = new EquatableArray<RailingSegment>(value.ToArray());
            // The cache is cleared so PathMeters reprojects after a with-expression or initializer
            // replaces the segments. A with-expression that leaves the segments alone keeps the
            // copied cache, which stays valid.
            _pathMeters = null;
        }
    }

    /// <summary>The path as points, projected from <see cref="PathSegmentsMeters"/>
    /// and cached.</summary>
    public IReadOnlyList<PointXYZ> PathMeters =>
        _pathMeters ??= RailingPath.PointsOf(_pathSegmentsMeters);
    /// <summary>
    /// The cache is filled lazily on first read. GetHashCode and PrimaryAnchor both trigger that
    /// read.
    /// </summary>
    private IReadOnlyList<PointXYZ>? _pathMeters;

    public bool PathElevationIsAbsolute { get; }

    public double BaseElevationMeters { get; }

    public LevelRef BaseLevelName { get; }

    public double HeightMeters { get; }

    public double BaseOffsetMeters { get; }

    /// <summary>guardrail or handrail.</summary>
    public string RailingKind { get; }

    public double? GripDiameterMeters { get; }

    public double? BalusterSpacingMeters { get; }

    public RevitName? FamilyTypeKey { get; }

    public string Kind => "railing";

    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>
    /// The path is compared as segments, not as projected points. The cache field plays no part in
    /// equality.
    /// </summary>
    public bool Equals(CreateRailingCommand? other)
    {
        return other is not null
            && SourceName == other.SourceName
            && BaseElevationMeters.Equals(other.BaseElevationMeters)
            && BaseLevelName.Equals(other.BaseLevelName)
            && HeightMeters.Equals(other.HeightMeters)
            && BaseOffsetMeters.Equals(other.BaseOffsetMeters)
            && PathElevationIsAbsolute == other.PathElevationIsAbsolute
            && RailingKind == other.RailingKind
            && GripDiameterMeters == other.GripDiameterMeters
            && BalusterSpacingMeters == other.BalusterSpacingMeters
            && FamilyTypeKey == other.FamilyTypeKey
            && PathSegmentsMeters.SequenceEqual(other.PathSegmentsMeters);
    }

    /// <summary>
    /// HashCode.Combine takes at most eight values, hence the nesting. The path adds only its point
    /// count, which equal segments always share, so equal commands still hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(
            HashCode.Combine(
                SourceName,
                BaseElevationMeters,
                BaseLevelName,
                HeightMeters,
                RailingKind,
                GripDiameterMeters,
                FamilyTypeKey,
                PathMeters.Count),
            BaseOffsetMeters,
            PathElevationIsAbsolute,
            BalusterSpacingMeters);
    }

    /// <summary>The path's first vertex, in plan — the one place a railing is
    /// described by path rather than by a point, so translating it means
    /// translating the whole path.</summary>
    public PointXY? PrimaryAnchor =>
        PathMeters.Count > 0 ? new PointXY(PathMeters[0].X, PathMeters[0].Y) : null;

    /// <summary>Every path vertex shifted by the delta; the base elevation, height,
    /// and offset are z and separation, not geometry.</summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) => new CreateRailingCommand(
        SourceName,
        RigidTranslationGeometry.Shift(PathMeters, dxMeters, dyMeters),
        BaseElevationMeters,
        HeightMeters,
        RailingKind,
        GripDiameterMeters,
        FamilyTypeKey,
        BaseLevelName,
        BaseOffsetMeters,
        PathElevationIsAbsolute,
        BalusterSpacingMeters)
    {
        PathSegmentsMeters = PathSegmentsMeters
            .Select(segment => segment.Map(point => new PointXYZ(point.X + dxMeters, point.Y + dyMeters, point.Z)))
            .ToArray()
    };

}
