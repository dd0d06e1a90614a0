namespace RevitAddin.Core;

/// <summary>
/// A cladding covering on a curved wall or column. It is planned as one curved finish wall on the host's own circle,
/// offset to the named face, with its stations measured along the host's arc.
/// </summary>
public static class CircularCladdingSurfacePlan
{
    /// <summary>
    /// The finish wall for <paramref name="command"/> on <paramref name="host"/>'s curved run. The result is null when the
    /// covering cannot be placed: an elliptical run, a run swept a full turn or more, or a patch a curved finish wall cannot
    /// carry. <see cref="WhyNoBody"/> gives the reason.
    /// </summary>
    public static CreateWallCommand? Build(CreateWallHostedCoveringCommand command, WallPatchHostFrame host, double levelElevation, RevitName levelName)
        => Plan(command, host, levelElevation, levelName).Plan;

    /// <summary>Why <see cref="Build"/> plans nothing, or null when it would plan.</summary>
    public static string? WhyNoBody(CreateWallHostedCoveringCommand command, WallPatchHostFrame host)
        => Plan(command, host, 0, default).WhyNot;

    /// <summary>
    /// <see cref="Build"/> and its reason as one judgement: the emitter answers the reason where the parent answers the plan, so neither re-derives the other.
    /// </summary>
    internal static (CreateWallCommand? Plan, string? WhyNot) Plan(CreateWallHostedCoveringCommand command, WallPatchHostFrame host, double levelElevation, RevitName levelName)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(host);
        var patch = command.Patch;
        if (patch is null)
        {
            return (null, "it states no wall patch");
        }
        // A host with no interior arc point is straight.
        if (host.PointOnArcMeters is not { } interior)
        {
            return (null, "its host is not a curved wall");
        }
        if (WhyNotPlaceable(command, patch, host) is { } why)
        {
            return (null, why);
        }
        // Refuse non-finite inputs up front.
        if (new[]
            {
                host.StartXMeters, host.StartYMeters, host.EndXMeters, host.EndYMeters,
                interior.X, interior.Y, host.ThicknessMeters, host.BaseElevationMeters, host.BaseOffsetMeters, levelElevation,
                patch.StartDistanceMeters, patch.EndDistanceMeters, patch.BottomOffsetMeters, patch.TopOffsetMeters, patch.NormalOffsetMeters,
                command.ThicknessMeters,
            }.Any(value => !double.IsFinite(value)))
        {
            return (null, "its host or its patch holds a value that is not a finite number");
        }
        // The host's circle, fitted through its three axis points in feet.
        var axis = ElementAxis.ThroughPoint(Feet(host.StartXMeters, host.StartYMeters), Feet(host.EndXMeters, host.EndYMeters), Feet(interior.X, interior.Y));
        if (!axis.TryGetCircle(out var centre, out var feetRadius))
        {
            return (null, "its host's three axis points make no circle");
        }
        var cx = RevitLengthUnits.ToMeters(centre.X);
        var cy = RevitLengthUnits.ToMeters(centre.Y);
        var radius = RevitLengthUnits.ToMeters(feetRadius);
        // Which way the host walks: the sign of the cross product of its interior point and its end, both seen from its start.
        var direction = Math.Sign((interior.X - host.StartXMeters) * (host.EndYMeters - host.StartYMeters)
            - (interior.Y - host.StartYMeters) * (host.EndXMeters - host.StartXMeters));
        // The patch's sweep as an angle on the host's circle; one Revit arc carries less than a full turn.
        var sweepAngle = (patch.EndDistanceMeters - patch.StartDistanceMeters) / radius;
        // A zero sign means the three points are collinear. A non-finite sweep comes from a zero
        // or degenerate radius.
        if (direction == 0 || !double.IsFinite(sweepAngle) || sweepAngle >= 2 * Math.PI)
        {
            return (null, direction == 0 ? "its host's three axis points lie on one line"
                : $"it runs {CladdingSurfacePlan.Meters(patch.EndDistanceMeters - patch.StartDistanceMeters)} along an arc of radius {CladdingSurfacePlan.Meters(radius)}, a full turn or more; one Revit arc carries less");
        }
        // A column has no finish line to ride: its covering rides its face's centre. A wall rides the named finish.
        var finishDistance = host.IsColumnFace ? 0 : CladdingSurfacePlan.FinishFaceDistance(host, patch.Face);
        var outwardSign = host.IsColumnFace || patch.Face == "exterior" ? 1 : -1;
        // This is the covering's centre line: the finish distance, then the reveal and half the
        // covering's thickness, stepped outward for exterior or column faces and inward for
        // interior ones.
        var normalOffset = finishDistance + outwardSign * (patch.NormalOffsetMeters + command.ThicknessMeters / 2);
        // A radius at or under half the shell thickness has no circle for one Revit arc to carry.
        var coveringRadius = radius - direction * (host.Flipped ? -1 : 1) * normalOffset;
        // If the radius is at most half the thickness, the shell's inner face would reach or pass
        // the circle's centre.
        if (!double.IsFinite(coveringRadius) || coveringRadius <= command.ThicknessMeters / 2)
        {
            return (null, $"its radius on that face, {CladdingSurfacePlan.Meters(coveringRadius)}, is not more than half its thickness, {CladdingSurfacePlan.Meters(command.ThicknessMeters / 2)}");
        }
        // Stations are measured from the host's start angle.
        var startAngle = Math.Atan2(host.StartYMeters - cy, host.StartXMeters - cx);
        (double X, double Y) AtStation(double station)
        {
            // Stations are arc lengths on the host's circle, so they are divided by the host's
            // radius, not the covering's. The covering's ends then line up radially with the
            // host's stations.
            var angle = startAngle + direction * station / radius;
            return (cx + coveringRadius * Math.Cos(angle), cy + coveringRadius * Math.Sin(angle));
        }
        var start = AtStation(patch.StartDistanceMeters);
        var end = AtStation(patch.EndDistanceMeters);
        // The arc's interior point sits at the patch's middle station.
        var middle = AtStation(patch.StartDistanceMeters / 2 + patch.EndDistanceMeters / 2);
        // The base offset is relative to the level, so the host's absolute base and the patch
        // bottom are taken back down by the level's elevation.
        return (new CreateWallCommand(command.SourceName, start.X, start.Y, end.X, end.Y, levelElevation,
            patch.TopOffsetMeters - patch.BottomOffsetMeters, command.ThicknessMeters, patch.Face == "exterior", patch.Face, command.TypeName,
            CladdingSurfacePlan.FinishFlipped(host, patch.Face), host.BaseElevationMeters + host.BaseOffsetMeters + patch.BottomOffsetMeters - levelElevation, 0,
            "wall_centerline", "butt", false,
            "butt", false, "", "", double.NaN, null, command.Layers, (LevelRef)levelName, default, double.NaN,
            new PointXYZ(middle.X, middle.Y, 0), default, default, null, default, ""), null);
    }

    /// <summary>
    /// The imported covering's patch, measured back from the finish wall Revit holds: its stations along the host's arc, its
    /// offsets above the host's base and its reveal off the named face. Null when the covering is not a plain arc on the
    /// host's own circle, walking the host's way.
    /// </summary>
    public static WallCladdingPatchSpec? Measure(CreateWallCommand actual, WallPatchHostFrame host, WallCladdingPatchSpec source)
    {
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(source);
        // A profile, openings or an ellipse mean Revit holds more than a plain arc, which this
        // reading cannot recover.
        if (actual.PointOnArcMeters is not PointXYZ interior
            || host.PointOnArcMeters is not PointXYZ hostInterior
            || actual.EllipseMeters is not null
            || (actual.ElevationProfile is { Count: > 0 })
            || (actual.ElevationOpenings is { Count: > 0 }))
        {
            return null;
        }
        var hostAxis = ElementAxis.ThroughPoint(Feet(host.StartXMeters, host.StartYMeters), Feet(host.EndXMeters, host.EndYMeters), Feet(hostInterior.X, hostInterior.Y));
        var actualAxis = ElementAxis.ThroughPoint(Feet(actual.StartXMeters, actual.StartYMeters), Feet(actual.EndXMeters, actual.EndYMeters), Feet(interior.X, interior.Y));
        // Both circles are fitted in feet, so the 1e-6 centre tolerance is in feet. A covering on
        // another centre is not on the host's own circle.
        if (!hostAxis.TryGetCircle(out var hostCentre, out var hostRadius) || !actualAxis.TryGetCircle(out var actualCentre, out var actualRadius)
            || Math.Abs(hostCentre.X - actualCentre.X) > 1e-6 || Math.Abs(hostCentre.Y - actualCentre.Y) > 1e-6)
        {
            return null;
        }
        var hostDirection = Math.Sign((hostInterior.X - host.StartXMeters) * (host.EndYMeters - host.StartYMeters)
            - (hostInterior.Y - host.StartYMeters) * (host.EndXMeters - host.StartXMeters));
        var direction = Math.Sign((interior.X - actual.StartXMeters) * (actual.EndYMeters - actual.StartYMeters)
            - (interior.Y - actual.StartYMeters) * (actual.EndXMeters - actual.StartXMeters));
        // A covering that walks against the host would measure stations backwards, so it is
        // refused rather than reversed.
        if (hostDirection == 0 || direction != hostDirection)
        {
            return null;
        }
        var radius = RevitLengthUnits.ToMeters(hostRadius);
        var coveringRadius = RevitLengthUnits.ToMeters(actualRadius);
        var centreX = RevitLengthUnits.ToMeters(hostCentre.X);
        var centreY = RevitLengthUnits.ToMeters(hostCentre.Y);
        var hostStartAngle = Math.Atan2(host.StartYMeters - centreY, host.StartXMeters - centreX);
        var startAngle = Math.Atan2(actual.StartYMeters - centreY, actual.StartXMeters - centreX);
        var endAngle = Math.Atan2(actual.EndYMeters - centreY, actual.EndXMeters - centreX);
        // The covering's start station on the host's arc, taken on the turn nearest the patch's own start.
        var circumference = 2 * Math.PI * radius;
        var startStation = direction * (startAngle - hostStartAngle) * radius;
        // Atan2 differences lie within one turn either way, so the raw station can be a whole
        // circumference off. Rounding picks the turn nearest the patch's own start. For example, a
        // raw station of -3 with a circumference of 31.4 and a source start of 28 gives
        // round(31/31.4) = 1, so the station becomes 28.4.
        startStation += Math.Round((source.StartDistanceMeters - startStation) / circumference) * circumference;
        var travel = direction * (endAngle - startAngle);
        // C#'s % keeps the dividend's sign, so adding a turn and taking the remainder again folds
        // the travel into [0, 2π). For example, -π/2 becomes 3π/2. Coincident ends give 0, which
        // the check below refuses.
        travel = (travel % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        // This inverts the covering radius formula in Plan. Direction is ±1 here, since 0 was
        // refused above, so the division only restores the sign.
        var reveal = (radius - coveringRadius) / (direction * (host.Flipped ? -1 : 1));
        var finishDistance = host.IsColumnFace ? 0 : CladdingSurfacePlan.FinishFaceDistance(host, source.Face);
        var outwardSign = host.IsColumnFace || source.Face == "exterior" ? 1 : -1;
        // The bottom offset is measured from the host's base plus its base offset, mirroring the
        // base offset Build gives the finish wall.
        var bottomOffset = actual.BaseElevationMeters + actual.BaseOffsetMeters - host.BaseElevationMeters - host.BaseOffsetMeters;
        if (travel <= 0 || !double.IsFinite(finishDistance))
        {
            return null;
        }
        // This inverts normalOffset = finish + sign·(reveal + t/2). Because sign² = 1, the reveal
        // is sign·(offset − finish) − t/2.
        return CladdingSurfacePlan.RetainMeasuredCutEvidence(new WallCladdingPatchSpec(startStation, startStation + travel * radius,
            bottomOffset, bottomOffset + actual.HeightMeters,
            source.Face, default, default,
            outwardSign * (reveal - finishDistance) - actual.ThicknessMeters / 2,
            source.ColumnFace, default), source);
    }

    /// <summary>
    /// Checks run in order, and only the first failure is reported.
    /// </summary>
    private static string? WhyNotPlaceable(CreateWallHostedCoveringCommand command, WallCladdingPatchSpec patch, WallPatchHostFrame host)
    {
        if (host.EllipseMeters is not null)
        {
            return "its host is elliptical";
        }
        // A column's covering names the centerline-box column face; a wall's names its side of the wall.
        if ((patch.ColumnFace is not null) != host.IsColumnFace)
        {
            return patch.ColumnFace is not null
                ? "its patch names a column face its host does not have"
                : "its host is a column face, not a wall face";
        }
        // A column face carries no side name, so only a wall's face is checked.
        if (!host.IsColumnFace && patch.Face is not "exterior" and not "interior")
        {
            return $"its face '{patch.Face}' is neither 'exterior' nor 'interior'";
        }
        if (patch.Openings.Count > 0)
        {
            return $"it has {patch.Openings.Count} opening(s), which a curved finish wall cannot carry";
        }
        if (!string.IsNullOrEmpty(command.SourceGeometryConflict))
        {
            return command.SourceGeometryConflict;
        }
        if (CladdingSurfacePlan.WhyNoExtent(command, patch) is { } noExtent)
        {
            return noExtent;
        }
        return !RectangularElevation(patch) ? "its elevation is not a rectangle, which a curved finish wall cannot carry" : null;
    }

    private static PointXYZ Feet(double x, double y) => new(RevitLengthUnits.ToFeet(x), RevitLengthUnits.ToFeet(y), 0);

    /// Whether the patch's outline, if it has one, is exactly the rectangle its stations and offsets span: every edge runs
    /// along one of its four sides, every corner lies inside it, and the outline's shoelace area equals the rectangle's.
    private static bool RectangularElevation(WallCladdingPatchSpec patch)
    {
        if (patch.Outline.Count == 0)
        {
            return true;
        }
        var outline = (IReadOnlyList<PointXY>)patch.Outline;
        var twiceArea = 0d;
        for (var index = 0; index < outline.Count; index++)
        {
            var from = outline[index];
            var to = outline[(index + 1) % outline.Count];
            // This is a vertical edge lying on the start or end station.
            var onFloorLine = from.X == to.X && (from.X == patch.StartDistanceMeters || from.X == patch.EndDistanceMeters);
            // This is a horizontal edge lying on the bottom or top offset.
            var onHorizon = from.Y == to.Y && (from.Y == patch.BottomOffsetMeters || from.Y == patch.TopOffsetMeters);
            // Every corner is some edge's start, so checking each edge's start covers all corners.
            if (!(onFloorLine || onHorizon)
                || from.X < patch.StartDistanceMeters || from.X > patch.EndDistanceMeters
                || from.Y < patch.BottomOffsetMeters || from.Y > patch.TopOffsetMeters
                || !double.IsFinite(from.X) || !double.IsFinite(from.Y))
            {
                return false;
            }
            // The shoelace terms are taken relative to the rectangle's lower-left corner, which
            // keeps the products small for distant stations.
            twiceArea += (from.X - patch.StartDistanceMeters) * (to.Y - patch.BottomOffsetMeters)
                - (to.X - patch.StartDistanceMeters) * (from.Y - patch.BottomOffsetMeters);
        }
        var expected = 2 * (patch.EndDistanceMeters - patch.StartDistanceMeters) * (patch.TopOffsetMeters - patch.BottomOffsetMeters);
        // The absolute value accepts either winding. The relative tolerance only absorbs rounding
        // in the exact-edge outline.
        return Math.Abs(Math.Abs(twiceArea) - expected) <= expected * 1e-12;
    }
}

