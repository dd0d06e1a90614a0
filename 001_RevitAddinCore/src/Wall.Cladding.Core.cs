namespace RevitAddin.Core;

/// <summary>One exterior cladding run measured along its wall axis.</summary>
/// <param name="OriginFeet">Axis start at <see cref="StartFeet" />.</param>
/// <param name="Tangent">Unit vector from <see cref="StartFeet" /> to <see cref="EndFeet" />.</param>
/// <param name="Outward">Unit vector from the interior wall face toward the cladding surface.</param>
/// <param name="CenterFeet">Axial midpoint.</param>
/// <param name="StartFeet">Axial start.</param>
/// <param name="EndFeet">Axial end.</param>
/// <param name="NearFeet">Face-near edge of the cladding band.</param>
/// <param name="FarFeet">Face-far edge of the cladding band.</param>
/// <param name="HostBaseFeet">Host wall base elevation.</param>
/// <param name="NormalOffsetFeet">Measured visual offset past the interior wall face; zero for none.</param>
/// <param name="Face">Canonical wall-side marker recorded on the model.</param>
public sealed record CladdingMeasuredAxis(
    Vec3 OriginFeet,
    Vec3 Tangent,
    Vec3 Outward,
    double CenterFeet,
    double StartFeet,
    double EndFeet,
    double NearFeet,
    double FarFeet,
    double HostBaseFeet,
    double NormalOffsetFeet,
    string Face)
{
    /// <summary>Build generator-neutral cladding evidence from this measured axis.</summary>
    public WallCladdingPatchSpec ToPatch(
        double bottomFeet,
        double topFeet,
        EquatableArray<PointXY> outline,
        EquatableArray<WallPatchRing> openings,
        WallCladdingPatchSpec? source)
        => new(
            RevitLengthUnits.ToMeters(StartFeet),
            RevitLengthUnits.ToMeters(EndFeet),
            RevitLengthUnits.ToMeters(bottomFeet - HostBaseFeet),
            RevitLengthUnits.ToMeters(topFeet - HostBaseFeet),
            Face,
            outline,
            openings,
            RevitLengthUnits.ToMeters(NormalOffsetFeet),
            source?.ColumnFace,
            default);
}
