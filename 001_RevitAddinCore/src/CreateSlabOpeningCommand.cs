/*
 * Describes an opening cut into a host slab as an immutable value. It holds an origin point,
 * level, width, height and depth, the host's identifier, a plan profile and a mesh triangle count,
 * plus an optional covering-roof name supplied by initializer. Equality compares all of these,
 * including the profile point by point, while the hash uses only a subset. Translation returns a
 * copy with the origin and profile moved together in plan, and it carries the init-only roof name
 * across.
 */
namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// Pure command to open a void opening in a floor slab at the specified rectangle location.
/// </summary>
/// <remarks>
/// Creates a rectangular void in a horizontal slab host identified by <see cref="HostId"/>.
/// The opening is positioned at <see cref="OriginXMeters"/>, <see cref="OriginYMeters"/>
/// with the specified <see cref="WidthMeters"/> and <see cref="HeightMeters"/>,
/// and extends <see cref="DepthMeters"/> below the host by convention.
/// </remarks>
public sealed record CreateSlabOpeningCommand : IElementCommand
{
    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>
    /// The constructor never sets CoveringRoofSourceName; that value can only come from an object
    /// initializer or a `with` expression, as TranslatedBy relies on.
    /// </summary>
    public CreateSlabOpeningCommand(
        string sourceName,
        double originXMeters,
        double originYMeters,
        double originZMeters,
        double levelElevationMeters,
        double widthMeters,
        double heightMeters,
        double depthMeters,
        string hostId,
        IReadOnlyList<PointXY> profileMeters,
        LevelRef levelName = default,
        int meshTriangleCount = 0)
    {
        SourceName = sourceName;
        OriginXMeters = originXMeters;
        OriginYMeters = originYMeters;
        OriginZMeters = originZMeters;
        LevelElevationMeters = levelElevationMeters;
        WidthMeters = widthMeters;
        HeightMeters = heightMeters;
        DepthMeters = depthMeters;
        HostId = hostId;
        ProfileMeters = profileMeters;
        LevelName = levelName;
        MeshTriangleCount = meshTriangleCount;
    }

    public string SourceName { get; }

    public double OriginXMeters { get; }

    public double OriginYMeters { get; }

    public double OriginZMeters { get; }

    public double LevelElevationMeters { get; }

    public LevelRef LevelName { get; }

    public double WidthMeters { get; }

    public double HeightMeters { get; }

    public double DepthMeters { get; }

    public string HostId { get; }

    /// <summary>
    /// When this property is null, System.Text.Json leaves it out of the output, so openings
    /// without a covering roof are written without the key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CoveringRoofSourceName { get; init; }

    public IReadOnlyList<PointXY> ProfileMeters { get; }

    public int MeshTriangleCount { get; }

    /// <inheritdoc />
    public string Kind => "slab_opening";

    /// <inheritdoc />
    public string? HostSourceName => HostId;

    /// <inheritdoc />
    public bool Equals(CreateSlabOpeningCommand? other)
    {
        // The ordered profile comparison runs last, after every cheaper scalar check has passed; a
        // profile with the same points in another order is unequal.
        return other is not null
            && SourceName == other.SourceName
            && OriginXMeters.Equals(other.OriginXMeters)
            && OriginYMeters.Equals(other.OriginYMeters)
            && OriginZMeters.Equals(other.OriginZMeters)
            && LevelElevationMeters.Equals(other.LevelElevationMeters)
            && LevelName.Equals(other.LevelName)
            && WidthMeters.Equals(other.WidthMeters)
            && HeightMeters.Equals(other.HeightMeters)
            && DepthMeters.Equals(other.DepthMeters)
            && HostId == other.HostId
            && CoveringRoofSourceName == other.CoveringRoofSourceName
            && MeshTriangleCount == other.MeshTriangleCount
            && ProfileMeters.SequenceEqual(other.ProfileMeters);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Only names, host, level, plan origin and size are hashed, while Z, elevation, profile
        // and triangle count are left out. This is still consistent with Equals, which requires
        // every hashed value to match, at the cost of collisions between openings that differ only
        // in the omitted fields. The inner Combine is needed because one call takes at most eight
        // values.
        return HashCode.Combine(
            HashCode.Combine(SourceName, CoveringRoofSourceName),
            HostId,
            LevelName,
            OriginXMeters,
            OriginYMeters,
            WidthMeters,
            HeightMeters,
            DepthMeters);
    }

    /// <inheritdoc />
    public PointXY? PrimaryAnchor => new(OriginXMeters, OriginYMeters);

    /// <inheritdoc />
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters)
    {
        // Origin X and Y and every profile point shift by the same delta, e.g. origin (2, 3) moved
        // by (1, -0.5) becomes (3, 2.5). Z, level elevation, size, host, level and triangle count
        // are copied unchanged.
        return new CreateSlabOpeningCommand(
            SourceName,
            OriginXMeters + dxMeters,
            OriginYMeters + dyMeters,
            OriginZMeters,
            LevelElevationMeters,
            WidthMeters,
            HeightMeters,
            DepthMeters,
            HostId,
            // The profile is a rigid footprint that travels with its opening.
            ProfileMeters.Select(p => new PointXY(p.X + dxMeters, p.Y + dyMeters)).ToList(),
            LevelName,
            MeshTriangleCount)
        {
            // Without this initializer the translated copy would drop its covering-roof name, and
            // it would then compare unequal to a command that kept it.
            CoveringRoofSourceName = CoveringRoofSourceName,
        };
    }
}