/// <summary>
/// Why a curved covering's body, read back out of Revit, does not match its patch: the read-back stage that refused it
/// and a reason in words.
/// </summary>
public sealed record CladdingBodyRefusal(string Stage, string Reason)
{
    /// <summary>Its body reads back as some number of solids other than one.</summary>
    public static CladdingBodyRefusal SolidCount(int actual) => new(
        "solid_count",
        $"its body reads back as {actual} solids, not 1");

    /// <summary>Revit worked, and its body holds more than the patch it is covering.</summary>
    public static CladdingBodyRefusal ExtraVolume(double nativeCubicFeet, double expectedCubicFeet, double extraCubicFeet) => new(
        "extra_volume",
        $"its body holds {Volume(extraCubicFeet)} more than its patch, {Share(extraCubicFeet, expectedCubicFeet)}: {Volume(nativeCubicFeet)} in Revit, {Volume(expectedCubicFeet)} in the patch");

    /// <summary>Revit worked, and its body is smaller than the patch it is covering once its host's openings are set aside.</summary>
    public static CladdingBodyRefusal MissingVolume(double nativeCubicFeet, double expectedCubicFeet, double unaccountedCubicFeet) => new(
        "missing_volume",
        $"its body lacks {Volume(unaccountedCubicFeet)} of its patch outside its host's openings, {Share(unaccountedCubicFeet, expectedCubicFeet)}: {Volume(nativeCubicFeet)} in Revit, {Volume(expectedCubicFeet)} in the patch");

