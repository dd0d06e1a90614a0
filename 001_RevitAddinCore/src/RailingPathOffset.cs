/*
 * Holds a rail path's offset from its host path, as derived in RailingPath, and compares two
 * offsets: direction flags must be equal, lateral and vertical values within a fixed tolerance.
 */
namespace RevitAddin.Core;

/// <summary>栏杆路径相对宿主路径的偏移：横向、竖向与是否反向。</summary>
public readonly record struct RailingPathOffset(
    double LateralFeet,
    double VerticalFeet,
    bool Reversed)
{
    private const double CoincidenceToleranceFeet = 0.003280839895013123;

    /// <summary>离散方向必须完全一致；横向与高度分别使用固定容差。</summary>
    public bool Matches(RailingPathOffset other) =>
        Reversed == other.Reversed
        && Math.Abs(LateralFeet - other.LateralFeet) < CoincidenceToleranceFeet
        && Math.Abs(VerticalFeet - other.VerticalFeet) < CoincidenceToleranceFeet;
}
