namespace RevitAddin.Core;

/// <summary>
/// One point-placed element's design-side placement: its plan position in
/// meters, and its height and rotation, each Null where the command kind
/// carries none.
/// </summary>
public readonly record struct DesignPlacement(PointXY Position, double? HeightMeters, double? RotationRadians)
{
    /// <summary>
    /// The command's placement point and rotation. Identity exactness is
    /// the caller's pairing rule: a command paired by exact pre-sync
    /// ElementId reads back never translated, a command paired by a
    /// tolerance search may differ by a tolerance residue.
    /// </summary>
    public static DesignPlacement Of(IElementCommand command) => command switch
    {
        CreateColumnCommand column => new(new PointXY(column.LocationXMeters, column.LocationYMeters), null, column.RotationZRadians),
        CreateFamilyCommand family => new(new PointXY(family.LocationXMeters, family.LocationYMeters), family.LocationZMeters, family.RotationZRadians),
        CreateFootingCommand footing => new(new PointXY(footing.LocationXMeters, footing.LocationYMeters), footing.LocationZMeters, null),
        CreateElevatorCommand elevator => new(new PointXY(elevator.OriginXMeters, elevator.OriginYMeters), elevator.OriginZMeters, null),
        _ => throw new ArgumentOutOfRangeException(nameof(command), command?.Kind, "not a point-placed kind"),
    };
}
