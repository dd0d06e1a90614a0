using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Reduces a line given by two points to a signature that does not depend on which two points
/// were given or in which order. The signature is the line's canonical unit direction followed
/// by its point nearest the origin. Every component is rounded to <see cref="Decimals"/> places.
/// </summary>
public static class LineSignature
{
    public const int Decimals = 6;

    public static double[] Of(double[] start, double[] end)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        if (start.Length != end.Length || start.Length is < 2 or > 3)
        {
            throw new ArgumentException("A line's ends are two points of the same dimension, 2 or 3.");
        }

        var direction = start.Zip(end, (from, to) => to - from).ToArray();
        var length = Math.Sqrt(direction.Sum(component => component * component));
        // Coincident ends give no direction to divide by.
        if (length == 0)
        {
            throw new ArgumentException("A line's ends are two distinct points.");
        }

        direction = [.. direction.Select(component => component / length)];
        if (PointsTheOtherWay(direction))
        {
            // A line and its reverse are one line.
            direction = [.. direction.Select(component => -component)];
        }

        // The start point's offset along the line's own direction.
        var along = start.Zip(direction, (point, unit) => point * unit).Sum();

        // Start minus its offset along the line gives the line's point nearest the origin,
        // whichever two points were given. From (1, 2) to (3, 2), the direction is (1, 0), the
        // offset is 1 and this point is (0, 2), so the signature is [1, 0, 0, 2].
        var origin = start.Zip(direction, (point, unit) => point - along * unit).ToArray();

        // The direction and the point each have the line's dimension, so the signature holds 4
        // values for 2D or 6 for 3D.
        var signature = new List<double>(2 * start.Length);
        signature.AddRange(direction.Select(Round));
        signature.AddRange(origin.Select(Round));
        return [.. signature];
    }

    // The direction's first component that does not round to zero decides it.
    internal static bool PointsTheOtherWay(double[] direction)
    {
        foreach (var component in direction)
        {
            // Components that round to zero are skipped. A leftover like -1e-9 from one pair of
            // points must not flip a direction that another pair of the same line leaves
            // unflipped.
            if (Math.Round(component, Decimals) != 0)
            {
                return component < 0;
            }
        }

        return false;
    }

    // Adding 0.0 turns a negative zero into 0.0.
    internal static double Round(double value) => Math.Round(value, Decimals) + 0.0;
}
