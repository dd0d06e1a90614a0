using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The Revit-agnostic bounding section of a shape, in SI metres: a circular extent is a radius
/// about the axis, and a rectangular extent is a width by a depth.
/// </summary>
/// <remarks>
/// A rectangular extent is <c>(0, width, depth)</c> and a circular extent is
/// <c>(radius, 0, 0)</c>.
/// </remarks>
public readonly record struct BoundingSection(
    double RadiusMeters,
    double WidthMeters,
    double DepthMeters)
{
    /// <summary>
    /// The rectangular footprint this extent projects to about the axis, as (WidthMeters,
    /// DepthMeters): a circular extent (zero width, positive radius) is the square
    /// <c>(2·R, 2·R)</c> it fits in; any other extent is its own width and depth.
    /// </summary>
    public (double WidthMeters, double DepthMeters) ToRectangular() =>
        WidthMeters == 0.0 && RadiusMeters > 0.0
            ? (2.0 * RadiusMeters, 2.0 * RadiusMeters)
            : (WidthMeters, DepthMeters);
}

/// <summary>
/// Computes a profile's bounding section from its contract object: a rectangular profile is its
/// width by its depth, a circular profile is its radius, an I-shaped profile is its flange width by
/// its overall depth, and any other profile kind has none.
/// </summary>
public static class ProfileBoundingSection
{
    /// <summary>
    /// The bounding section of <paramref name="profile"/>, or <see langword="null"/> when the profile
    /// kind has no bounds rule.
    /// </summary>
    public static BoundingSection? FromProfile(IProfile profile) => profile switch
    {
        RectangularProfile r => Rectangular(r.Width, r.Depth),
        CircularProfile c => Circular(c.Radius),
        IShapeProfile i => IShape(i.FlangeWidth, i.OverallDepth),
        _ => null,
    };

    /// <summary>The rectangular metric: <c>(0, width, depth)</c>.</summary>
    public static BoundingSection Rectangular(double widthMeters, double depthMeters) =>
        new(RadiusMeters: 0.0, widthMeters, depthMeters);

    /// <summary>The circular metric: <c>(radius, 0, 0)</c>.</summary>
    public static BoundingSection Circular(double radiusMeters) =>
        new(radiusMeters, WidthMeters: 0.0, DepthMeters: 0.0);

    /// <summary>The I-shape metric: <c>(0, flange width, overall depth)</c>.</summary>
    public static BoundingSection IShape(double flangeWidthMeters, double overallDepthMeters) =>
        new(RadiusMeters: 0.0, flangeWidthMeters, overallDepthMeters);
}
