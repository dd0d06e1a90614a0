namespace RevitAddin.Core;

/// <summary>
/// The DSL's open-string <c>kind</c> read at the column gate: only
/// <c>architectural</c> names an architectural column; everything else
/// (including <c>structural</c> and any unnamed future kind) is structural.
/// </summary>
public static class ColumnKindResolution
{
    /// <summary>The design's name for a column of this kind (identity keys carry it).</summary>
    public static string ToDslKind(ColumnKind kind)
        => kind is ColumnKind.Architectural ? "architectural" : "structural";

    /// <summary>The column kind a DSL <c>kind</c> string names.</summary>
    public static ColumnKind Classify(string dslKind)
        => dslKind == "architectural" ? ColumnKind.Architectural : ColumnKind.Structural;
}
