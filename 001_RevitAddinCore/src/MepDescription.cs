using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// A piping or duct system a curve belongs to, accepted as given.
/// </summary>
/// <param name="Name">The system's name.</param>
/// <param name="Classification">The system's classification.</param>
/// <param name="SystemTypeName">The name of the system's type.</param>
public sealed record MepRunSystem(
    string Name,
    MepSystemClassification Classification,
    string SystemTypeName);

/// <summary>
/// A duct, pipe, cable tray or conduit to create between two points.
/// </summary>
/// <param name="SourceName">The source element's name, so results order by declaration.</param>
/// <param name="Curve">Which kind of curve to create.</param>
/// <param name="StartMeters">The start point, in metres.</param>
/// <param name="EndMeters">The end point, in metres.</param>
/// <param name="LevelElevationMeters">The elevation of the curve's level, in metres.</param>
/// <param name="LevelName">The level the curve is placed on.</param>
/// <param name="Shape">The section's shape; must agree with which section is set.</param>
/// <param name="DiameterMeters">Circular section; null for rectangular.</param>
/// <param name="WidthMeters">Rectangular section width; null for circular.</param>
/// <param name="HeightMeters">Rectangular section height; null for circular.</param>
/// <param name="InsulationThicknessMeters">Insulation thickness, in metres.</param>
/// <param name="LiningThicknessMeters">Lining thickness, in metres.</param>
/// <param name="TypeName">The curve's type name, or empty for the default type.</param>
/// <param name="System">The system the curve belongs to, or <c>null</c>.</param>
/// <param name="Joints">The open ends the curve reaches, as given.</param>
/// <param name="SystemEvidence">Where the system is stated; echoed as-is.</param>
public sealed record CreateMepCurveCommand(
    string SourceName,
    MepCurveKind Curve,
    PointXYZ StartMeters,
    PointXYZ EndMeters,
    double LevelElevationMeters,
    LevelRef LevelName,
    ConnectorShape Shape,
    double? DiameterMeters,
    double? WidthMeters,
    double? HeightMeters,
    double InsulationThicknessMeters = 0,
    double LiningThicknessMeters = 0,
    RevitName TypeName = default,
    MepRunSystem? System = null,
    EquatableArray<MepRunJoint> Joints = default,
    EvidenceStampPlan? SystemEvidence = null) : IElementCommand
{
    /// <inheritdoc/>
    /// <remarks>
    /// Always <see cref="TypeAuthority.Stated"/>.
    /// </remarks>
    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <inheritdoc/>
    public string Kind => Curve switch
    {
        MepCurveKind.Duct => "duct",
        MepCurveKind.Pipe => "pipe",
        MepCurveKind.CableTray => "cable_tray",
        MepCurveKind.Conduit => "conduit",
        _ => throw new ArgumentOutOfRangeException(nameof(Curve), Curve, "unknown MEP curve kind"),
    };

    /// <inheritdoc/>
    /// <remarks>
    /// The start point.
    /// </remarks>
    public PointXY? PrimaryAnchor => new(StartMeters.X, StartMeters.Y);

    /// <inheritdoc/>
    /// <remarks>
    /// <see cref="Joints"/> translate too: a joint is a point on
    /// the curve a translation would otherwise leave behind.
    /// </remarks>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) => this with
    {
        StartMeters = StartMeters with { X = StartMeters.X + dxMeters, Y = StartMeters.Y + dyMeters },
        EndMeters = EndMeters with { X = EndMeters.X + dxMeters, Y = EndMeters.Y + dyMeters },
        Joints = new EquatableArray<MepRunJoint>([.. Joints.Select(joint => joint with
        {
            AtMeters = joint.AtMeters with
            {
                X = joint.AtMeters.X + dxMeters,
                Y = joint.AtMeters.Y + dyMeters,
            },
        })]),
    };

    /// <summary>
    /// The same command moved onto a level at another elevation: the level datum,
    /// both ends and every joint's height shift by the same difference.
    /// </summary>
    public CreateMepCurveCommand OnLevelAt(double levelMeters)
    {
        // The shift is relative to the current level, so heights above the level are kept. For
        // example, moving from a level at 3.0 to one at 6.5 gives dz 3.5, and a start Z of 3.2
        // becomes 6.7.
        var dz = levelMeters - LevelElevationMeters;
        // X and Y are left untouched; only heights and the level datum change.
        return this with
        {
            LevelElevationMeters = levelMeters,
            StartMeters = StartMeters with { Z = StartMeters.Z + dz },
            EndMeters = EndMeters with { Z = EndMeters.Z + dz },
            Joints = new EquatableArray<MepRunJoint>([.. Joints.Select(joint => joint with
            {
                AtMeters = joint.AtMeters with { Z = joint.AtMeters.Z + dz },
            })]),
        };
    }

    /// <summary>
    /// Whether this section differs from another's: a different shape, or any
    /// dimension set on one side only or differing by more than the grain.
    /// </summary>
    public bool SectionDiffers(CreateMepCurveCommand other)
    {
        // A null other throws here rather than failing later on a member access.
        ArgumentNullException.ThrowIfNull(other);
        // Shape is checked first, so a change between circular and rectangular counts as a
        // difference whatever the dimensions say.
        return Shape != other.Shape
            || Differs(DiameterMeters, other.DiameterMeters)
            || Differs(WidthMeters, other.WidthMeters)
            || Differs(HeightMeters, other.HeightMeters);
    }

    /// <summary>Compares two optional dimensions to within one micrometre.</summary>
    private static bool Differs(double? a, double? b)
    {
        // Both values are unwrapped only when both are present; otherwise the null rule below
        // decides.
        if (a is not { } x || b is not { } y)
        {
            // With at least one side null, nullable comparison applies: both null counts as equal,
            // while a value on one side only counts as differing, so a rectangular width never
            // matches a missing width.
            return a != b;
        }

        // The tolerance is one micrometre, so 0.1000005 and 0.1 do not differ (gap 5E-7), but
        // 0.100002 and 0.1 do (gap 2E-6).
        return Math.Abs(x - y) > 1E-6;
    }
}
