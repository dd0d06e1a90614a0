namespace RevitAddin.Core;

/// <summary>
///     Pure pieces of the linked-context contract, tested without the Revit API.
/// </summary>
public static class LinkInstanceReading
{
    /// <summary>
    ///     The link transform as a row-major 4×4 matrix in meters: the basis vectors form
    ///     the rotation's columns and the origin, converted from feet, the translation.
    /// </summary>
    public static IReadOnlyList<double> RowMajorMeters(
        PointXYZ originFeet, PointXYZ basisX, PointXYZ basisY, PointXYZ basisZ) =>
    [
        basisX.X, basisY.X, basisZ.X, RevitLengthUnits.ToMeters(originFeet.X),
        basisX.Y, basisY.Y, basisZ.Y, RevitLengthUnits.ToMeters(originFeet.Y),
        basisX.Z, basisY.Z, basisZ.Z, RevitLengthUnits.ToMeters(originFeet.Z),
        0, 0, 0, 1,
    ];

    /// <summary>
    ///     Link document version token: the version guid and the number of saves, joined
    ///     by a colon.
    /// </summary>
    public static string VersionStamp(Guid versionGuid, int numberOfSaves) =>
        FormattableString.Invariant($"{versionGuid:D}:{numberOfSaves}");
}
