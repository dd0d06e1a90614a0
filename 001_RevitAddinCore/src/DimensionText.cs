using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// What an element's wire says about its size – and what a model designer should
/// take from it to do better next time.
/// </summary>
/// <remarks>
/// The wire carries the <i>resolved</i> size of an element - its type defaults where
/// it sent none - and never says where a dimension came from. So the text names
/// nothing a file might not carry; it says what the type measures <i>and leaves open
/// whether that answers this element's question</i>. Metres throughout, because that
/// is what the wire uses and what the checker compares against.
/// </remarks>
public static class DimensionText
{
    /// <summary>An authored section, by the authored values' presence - zero
    /// (none found) is absence too.</summary>
    public static string Authored(double widthMeters, double heightMeters)
    {
        // Negative values count as absent, like zero.
        var width = widthMeters > 0;
        var height = heightMeters > 0;
        // For example, 0.3 and 0.45 give "0.300x0.450 m", and 0.3 and 0 give "0.300 m wide".
        return width && height ? $"{Meters(widthMeters)}x{Meters(heightMeters)} m"
            : width ? $"{Meters(widthMeters)} m wide"
            : height ? $"{Meters(heightMeters)} m high"
            : "an unspecified size";
    }

    /// <summary>Section dimensions the client measured, by their presence.</summary>
    public static string Measured(double? widthMeters, double? heightMeters) => (widthMeters, heightMeters) switch
    {
        (not null, not null) => $"{Meters(widthMeters.Value)}x{Meters(heightMeters.Value)} m",
        (not null, null) => $"{Meters(widthMeters.Value)} m wide; this type reports no height",
        (null, not null) => $"{Meters(heightMeters.Value)} m high; this type reports no width",
        _ => "this type reports no cross-section dimensions",
    };

    /// <summary>
    /// Plan counterpart of Authored, for width and depth. Zero or negative means absent.
    /// </summary>
    public static string AuthoredPlan(double widthMeters, double depthMeters)
    {
        var width = widthMeters > 0;
        var depth = depthMeters > 0;
        return width && depth ? $"{Meters(widthMeters)}x{Meters(depthMeters)} m" : width ? $"{Meters(widthMeters)} m wide" : depth ? $"{Meters(depthMeters)} m deep" : "an unspecified size";
    }

    /// <summary>
    /// Unlike the authored forms, only null marks absence here, so a measured zero still prints as
    /// "0.000".
    /// </summary>
    public static string MeasuredPlan(double? widthMeters, double? depthMeters) => (widthMeters, depthMeters) switch
    {
        (not null, not null) => $"{Meters(widthMeters.Value)}x{Meters(depthMeters.Value)} m",
        (not null, null) => $"{Meters(widthMeters.Value)} m wide; this type reports no depth",
        (null, not null) => $"{Meters(depthMeters.Value)} m deep; this type reports no width",
        _ => "this type reports no plan dimensions",
    };

    /// <summary>
    /// Null leaves the size unchanged, while zero or negative depth is stated as not reported. For
    /// example, "0.300x0.450 m" with 0.2 gives "0.300x0.450 m, 0.200 m deep".
    /// </summary>
    public static string WithDepth(string size, double? depthMeters) =>
        depthMeters is not { } depth ? size : depth > 0 ? $"{size}, {Meters(depth)} m deep" : $"{size}, no depth reported";

    /// <summary>A height the plan-first breakdown did not show, stated for the type's
    /// resolved value rather than any one instance's parameter.</summary>
    public static string High(double meters) => $"{Meters(meters)} m high";

    /// <summary>True when neither measurement is present.</summary>
    public static bool NothingMeasured(double? widthMeters, double? heightMeters) =>
        widthMeters is null && heightMeters is null;

    /// <summary>
    /// Invariant culture keeps a period as the decimal mark under any locale. F3 rounds to the
    /// millimetre.
    /// </summary>
    private static string Meters(double meters) => meters.ToString("F3", CultureInfo.InvariantCulture);
}
