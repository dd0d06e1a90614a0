namespace RevitAddin.Core;

/// <summary>
/// One write that the mint path would perform on a candidate type to bring it up to spec. The value
/// is a plain double in meters. The caller owns the unit conversion before the actual parameter
/// write. Nothing here touches the Revit API.
/// </summary>
public readonly record struct SymbolParamWrite(SymbolDimension Dimension, double ValueMeters);

/// <summary>
/// The pure decision of what a mint would need to write to bring a candidate type up to a requested
/// size. It also holds the tolerances used to compare requested and current values. Nothing here
/// touches the Revit API.
/// </summary>
public static class SymbolParamPlan
{
    /// <summary>
    /// Absolute tolerance, in meters, for "does this dimension already match?" — 0.1 mm.
    /// It is used by <see cref="Matches"/>.
    /// </summary>
    public const double ToleranceMeters = 0.0001;

    /// <summary>
    /// Tighter tolerance for a value that was written and then read back. Such a value should match
    /// to within round-trip precision, not to within <see cref="ToleranceMeters"/>.
    /// </summary>
    public const double WriteVerifyToleranceMeters = 0.000001;

    /// <summary>
    /// True when <paramref name="aMeters"/> and <paramref name="bMeters"/> differ by no more than
    /// <see cref="ToleranceMeters"/>. This is an absolute test, not a ratio test.
    /// </summary>
    public static bool Matches(double aMeters, double bMeters) =>
        Math.Abs(aMeters - bMeters) <= ToleranceMeters;

    /// <summary>
    /// <see cref="Matches"/> against <see cref="WriteVerifyToleranceMeters"/> instead. Use it for a
    /// value that was explicitly written and then read back.
    /// </summary>
    public static bool MatchesWrittenValue(double aMeters, double bMeters) =>
        Math.Abs(aMeters - bMeters) <= WriteVerifyToleranceMeters;

    /// <summary>
    /// Returns the first strictly positive reading in <paramref name="readingsInOrder"/>, skipping
    /// null and non-positive entries. Returns null if none qualifies.
    /// </summary>
    /// <param name="readingsInOrder">The candidate readings, in order of preference.</param>
    public static double? FirstPositiveReading(IEnumerable<double?> readingsInOrder)
    {
        foreach (var reading in readingsInOrder)
        {
            // The pattern is false for null, zero, negatives and NaN, so none of them is ever
            // returned.
            if (reading is > 0)
            {
                // Order decides the result: a later reading is ignored once an earlier positive
                // one is found.
                return reading;
            }
        }
        return null;
    }

    /// <summary>
    /// Composes the parameter writes needed to bring a candidate type from its current width,
    /// height, depth and section to the requested ones.
    /// <para>
    /// A dimension that already <see cref="Matches"/> needs no write and is left out of the result.
    /// A non-positive width or height request, or a missing or non-positive depth request, is also
    /// left out.
    /// </para>
    /// <para>
    /// A <see langword="null"/> current value means the parameter was not found. In that case a
    /// write is always produced for that dimension instead of assuming it already matches.
    /// </para>
    /// <para>
    /// Section writes come from <paramref name="requestedISection"/> compared against
    /// <paramref name="currentISection"/>.
    /// </para>
    /// </summary>
    public static IReadOnlyList<SymbolParamWrite> Plan(
        double requestedWidthM,
        double requestedHeightM,
        double? currentWidthM,
        double? currentHeightM,
        ISectionDimensions? requestedISection = null,
        ISectionDimensions? currentISection = null,
        double? requestedDepthM = null,
        double? currentDepthM = null)
    {
        // Capacity 2 is only an initial size; depth and section writes grow the list. Writes come
        // out in the order width, height, depth, then section.
        var writes = new List<SymbolParamWrite>(2);
        // A non-positive width means it was not requested, and a null current reading forces a
        // write. Example: a request of 0.9 against 0.90005 differs by 0.00005, which is within
        // ToleranceMeters, so no write is added; against 0.9002 a write is added.
        if (requestedWidthM > 0 && (currentWidthM is not double w || !Matches(requestedWidthM, w)))
        {
            writes.Add(new SymbolParamWrite(SymbolDimension.Width, requestedWidthM));
        }
        if (requestedHeightM > 0 && (currentHeightM is not double h || !Matches(requestedHeightM, h)))
        {
            writes.Add(new SymbolParamWrite(SymbolDimension.Height, requestedHeightM));
        }
        // A null or non-positive depth request is skipped, the same as a non-positive width.
        if (requestedDepthM is > 0 && (currentDepthM is not double d || !Matches(requestedDepthM.Value, d)))
        {
            writes.Add(new SymbolParamWrite(SymbolDimension.Depth, requestedDepthM.Value));
        }
        // Without a requested section, no section writes are produced, whatever the current
        // section is.
        if (requestedISection != null)
        {
            writes.AddRange(requestedISection.WritesAgainst(currentISection));
        }

        return writes;
    }
}
