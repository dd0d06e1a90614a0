// The one add-in-side definition of an import placeholder's contract placement. The location is in
// meters, with Z relative to the level. The rotation is in radians around world axes, as a Z–Y–X
// composition. The Revit frame is in world feet. A reflected frame is read back as unreflected: a box
// shifts its origin by its width, and a mesh is mirrored in X.

using System;

namespace RevitAddin.Core;

/// <summary>
/// Origin in world feet plus three basis vectors; a basis may be left-handed, which ReadPlacement
/// undoes.
/// </summary>
public sealed record ImportPlaceholderFrame(PointXYZ OriginFeet, Vec3 BasisX, Vec3 BasisY, Vec3 BasisZ);

public sealed record ImportPlaceholderPlacement(PointXYZ Location, PointXYZ Rotation, ImportPlaceholderMesh? Mesh = null);

public static class ImportPlaceholderGeometry
{
    /// <summary>
    /// Overwriting is allowed when the live element already sits where the target wants it, or
    /// still sits exactly where the last write put it. Both checks compare canonical, unreflected
    /// frames and mesh shapes, not raw element data.
    /// </summary>
    public static bool CanOverwrite(ImportPlaceholderFrame live, CreateImportPlaceholderCommand lastWritten, CreateImportPlaceholderCommand target) =>
        (SameFrame(CanonicalFrame(live, lastWritten), Frame(target)) && SameMeshShape(live, lastWritten, target))
        || (SameFrame(CanonicalFrame(live, lastWritten), Frame(lastWritten)) && SameMeshShape(live, lastWritten, lastWritten));

    /// <summary>
    /// Placement is compared through frames within tolerance, so rotations that differ by a full
    /// turn still match. Every other command field must be exactly equal, and the mesh read back
    /// from the live frame must equal the target's mesh.
    /// </summary>
    public static bool AlreadyMatches(ImportPlaceholderFrame live, CreateImportPlaceholderCommand retained, CreateImportPlaceholderCommand target) =>
        SameFrame(CanonicalFrame(live, retained), Frame(target))
        && retained.WidthMeters == target.WidthMeters
        && retained.DepthMeters == target.DepthMeters
        && retained.HeightMeters == target.HeightMeters
        && retained.PropertiesJson == target.PropertiesJson
        && retained.IfcType == target.IfcType
        && retained.SourceCategory == target.SourceCategory
        && retained.LevelName == target.LevelName
        && retained.LevelElevationMeters == target.LevelElevationMeters
        && retained.Material == target.Material
        && SameMesh(live, retained, target);

    private static bool SameMesh(ImportPlaceholderFrame frame, CreateImportPlaceholderCommand retained, CreateImportPlaceholderCommand target) =>
        Equals(ReadPlacement(frame, retained).Mesh, target.Mesh);

    /// <summary>
    /// A null mesh from the live frame matches only a null target mesh; otherwise the shape test
    /// uses SameGeometry rather than full record equality.
    /// </summary>
    private static bool SameMeshShape(ImportPlaceholderFrame frame, CreateImportPlaceholderCommand retained, CreateImportPlaceholderCommand target)
    {
        var mesh = ReadPlacement(frame, retained).Mesh;
        if (mesh is null)
        {
            return target.Mesh is null;
        }

        return mesh.SameGeometry(target.Mesh);
    }

    /// <summary>
    /// Reads the placement from the live frame, then rebuilds a frame from it, giving the
    /// right-handed frame a command would produce. Without this, a reflected element could never
    /// compare equal to any command's frame.
    /// </summary>
    private static ImportPlaceholderFrame CanonicalFrame(ImportPlaceholderFrame frame, CreateImportPlaceholderCommand command)
    {
        var placement = ReadPlacement(frame, command);
        return Frame(command with
        {
            LocationXMeters = placement.Location.X,
            LocationYMeters = placement.Location.Y,
            LocationZMeters = placement.Location.Z,
            RotationXRadians = placement.Rotation.X,
            RotationYRadians = placement.Rotation.Y,
            RotationZRadians = placement.Rotation.Z,
        });
    }

    /// <summary>
    /// A negative scalar triple product means a left-handed basis: X (-1,0,0), Y (0,1,0), Z (0,0,1)
    /// gives X×Y = (0,0,-1) and a dot of -1.
    /// </summary>
    public static bool IsReflected(ImportPlaceholderFrame frame) =>
        frame.BasisX.Cross(frame.BasisY).Dot(frame.BasisZ) < 0d;

    /// <summary>
    /// The origin tolerance is in feet; the basis tolerance applies to unit-vector differences.
    /// </summary>
    public static bool SameFrame(ImportPlaceholderFrame left, ImportPlaceholderFrame right) =>
        ElementAxis.Distance(left.OriginFeet, right.OriginFeet) < 1e-07
        && left.BasisX.Minus(right.BasisX).Length < 1e-09
        && left.BasisY.Minus(right.BasisY).Length < 1e-09
        && left.BasisZ.Minus(right.BasisZ).Length < 1e-09;

