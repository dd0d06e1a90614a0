namespace RevitAddin.Core;

/// <summary>
/// Where a covering's local coordinates live, and which wall assembly transfers onto it.
///
/// A covering's boundary is authored in the frame of the wall it covers (metres). Where the frame
/// sits in the model, and what assembly it was read from, are this value's business — not the
/// boundary's.
///
/// Stateless by design: the frame is a value, so every caller asking the same question gets the
/// same answer.
/// </summary>
/// <param name="OriginMeters">The boundary's local origin in the model's world plan, metres.</param>
/// <param name="AssemblySource">Where the wall's assembly lives. Null when the transfer has
/// nothing to transfer.</param>
public readonly record struct FlooringCoveringFrame(
    PointXY OriginMeters,
    SourceWallAssemblySpec? AssemblySource = null)
{
    /// <summary>The boundary's point in the model's world plan, metres.</summary>
    public PointXY ToWorld(PointXY local) => new(local.X + OriginMeters.X, local.Y + OriginMeters.Y);

    /// <summary>A world plan point in the boundary's frame, metres.</summary>
    public PointXY ToLocal(PointXY world) => new(world.X - OriginMeters.X, world.Y - OriginMeters.Y);

    /// <summary>The same frame, moved by a world-plan offset in metres.</summary>
    public FlooringCoveringFrame TranslatedBy(double dx, double dy) => new(
        new PointXY(OriginMeters.X + dx, OriginMeters.Y + dy),
        AssemblySource);

    /// <summary>
    /// A covering's native top bound: the base offset plus the thickness. The offset can stand above
    /// or below the level.
    /// </summary>
    public static double NativeTop(double baseOffsetMeters, double thicknessMeters) =>
        baseOffsetMeters + thicknessMeters;

    /// <summary>
    /// The base offset a read implies: its top offset minus its actual thickness.
    /// </summary>
    public static double SourceBase(double topOffsetMeters, double actualThicknessMeters) =>
        topOffsetMeters - actualThicknessMeters;
}
