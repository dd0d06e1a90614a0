/*
 * Decides whether a length parameter drives a placed instance's span by comparing its bounding box
 * before and after a probe change of stepMeters. Classify turns each of the six bound shifts into
 * a per-metre rate, finds the growth of max over min on each axis, and keeps the axis with the
 * largest magnitude. Malformed input or a gain under MinSpanGain yields null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Measured length-parameter span drivers of placed instances.
/// </summary>
public sealed record InstanceLengthParamFact(
    string Name,
    double DefaultMeters,
    string Axis,
    double SpanGain,
    IReadOnlyList<double> DeltaBoundsPerMeter);

/// <summary>
/// Planning-time step-scaled axial extent classification. It names measured span drivers only; it mints no
/// drawing or parameter value.
/// </summary>
public static class InstanceLengthParamPlan
{
    public const double ProbeStepMeters = 0.1;
    public const double MinSpanGain = 0.5;
    private const double MinStepMagnitude = 1e-6;

    /// <summary>
    /// Bounds are read as three minimums (x, y, z) followed by three maximums, matching the indices
    /// used for the extents below.
    /// </summary>
    public static InstanceLengthParamFact? Classify(string name, double defaultMeters, double stepMeters, double[] defaultBounds, double[] probedBounds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(defaultBounds);
        ArgumentNullException.ThrowIfNull(probedBounds);
        if (defaultBounds.Length != 6 || probedBounds.Length != 6)
        {
            return null;
        }

        if (!double.IsFinite(defaultMeters) || !double.IsFinite(stepMeters) || Math.Abs(stepMeters) < MinStepMagnitude)
        {
            return null;
        }

        var delta = new double[6];
        for (int i = 0; i < 6; i++)
        {
            if (!double.IsFinite(defaultBounds[i]) || !double.IsFinite(probedBounds[i]))
            {
                return null;
            }

            // Example: a 0.1 m step that moves max x by 0.05 and min x by -0.05 gives rates of 0.5
            // and -0.5, so xExtent is 1.0.
            delta[i] = Math.Round((probedBounds[i] - defaultBounds[i]) / stepMeters, 6);
        }

        double xExtent = Math.Round(delta[3] - delta[0], 6);
        double yExtent = Math.Round(delta[4] - delta[1], 6);
        double zExtent = Math.Round(delta[5] - delta[2], 6);
        string axis = "x";
        double spanGain = xExtent;
        // Strict comparisons keep the earlier axis on a tie, so x wins over y and y over z.
        if (Math.Abs(yExtent) > Math.Abs(spanGain))
        {
            axis = "y";
            spanGain = yExtent;
        }

        if (Math.Abs(zExtent) > Math.Abs(spanGain))
        {
            axis = "z";
            spanGain = zExtent;
        }

        // spanGain keeps its sign, and only its size is tested here.
        if (Math.Abs(spanGain) < MinSpanGain)
        {
            return null;
        }

        return new InstanceLengthParamFact(
            name,
            Math.Round(defaultMeters, 6),
            axis,
            spanGain,
            delta);
    }
}