    /// <summary>
    /// Half the width is reported because that is what gets set against the arc radius.
    /// </summary>
    public static CladdingBodyRefusal NotASector(double radiusFeet, double widthFeet, double heightFeet) => new(
        "sector_shape",
        $"its curved body is no sector to compare: arc radius {Meters(radiusFeet)}, " +
        $"half its width {Meters(widthFeet / 2)}, height {Meters(heightFeet)}");

    public static CladdingBodyRefusal GeometryFailed(string stage) => new(stage, "Revit could not compare its body with its patch");

    public string Describe() => Reason + " (read-back stage " + Stage + ")";

    /// <summary>
    /// The invariant culture keeps a decimal point whatever the machine's locale.
    /// </summary>
    private static string Volume(double cubicFeet) =>
        $"{RevitLengthUnits.ToCubicMeters(cubicFeet).ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)} m³";

    /// <summary>
    /// A zero-volume whole would divide by zero. The % format multiplies by 100.
    /// </summary>
    private static string Share(double partCubicFeet, double wholeCubicFeet) =>
        wholeCubicFeet > 0
            ? $"{(partCubicFeet / wholeCubicFeet).ToString("0.####%", System.Globalization.CultureInfo.InvariantCulture)} of its patch"
            : "on a zero-volume patch";

