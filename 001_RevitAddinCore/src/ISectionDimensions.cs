/*
 * Describes an I-section by its four main dimensions plus an optional web fillet, all in meters.
 * It validates raw measurements into a record, mints a type-name suffix from the three plate
 * values in millimeters or inches, and plans parameter writes for the plates that differ from the
 * current type. It reports the profile back as a changed field only for minted types with no
 * fillet.
 */
using System;

namespace RevitAddin.Core;

public sealed record ISectionDimensions(
    double WidthMeters,
    double DepthMeters,
    double WebThicknessMeters,
    double FlangeThicknessMeters,
    double WebFilletMeters = 0)
{
    /// <summary>
    /// Matches an inch value carrying a double-quote mark (whole, mixed such as 1 1/2", or a bare
    /// fraction) or a plain decimal, so SuffixPattern accepts suffixes minted in either unit.
    /// </summary>
    private const string PlateNumber = @"(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?)";

    internal const string SuffixPattern =
        @"I tw" + PlateNumber + @" tf" + PlateNumber + @" r" + PlateNumber;

    public string MintSuffix => MintSuffixIn(inches: false);

    public string MintSuffixIn(bool inches)
    {
        string plate(double meters) => inches
            ? MintedTypeName.Inches(meters)
            : MintedTypeName.Millimeters(meters);

        return $"I tw{plate(WebThicknessMeters)} tf{plate(FlangeThicknessMeters)} r{plate(WebFilletMeters)}";
    }

    public System.Collections.Generic.IReadOnlyList<ChangedField> ReverseFields(
        string key, bool isMinted)
    {
        // The reported profile has no fillet entry, so a nonzero fillet could not round-trip and
        // nothing is reported.
        if (!isMinted || !SymbolParamPlan.MatchesWrittenValue(WebFilletMeters, 0))
        {
            return Array.Empty<ChangedField>();
        }

        return new[]
        {
            new ChangedField(key, "profile", new System.Collections.Generic.Dictionary<string, object>
            {
                ["kind"] = "i_shape",
                ["flange_width"] = WidthMeters,
                ["overall_depth"] = DepthMeters,
                ["web_thickness"] = WebThicknessMeters,
                ["flange_thickness"] = FlangeThicknessMeters,
            }, 0L),
        };
    }

    public static ISectionDimensions? FromProfile(Wire.IProfile? profile) =>
        profile is Wire.IShapeProfile shape
            ? FromMeasurements(shape.FlangeWidth, shape.OverallDepth, shape.WebThickness, shape.FlangeThickness, 0)
            : null;

    /// <summary>
    /// Also requires the web to be narrower than the flanges and the two flanges to fit within the
    /// depth: depth 0.3 with flange 0.15 gives 2 × 0.15 = 0.3, which is not below 0.3, so the
    /// result is null.
    /// </summary>
    public static ISectionDimensions? FromMeasurements(double? width, double? depth, double? web, double? flange, double? fillet) =>
        width is > 0 and var w
            && depth is > 0 and var d
            && web is > 0 and var tw
            && flange is > 0 and var tf
            && fillet is >= 0 and var r
            && double.IsFinite(w) && double.IsFinite(d) && double.IsFinite(r)
            && tw < w && 2 * tf < d
            ? new ISectionDimensions(w, d, tw, tf, r)
            : null;

    /// <summary>
    /// Only the three plate dimensions are compared. Width and depth are never written, and a null
    /// current writes all three plates.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SymbolParamWrite> WritesAgainst(ISectionDimensions? current)
    {
        var writes = new System.Collections.Generic.List<SymbolParamWrite>();
        void add(SymbolDimension dimension, double requested, double? actual)
        {
            if (actual is null || !SymbolParamPlan.MatchesWrittenValue(requested, actual.Value))
            {
                writes.Add(new SymbolParamWrite(dimension, requested));
            }
        }

        add(SymbolDimension.WebThickness, WebThicknessMeters, current?.WebThicknessMeters);
        add(SymbolDimension.FlangeThickness, FlangeThicknessMeters, current?.FlangeThicknessMeters);
        add(SymbolDimension.WebFillet, WebFilletMeters, current?.WebFilletMeters);
        return writes;
    }
}
