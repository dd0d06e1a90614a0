/*
 * Three layouts; Fixed aliases FixedDistance and FixedCount aliases FixedNumber.
 */
namespace RevitAddin.Core;

public enum CurtainSpacingLayout
{
    FixedDistance,
    FixedNumber,
    MaximumSpacing,
    Fixed = FixedDistance,
    FixedCount = FixedNumber,
}
