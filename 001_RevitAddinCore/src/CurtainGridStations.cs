#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The grid's stations on both planes, where Revit reports them.</summary>
/// <param name="VerticalMeters">Model XY stations of the vertical grid lines.</param>
/// <param name="HorizontalMeters">Model Z heights of the horizontal grid lines.</param>
public sealed record CurtainGridStations(
    IReadOnlyList<PointXY> VerticalMeters,
    IReadOnlyList<double> HorizontalMeters)
{
    /// <summary>
    /// Whether these stations are the grid this command asked for.
    /// </summary>
    /// <remarks>
    /// A straight host is compared against the command's explicit grid
    /// overrides; a curved host against its resolved grid anchors.
    /// </remarks>
    public bool Matches(CreateCurtainWallCommand command)
    {
        if (!command.LocationCurveIsCurved)
        {
            return MatchesMeasuredGrid(command);
        }

        // A curved host carries no explicit overrides; its resolved anchors
        // are the grid asked of Revit, so compare against those.
        return MatchesResolvedAnchors(command);
    }

    private bool MatchesResolvedAnchors(CreateCurtainWallCommand command)
    {
        // Missing anchors on either plane never match. Equal counts make the one-for-one take
        // below a full pairing.
        if (command.ResolvedUGridAnchors is not { } actualVertical
            || command.ResolvedVGridAnchors is not { } actualHorizontal
            || actualVertical.Count != VerticalMeters.Count
            || actualHorizontal.Count != HorizontalMeters.Count)
        {
            return false;
        }

        // Revit must preserve the multiplicity and XY coordinates.
        var requestedVertical = new PointMatchIndex(
            VerticalMeters.Select(point => new PointXYZ(point.X, point.Y, 0)).ToArray(),
            0.001,
            null);
        // Each TryTake uses up one requested point within 0.001, so every actual point must claim
        // its own station. A station listed twice must be requested twice. Z is pinned to 0, so
        // only XY decides the match.
        if (!actualVertical.All(point => requestedVertical.TryTake(new PointXYZ(point.X, point.Y, 0))))
        {
            return false;
        }

        // Heights compare sorted, pair by pair; the counts were checked above.
        return actualHorizontal.Select(point => point.Z).Order()
            .Zip(HorizontalMeters.Order())
            .All(pair => Same(pair.First, pair.Second));
    }

    private bool MatchesMeasuredGrid(CreateCurtainWallCommand command)
    {
        var overrides = command.GridOverrides;
        if (overrides is null
            || overrides.UPositionsMeters.Count != VerticalMeters.Count
            || overrides.VPositionsMeters.Count != HorizontalMeters.Count)
        {
            return false;
        }

        // The run's unit direction, from the host line's start and end.
        double runX = command.EndXMeters - command.StartXMeters;
        double runY = command.EndYMeters - command.StartYMeters;
        double length = Math.Sqrt((runX * runX) + (runY * runY));
        // A run of 0.001 or less, or a non-finite one, has no usable direction, so the grid does
        // not match and there is no division by near zero.
        if (!double.IsFinite(length) || length <= 0.001)
        {
            return false;
        }

        var requestedVertical = new PointMatchIndex(
            VerticalMeters.Select(point => new PointXYZ(point.X, point.Y, 0)).ToArray(),
            0.001,
            null);
        // Each U override is a distance along the run from its start. Example: with start (0,0)
        // and end (3,4) the length is 5, so along 2.5 lands at (1.5, 2).
        if (!overrides.UPositionsMeters.All(along =>
                requestedVertical.TryTake(new PointXYZ(
                    command.StartXMeters + ((runX / length) * along),
                    command.StartYMeters + ((runY / length) * along),
                    0))))
        {
            return false;
        }

        // Heights carry no slope.
        return overrides.VPositionsMeters.Order()
            .Zip(HorizontalMeters.Order())
            .All(pair => Same(pair.First, pair.Second));
    }

    private static bool Same(double left, double right) =>
        RevitLengthUnits.SameLengthMeters(left, right);
}
