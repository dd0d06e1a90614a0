namespace RevitAddin.Core;

/// <summary>
/// L3 fixed spec-mapping tables for roof edge slopes (kind 15/16). These produce
/// MACHINE FORM parameters for the emitted slope expression only — per-instance
/// values computed from actual geometry — and never orientation/role words.
/// The reverse contract is runtime TYPE plus signed rise/run; geometry is rebuilt
/// from edge.Geometry.Length culled to that identity when natural ids shift.
/// </summary>
public static class RoofSlopeSpec
{
    /// <summary>
    /// For example, π/4 radians gives a ratio of 1.0.
    /// </summary>
    public static double RatioFromAngleRadians(double angleRadians) => Math.Tan(angleRadians);

    /// <summary>
    /// A zero run gives 0 instead of an infinite or NaN ratio. Rise 3 over run 4 gives 0.75.
    /// </summary>
    public static double RatioFromRiseRun(double rise, double run) =>
        run == 0 ? 0 : rise / run;
}