    private static string Meters(double feet) => CladdingSurfacePlan.Meters(RevitLengthUnits.ToMeters(feet));
}

/// <summary>
/// Reading a cladding covering's patch back out of what Revit holds: which reader owns a covering, which face it is read
/// against, and a straight covering's axis, stations and reveal.
/// </summary>
public static class CladdingPatchMeasurement
{
    /// A thousandth of a metre, in feet.
    public static double ToleranceFeet => RevitLengthUnits.ToFeet(0.001);

    /// Whether the straight reader owns this answer: its host stands, is another element, and is neither curved nor elliptical, and every other check holds.
    public static bool CanReadStraight(WallPatchHostFrame? frame, bool hostExists, bool sameElement, bool basic, bool straight, bool hostBounds, bool patchBounds)
        => hostExists && !sameElement && frame is not null and { PointOnArcMeters: null, EllipseMeters: null } && basic && straight && hostBounds && patchBounds;

    /// Whether the curved measurement applies: Revit's body kept the finish side the face asks for, its host stands, and its stated patch survived.
    public static bool CanMeasureCircular(WallPatchHostFrame? frame, WallCladdingPatchSpec? retained, bool hostExists, bool actualFlipped, string face)
        => hostExists && frame is not null && actualFlipped == CladdingSurfacePlan.FinishFlipped(frame, face) && retained is not null;

