namespace RevitAddin.Core;

/// <summary>
/// Plans the writes to a column's base and top offset carrier parameters, which hold the
/// declared offsets (in the command's meters) for export.
/// </summary>
public static class ColumnIfcCarrierPlan
{
    /// <summary>The column's Base-Offset carrier parameter name.</summary>
    public const string BaseOffsetParameter = "FennoRa_ColumnBaseOffset";

    /// <summary>The column's Top-Offset carrier parameter name.</summary>
    public const string TopOffsetParameter = "FennoRa_ColumnTopOffset";

    /// <summary>
    /// One micrometre; a closer reading counts as already at the target.
    /// </summary>
    private const double ToleranceMeters = 1e-6;

    /// <summary>
    /// The writes for a column's own carriers. An absent declared value, an absent or read-only
    /// carrier, and a value already at the target write nothing; a carrier with no value counts
    /// as zero.
    /// </summary>
    public static IReadOnlyList<StampWrite> Writes(
        double? baseOffsetMeters,
        StampParameterReading? baseCarrier,
        double? topOffsetMeters,
        StampParameterReading? topCarrier)
    {
        var writes = new List<StampWrite>();
        // A base write, when present, always comes before the top write.
        writes.AddRange(Write(BaseOffsetParameter, baseOffsetMeters, baseCarrier));
        writes.AddRange(Write(TopOffsetParameter, topOffsetMeters, topCarrier));
        return writes;
    }

    /// <summary>
    /// The carrier parameters whose declared field was released.
    /// </summary>
    public static IReadOnlyList<string> Released(IReadOnlyCollection<ElementField> fields)
    {
        // Base is listed before top; any other field adds nothing.
        string[] baseNames = fields.Contains(ElementField.BaseOffset) ? [BaseOffsetParameter] : [];
        string[] topNames = fields.Contains(ElementField.TopOffset) ? [TopOffsetParameter] : [];
        return [.. baseNames, .. topNames];
    }

    private static IEnumerable<StampWrite> Write(string parameter, double? meters, StampParameterReading? carrier)
    {
        // An absent target, a missing carrier or a read-only carrier writes nothing.
        if (meters is not { } target || carrier is not { IsWritable: true }) return [];
        // A carrier with no number matches only an exact 0.0 target, so a target of 0 writes
        // nothing but a target of 1e-7 still writes. With 0.3 stored, a target of 0.3000004 writes
        // nothing.
        var unchanged = carrier.Number is { } current
            ? Math.Abs(current - target) <= ToleranceMeters
            : target == 0.0;
        return unchanged
            ? []
            : [new StampWrite(parameter, null, target)];
    }
}
