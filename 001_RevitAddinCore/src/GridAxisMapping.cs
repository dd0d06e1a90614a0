namespace RevitAddin.Core;

/// <summary>Classifies a grid line by the axis it mostly runs along.</summary>
public static class GridAxisMapping
{
    /// <summary>True only when the grid runs predominantly along the X axis.</summary>
    public static bool IsU(double startX, double startY, double endX, double endY)
    {
        double deltaX = Math.Abs(endX - startX);
        double deltaY = Math.Abs(endY - startY);
        // The comparison is strict, so an exact diagonal such as (0,0)–(3,3), or a zero-length
        // line, is not U.
        return deltaX > deltaY;
    }
}

/// <summary>One grid correction in decimal feet: a rotation about a pivot and a translation.</summary>
public readonly record struct GridAxisEditPlan(
    double RotationRadians,
    PointXYZ PivotFeet,
    double TranslateXFeet,
    double TranslateYFeet)
{
    /// <summary>
    /// These are exact comparisons, so any nonzero value counts, however small.
    /// </summary>
    public bool Rotates => RotationRadians != 0.0;

    public bool Translates => TranslateXFeet != 0.0 || TranslateYFeet != 0.0;

    public bool MovesTheLine => Rotates || Translates;
}