    /// The face a straight reading uses: a column's outline belongs to its centerline-box face, a wall's to the face named
    /// by explicit covering data or recovered from the stored shell.
    public static string? StraightFace(WallCladdingPatchSpec? source, string? explicitFace, string? storedFace)
        => source?.ColumnFace is null ? explicitFace ?? storedFace : "";

    /// A curved read's face: the patch's own, else the command's, else the shell's stored one, else empty.
    public static string? CircularFace(WallCladdingPatchSpec? source, string? explicitFace, string? storedFace)
        => source?.Face ?? explicitFace ?? storedFace ?? "";

    /// The straight reading: the shell lies along the host's axis, faces the way the named face does, and its reveal is
    /// how far it sits from that face along the host's own perpendicular.
    public static CladdingMeasuredAxis? MeasureStraight(WallPatchHostFrame frame, string? face, Vec3 patchStartFeet, Vec3 patchEndFeet, Vec3 actualOrientation, double widthFeet)
    {
        // A column's covering is measured to its face's centre plane; a wall's to the finish its face names.
        var finishDistance = frame.IsColumnFace ? 0 : RevitLengthUnits.ToFeet(CladdingSurfacePlan.FinishFaceDistance(frame, face ?? ""));
        // An unknown face yields NaN, which refuses the reading.
        if (face is null || double.IsNaN(finishDistance))
        {
            return null;
        }
        // The host's outward normal in plan; the body's orientation must match it on the named face.
        var axisStart = new Vec3(RevitLengthUnits.ToFeet(frame.StartXMeters), RevitLengthUnits.ToFeet(frame.StartYMeters), 0);
        var axis = new Vec3(RevitLengthUnits.ToFeet(frame.EndXMeters) - axisStart.X, RevitLengthUnits.ToFeet(frame.EndYMeters) - axisStart.Y, 0);
        // A zero-length axis has no direction to normalise.
        if (axis.Length == 0)
        {
            return null;
        }
        var axisDirection = axis.Normalized();
        // Up crossed with the axis points left of the walk. The host's flip reverses it.
        var outward = new Vec3(0, 0, 1).Cross(axisDirection).Scaled(frame.Flipped ? -1 : 1);
        var outwardSign = frame.IsColumnFace || face == "exterior" ? 1 : -1;
        // The body's facing must equal the named face's outward normal to 1e-6. A body facing the
        // other way is not read straight.
        var identity = actualOrientation.Minus(outward.Scaled(outwardSign));
        if (identity.Length > 1e-6)
        {
            return null;
        }
        var startOffset = patchStartFeet.Minus(axisStart);
        var endOffset = patchEndFeet.Minus(axisStart);
        // The centre is taken from the start corner alone. AxisFits then holds the end corner to
        // it.
        var center = startOffset.Dot(outward);
        // Min and max make the stations ascend whichever corner comes first.
        var firstStation = Math.Min(startOffset.Dot(axisDirection), endOffset.Dot(axisDirection));
        var lastStation = Math.Max(startOffset.Dot(axisDirection), endOffset.Dot(axisDirection));
        if (!AxisFits(startOffset, endOffset, outward, center, firstStation, lastStation))
        {
            return null;
        }
        return new CladdingMeasuredAxis(
            axisStart, axisDirection, outward, center, firstStation, lastStation,
            center - widthFeet / 2, center + widthFeet / 2,
            RevitLengthUnits.ToFeet(frame.BaseElevationMeters + frame.BaseOffsetMeters),
            outwardSign * (center - finishDistance) - widthFeet / 2, face);
    }

