namespace RevitAddin.Core;

/// <summary>
/// How a grid line reads back to the vocabulary the design is written in, the gate every
/// comparison of an existing grid's data to the state sits behind
/// (<c>Fences/FenceLayout.cs</c>'s, for the curtain).
/// </summary>
public static class CurtainGridLayout
{
    /// <summary>
    /// <paramref name="dslLayout"/> as what Revit reports, or null where the layout is not
    /// one the schema admits &#x2014; a spelling this build would never have written, so a grid
    /// carrying one is refused rather than matched (<c>Fences/FenceLayout.cs</c>).
    /// </summary>
    public static CurtainSpacingLayout? ClassifyLayout(string dslLayout) => dslLayout switch
    {
        "fixed_distance" => CurtainSpacingLayout.FixedDistance,
        "fixed_number" => CurtainSpacingLayout.FixedNumber,
        "maximum_spacing" => CurtainSpacingLayout.MaximumSpacing,
        _ => null,
    };

    /// <summary>
    /// <paramref name="dslJustification"/> as the alignment Revit reports, or null where
    /// the spelling is not one the schema admits.
    /// </summary>
    public static CurtainGridAlign? ClassifyAlign(string dslJustification) => dslJustification switch
    {
        "beginning" => CurtainGridAlign.Beginning,
        "center" => CurtainGridAlign.Center,
        "end" => CurtainGridAlign.End,
        _ => null,
    };

    /// <summary>Whether a grid's cells carry its spacing as a distance.</summary>
    public static bool IsDistanceLayout(CurtainSpacingLayout layout)
        => layout is CurtainSpacingLayout.FixedDistance or CurtainSpacingLayout.MaximumSpacing;

    /// <summary>The grid's <c>layout</c> value for a layout Revit reports.</summary>
    public static string ToDslLayout(CurtainSpacingLayout layout) => layout switch
    {
        CurtainSpacingLayout.FixedDistance => "fixed_distance",
        CurtainSpacingLayout.FixedNumber => "fixed_number",
        _ => "maximum_spacing",
    };

    /// <summary>The grid's <c>justification</c> value for an alignment Revit reports.</summary>
    public static string ToDslAlign(CurtainGridAlign align) => align switch
    {
        CurtainGridAlign.Beginning => "beginning",
        CurtainGridAlign.Center => "center",
        _ => "end",
    };
}