    public static ImportPlaceholderFrame Frame(CreateImportPlaceholderCommand command) =>
        Frame(
            new PointXYZ(command.LocationXMeters, command.LocationYMeters, command.LocationZMeters),
            new PointXYZ(command.RotationXRadians, command.RotationYRadians, command.RotationZRadians),
            command.LevelElevationMeters);

    /// <summary>
    /// The bases are the columns of Rz(Z)·Ry(Y)·Rx(X). For rotation (0,0,π/2), BasisX is (0,1,0),
    /// BasisY is (-1,0,0) and BasisZ is (0,0,1). Z is moved from level-relative to world meters
    /// before conversion to feet.
    /// </summary>
    public static ImportPlaceholderFrame Frame(PointXYZ location, PointXYZ rotation, double levelElevationMeters)
    {
        var cosX = Math.Cos(rotation.X);
        var sinX = Math.Sin(rotation.X);
        var cosY = Math.Cos(rotation.Y);
        var sinY = Math.Sin(rotation.Y);
        var cosZ = Math.Cos(rotation.Z);
        var sinZ = Math.Sin(rotation.Z);
        return new ImportPlaceholderFrame(
            new PointXYZ(
                RevitLengthUnits.ToFeet(location.X),
                RevitLengthUnits.ToFeet(location.Y),
                RevitLengthUnits.ToFeet(LevelZ.ToWorld(new LevelRelativeZ(location.Z), levelElevationMeters).Meters)),
            new Vec3(cosZ * cosY, sinZ * cosY, -sinY),
            new Vec3(cosZ * sinY * sinX - sinZ * cosX, sinZ * sinY * sinX + cosZ * cosX, cosY * sinX),
            new Vec3(cosZ * sinY * cosX + sinZ * sinX, sinZ * sinY * cosX - cosZ * sinX, cosY * cosX));
    }

    public static ImportPlaceholderPlacement ReadPlacement(ImportPlaceholderFrame frame, CreateImportPlaceholderCommand command) =>
        ReadPlacement(frame, command.LevelElevationMeters, command.Mesh, command.WidthMeters);

    /// <summary>
    /// Inverts Frame: it undoes any reflection, extracts Z–Y–X angles, and converts the origin back
    /// to meters relative to the level.
    /// </summary>
    public static ImportPlaceholderPlacement ReadPlacement(ImportPlaceholderFrame frame, double levelElevationMeters, ImportPlaceholderMesh? mesh, double boxWidthMeters = 0d)
    {
        var basisX = frame.BasisX;
        var basisY = frame.BasisY;
        var basisZ = frame.BasisZ;
        var origin = frame.OriginFeet;
        // A reflected box moves its origin one width along BasisX, then flips BasisX. A reflected
        // mesh keeps its origin and is mirrored in X instead.
        if (IsReflected(frame))
        {
            if (mesh is null)
            {
                var widthFeet = RevitLengthUnits.ToFeet(boxWidthMeters);
                origin = new PointXYZ(origin.X + basisX.X * widthFeet, origin.Y + basisX.Y * widthFeet, origin.Z + basisX.Z * widthFeet);
            }
            else
            {
                mesh = mesh.ReflectedX();
            }

            basisX = basisX.Scaled(-1d);
        }

        // Pitch comes from -BasisX.Z, clamped so that rounding just past ±1 cannot make Asin
        // return NaN.
        var pitch = Math.Asin(Math.Clamp(-basisX.Z, -1d, 1d));
        // At pitch ±π/2, roll and yaw cannot be told apart, so roll is fixed at 0 and yaw is taken
        // from BasisY, which then equals (-sin yaw, cos yaw, 0). Otherwise, BasisX (0,1,0) gives
        // yaw atan2(1,0) = π/2.
        var gimbalLocked = Math.Abs(Math.Cos(pitch)) < 1e-10;
        var roll = gimbalLocked ? 0d : Math.Atan2(basisY.Z, basisZ.Z);
        var yaw = gimbalLocked ? Math.Atan2(-basisY.X, basisY.Y) : Math.Atan2(basisX.Y, basisX.X);
        return new ImportPlaceholderPlacement(
            new PointXYZ(
                RevitLengthUnits.ToMeters(origin.X),
                RevitLengthUnits.ToMeters(origin.Y),
                LevelZ.ToLevelRelative(new WorldZ(RevitLengthUnits.ToMeters(origin.Z)), levelElevationMeters).Meters),
            new PointXYZ(roll, pitch, yaw),
            mesh);
    }
}
