namespace RevitAddin.Core;

/// <summary>
/// Maps DSL join types to Revit's wall join type indices: butt 0, miter 1, squareoff 2.
/// Anything else maps to miter, in both directions.
/// </summary>
public static class WallJoinMapping
{
    /// <summary>
    /// Butt is index 0, and "butt" maps here, so butt and Revit's automatic join share one index.
    /// </summary>
    public const int RevitAutoJoinIndex = 0; // butt

    public const int DslDefaultJoinIndex = 1; // miter

    /// <summary>
    /// Matching is exact, so "Butt" or a null type falls through to miter.
    /// </summary>
    public static int ToRevitIndex(string joinType) => joinType switch
    {
        "butt" => RevitAutoJoinIndex,
        "miter" => 1,
        "squareoff" => 2,
        _ => DslDefaultJoinIndex,
    };

    public static string FromRevitIndex(int index) => index switch
    {
        RevitAutoJoinIndex => "butt",
        1 => "miter",
        2 => "squareoff",
        _ => "miter",
    };
}
