/*
 * Immutable records describe a cladding patch on a wall face, with a horizontal span along the
 * wall, vertical offsets and optional outline, openings and curve data; OuterRing gives the patch
 * boundary.
 */
using System.Collections.Generic;

namespace RevitAddin.Core;

public sealed record WallPatchRing(EquatableArray<PointXY> Vertices);
public sealed record CladdingFaceCurve(PointXYZ StartMeters, PointXYZ EndMeters, PointXYZ? PointOnArcMeters = null, EllipseAxis? EllipseMeters = null);

public sealed record WallCladdingPatchSpec(
    double StartDistanceMeters,
    double EndDistanceMeters,
    double BottomOffsetMeters,
    double TopOffsetMeters,
    string Face,
    EquatableArray<PointXY> Outline = default,
    EquatableArray<WallPatchRing> Openings = default,
    double NormalOffsetMeters = 0,
    CladdingFaceCurve? ColumnFace = null,
    EquatableArray<string> CutOpeningIds = default)
{
    /// <summary>
    /// An empty Outline falls back to the span rectangle, walked start-bottom, end-bottom, end-top,
    /// start-top; for example, start 0, end 2, bottom 0 and top 3 give (0,0), (2,0), (2,3), (0,3).
    /// </summary>
    public IReadOnlyList<PointXY> OuterRing => Outline.Count == 0
        ? [
            new PointXY(StartDistanceMeters, BottomOffsetMeters),
            new PointXY(EndDistanceMeters, BottomOffsetMeters),
            new PointXY(EndDistanceMeters, TopOffsetMeters),
            new PointXY(StartDistanceMeters, TopOffsetMeters)
        ]
        : Outline;
}