    /// Whether the stations span some length and both corners sit at the same distance off the axis and at the same height,
    /// to the comparable foot tolerance.
    private static bool AxisFits(Vec3 firstOffset, Vec3 secondOffset, Vec3 outward, double center, double firstStation, double lastStation)
        => lastStation - firstStation > 1e-9 && Math.Abs(firstOffset.Dot(outward) - center) <= ToleranceFeet
            && Math.Abs(secondOffset.Dot(outward) - center) <= ToleranceFeet && Math.Abs(firstOffset.Z - secondOffset.Z) <= ToleranceFeet;

    /// The patch a command carried, read back from its stored parameter text as a cladding covering's wall patch. Null on
    /// anything that isn't a decodable patch.
    public static WallCladdingPatchSpec? ReadSourcePatch(string? parameterText)
    {
        if (string.IsNullOrWhiteSpace(parameterText))
        {
            return null;
        }
        try
        {
            var patch = System.Text.Json.JsonSerializer.Deserialize<Wire.WallCladdingPatch>(JsonParameterText.Decode(parameterText));
            // The decoded patch is wrapped in a covering so that it passes the same parsing and
            // checks as an imported one.
            var source = ForwardTranslator.TryParseCovering("source", new Wire.CoveringInstance { CoveringType = "CLADDING", HostId = "source-host", WallPatch = patch });
            return (source as CreateWallHostedCoveringCommand)?.Patch;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
