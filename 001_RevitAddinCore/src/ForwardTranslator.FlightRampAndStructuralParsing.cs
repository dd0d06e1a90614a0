using System.Collections.Generic;
using System.Globalization;

namespace RevitAddin.Core;

public static partial class ForwardTranslator
{
    private static bool TryParseStairFlight(string stairSourceName, Wire.IStairFlightWire wireFlight, double stairBaseElevMeters, out StairFlightData flight)
    {
        // The out value must be assigned before the early return, and callers ignore it on false.
        flight = default!;
        var fields = StairFlightFieldsOf(stairSourceName, wireFlight);
        // The range check guards the (int) cast below, so an out-of-range count rejects the flight
        // and is never wrapped or clipped. A flight kind with no fields, a missing placement or a
        // riser count of zero or less also gives false.
        if (fields is not { } f || f.Placement is not { } p || f.RiserCount is <= 0 or > int.MaxValue) return false;
        double ox = p.OriginXMeters, oy = p.OriginYMeters, oz = p.OriginZMeters, dx = p.DirectionX, dy = p.DirectionY;
        // An absent width is 1.0 m and an absent tread depth is 0.30 m.
        double width = f.Width?.Value ?? 1.0;
        double treadDepthMeters = f.TreadDepth?.Value ?? 0.30;
        int riserCount = (int)f.RiserCount;
        bool isStraight = f.IsStraight;
        double arcCenterXMeters = p.CenterXMeters, arcCenterYMeters = p.CenterYMeters;
        double innerRadiusMeters = p.InnerRadiusMeters;
        double arcStartAngleRadians = p.StartAngleRadians, sweepAngleRadians = p.SweepAngleRadians;
        double? nosingProjectionMeters = f.NosingProjection?.Value;
        string? riserKindText = f.RiserKind is { } rk ? WireName(rk) : null;
        // The base falls back to the stair's base elevation, but an unstated top level becomes
        // 0.0, not a stair-wide top.
        double flightBaseElevMeters = ElevationOf(f.BaseLevel) ?? stairBaseElevMeters, flightTopElevMeters = ElevationOf(f.TopLevel) ?? 0.0;
        // Only spiral flights carry a landing angle; straight and winder flights always get 0.0.
        flight = new StairFlightData(ox, oy, oz, dx, dy, width, treadDepthMeters, riserCount, isStraight,
            arcCenterXMeters, arcCenterYMeters, innerRadiusMeters, arcStartAngleRadians, sweepAngleRadians,
            nosingProjectionMeters, riserKindText, flightBaseElevMeters, flightTopElevMeters)
        {
            Identity = f.Identity,
            LandingAngleRadians = (wireFlight as Wire.SpiralStairFlightWire)?.LandingAngle?.Value ?? 0.0,
        };
        return true;
    }

    /// <summary>
    /// A winder maps its Pivot to the turning centre and its TurnAngle to the sweep. Any other
    /// flight kind gives null, which the caller reports as false.
    /// </summary>
    private static StairFlightFields? StairFlightFieldsOf(string stairSourceName, Wire.IStairFlightWire wireFlight) => wireFlight switch
    {
        Wire.StraightStairFlightWire s => new StairFlightFields(
            StraightPlacement(s.Origin, s.Direction), IsStraight: true,
            s.Width, s.TreadDepth, s.RiserCount, s.NosingProjection, s.RiserKind, s.BaseLevel, s.TopLevel,
            FlightIdentity(stairSourceName, s.Name, s.IfcGlobalId, s.FennoRaElementUid, "StraightStairFlight")),
        Wire.SpiralStairFlightWire s => new StairFlightFields(
            TurningPlacement(s.Center, s.InnerRadius, s.StartAngle, s.SweepAngle), IsStraight: false,
            s.Width, s.TreadDepth, s.RiserCount, s.NosingProjection, s.RiserKind, s.BaseLevel, s.TopLevel,
            FlightIdentity(stairSourceName, s.Name, s.IfcGlobalId, s.FennoRaElementUid, "SpiralStairFlight")),
        Wire.WinderStairFlightWire w => new StairFlightFields(
            TurningPlacement(w.Pivot, w.InnerRadius, w.StartAngle, w.TurnAngle), IsStraight: false,
            w.Width, w.TreadDepth, w.RiserCount, w.NosingProjection, w.RiserKind, w.BaseLevel, w.TopLevel,
            FlightIdentity(stairSourceName, w.Name, w.IfcGlobalId, w.FennoRaElementUid, "WinderStairFlight")),
        _ => null,
    };

    // A flight carrying a guid keeps it; one that does not gets a derived guid
    // (`IfcGuidEncoder.DeterministicIfcGuidFromName`) over the flight's named identity key.
    private static StairFlightIdentity? FlightIdentity(string stairSourceName, string? name, string? guid, string? uid, string type)
    {
        if (string.IsNullOrEmpty(name)) return null;        // unnamed: no identity
        // An empty guid counts as absent, just like null. The derived guid is computed from the
        // stair source name together with the flight name.
        var binding = ElementBindingIdentity.From(name, string.IsNullOrEmpty(guid)
            ? IfcGuidEncoder.DeterministicIfcGuidFromName(FanOutKey.Of(stairSourceName, name))
            : guid);
        // A missing uid is carried as the empty string, not null.
        return new StairFlightIdentity(binding, uid ?? string.Empty, type);
    }

    // Flight origin -> (x, y, z); an absent Z is level-relative 0.0.
    private static FlightPlacement? StraightPlacement(Wire.PlacementPoint? origin, Wire.Vector? direction)
        => origin is null ? null : new FlightPlacement(
            origin.X, origin.Y, origin.Z ?? 0.0,
            DirectionX: direction?.X ?? 0.0, DirectionY: direction?.Y ?? 1.0,
            CenterXMeters: 0.0, CenterYMeters: 0.0, InnerRadiusMeters: 0.0, StartAngleRadians: 0.0, SweepAngleRadians: 0.0);

    /// <summary>
    /// A turning flight's origin is its centre, and its direction is fixed at +Y. An absent radius
    /// or angle becomes 0.0.
    /// </summary>
    private static FlightPlacement? TurningPlacement(Wire.PlacementPoint? center, Wire.Length? innerRadius, Wire.Angle? startAngle, Wire.Angle? sweepAngle)
        => center is null ? null : new FlightPlacement(
            center.X, center.Y, center.Z ?? 0.0,
            DirectionX: 0.0, DirectionY: 1.0,
            CenterXMeters: center.X, CenterYMeters: center.Y,
            InnerRadiusMeters: innerRadius?.Value ?? 0.0,
            StartAngleRadians: startAngle?.Value ?? 0.0,
            SweepAngleRadians: sweepAngle?.Value ?? 0.0);

    private static List<StairLandingData> ParseStairLandings(IReadOnlyList<Wire.StairLanding>? wireLandings)
    {
        var landings = new List<StairLandingData>();
        // A null landing list is treated as empty.
        foreach (var landing in wireLandings ?? System.Array.Empty<Wire.StairLanding>())
        {
            // The boundary is read through ?. before the null check, so a null landing reaches the
            // skip below. Fewer than three plan points cannot enclose an area.
            var pts = PlanPoints(landing?.Boundary);
            if (landing is null || pts.Count < 3) continue;
            // An absent thickness is 0.20 m. For example, level 3.00 plus Origin.Z 0.10 plus
            // thickness 0.20 gives a top of 3.30.
            double thickness = landing.Thickness?.Value ?? 0.20;
            // Convention: landing Origin.Z is relative to its level; absolute top elevation = Level.Elevation + Origin.Z + Thickness.
            double topElevMeters = (ElevationOf(landing.Level) ?? 0.0) + (landing.Origin?.Z ?? 0.0) + thickness;
            landings.Add(new StairLandingData(pts, topElevMeters, thickness, LevelRefOf(landing.Level)));
        }
        return landings;
    }

    /// <summary>
    /// Translate a <c>Wire.Ramp</c> into a CreateRampCommand. Returns null if data is incomplete or degenerate.
    /// Each flight's base/top Level resolves to its own elevation; the ramp's own levels fall back when a flight leaves a Level unstated.
    /// </summary>
    public static CreateRampCommand? TryParseRamp(string? name, Wire.Ramp data)
    {
        // Null data is a caller error and throws. Incomplete data returns null instead.
        System.ArgumentNullException.ThrowIfNull(data);
        // Both ramp levels must state an elevation and the flight list must be present, or there
        // is no command.
        if (ElevationOf(data.BaseLevel) is not { } rampBaseElevMeters || ElevationOf(data.TopLevel) is not { } rampTopElevMeters || data.Flights is not { } flights) return null;

        var flightsData = new List<RampFlightData>();
        foreach (var fl in flights)
        {
            // An unreadable flight is dropped and the rest are kept. Only a ramp left with no
            // flights gives null.
            if (RampFlightOf(fl, data.BaseLevel, rampBaseElevMeters, rampTopElevMeters) is { } flightData)
                flightsData.Add(flightData);
        }
        if (flightsData.Count == 0) return null;

        var parsedLandings = ParseStairLandings(data.Landings);
        // An empty landing list is passed as null.
        return new CreateRampCommand(
            name,
            rampBaseElevMeters,
            rampTopElevMeters,
            flightsData,
            parsedLandings.Count > 0 ? parsedLandings : null,
            LevelRefOf(data.BaseLevel),
            LevelRefOf(data.TopLevel)
        );
    }

    /// <summary>One ramp flight from a `Wire.RampFlight`; null when it has no origin or no positive run length.</summary>
    private static RampFlightData? RampFlightOf(Wire.RampFlight flight, Wire.Level? rampBaseLevel, double rampBaseElevMeters, double rampTopElevMeters)
    {
        // A null flight, no origin, no run length, or a run of zero or less drops only this
        // flight.
        if (flight?.Origin is not { } origin || flight.RunLength?.Value is not { } runLengthMeters || runLengthMeters <= 0) return null;
        double originXMeters = origin.X, originYMeters = origin.Y, originZMeters = origin.Z ?? 0.0;
        // An absent direction runs along +Y.
        double runDirectionX = flight.Direction?.X ?? 0.0, runDirectionY = flight.Direction?.Y ?? 1.0;
        double widthMeters = flight.Width?.Value ?? 1.0;
        double thicknessMeters = flight.Thickness?.Value ?? 0.20;
        // Unstated flight levels fall back to the ramp's levels. The level ref falls back only to
        // the ramp's base level.
        double flightBaseElevMeters = ElevationOf(flight.BaseLevel) ?? rampBaseElevMeters, flightTopElevMeters = ElevationOf(flight.TopLevel) ?? rampTopElevMeters;
        return new RampFlightData(originXMeters, originYMeters, originZMeters, runDirectionX, runDirectionY, widthMeters,
            runLengthMeters, thicknessMeters, flightBaseElevMeters, flightTopElevMeters, LevelRefOf(flight.BaseLevel ?? rampBaseLevel));
    }

    /// <summary>
    /// An absent Z and an absent offset are both 0. For example, Z 0.50 with offset 0.10 gives
    /// 0.60.
    /// </summary>
    private static double StoryRelativeBaseZ(Wire.PlacementPoint? origin, double? offsetMeters) => (origin?.Z ?? 0.0) + (offsetMeters ?? 0.0);

    /// <summary>
    /// A missing level or missing elevation gives null. Callers decide the fallback: the ramp
    /// rejects, while columns, beams, members and toposolids use 0.0.
    /// </summary>
    private static double? ElevationOf(Wire.Level? level) => level?.Elevation?.Value;

    /// <summary>
    /// An unstated Z is 0.0.
    /// </summary>
    private static PointXYZ ToMeters(Wire.Point point) => new(point.X, point.Y, point.Z ?? 0.0);

    // A generated wire enum member -> its wire name.
    internal static string WireName<TEnum>(TEnum member) where TEnum : struct, System.Enum =>
        WireNames<TEnum>.ByMember[member];

    /// <summary>
    /// An absent member gives the caller's fallback text instead of a wire name.
    /// </summary>
    private static string? WireName<TEnum>(TEnum? member, string absent) where TEnum : struct, System.Enum =>
        member is { } m ? WireName(m) : absent;

    // The wire LevelRef for a placed element; an unnamed or missing level is the empty LevelRef.
    private static LevelRef LevelRefOf(Wire.Level? level) =>
        level?.Name is { Length: > 0 } name
            ? new LevelRef(RevitName.FromDsl(name), level.FennoRaElementUid ?? string.Empty)
            : LevelRef.Empty;

    /// <summary>
    /// A line needs both ends and an ellipse must be well formed. Anything unrecognised or
    /// incomplete gives null, which makes beams and members unplaceable.
    /// </summary>
    internal static ParsedLocationCurve? TryReadLocationCurve(Wire.ILineOrArcOrEllipse curve)
        => curve switch
        {
            Wire.Line line when line.Start is { } start && line.End is { } end
                => ParsedLocationCurve.Straight(ToMeters(start), ToMeters(end)),
            // An arc needs both ends and an on-path midpoint with a stated Z.
            Wire.Arc arc when arc.StartPoint is { } start && arc.EndPoint is { } end && arc.Midpoint is { Z: { } mz } onArc
                => ParsedLocationCurve.Arc(ToMeters(start), ToMeters(end), new PointXYZ(onArc.X, onArc.Y, mz)),
            Wire.Ellipse ellipse when TryReadEllipse(ellipse) is { } axis => ParsedLocationCurve.Elliptical(axis),
            _ => null,
        };

    // The ellipse's centre, two semi-axes, sweep window and plane; null unless the axis is well formed.
    private static EllipseAxis? TryReadEllipse(Wire.Ellipse ellipse) =>
        ellipse is { Center: { } center, RadiusX: { } radiusX, RadiusY: { } radiusY,
                     StartAngle: { } startAngle, SweepAngle: { } sweepAngle } &&
        new EllipseAxis(
            ToMeters(center), radiusX.Value, radiusY.Value, startAngle.Value, sweepAngle.Value,
            ellipse.Normal is { } n ? new PointXYZ(n.X, n.Y, n.Z ?? 0.0) : new PointXYZ(0.0, 0.0, 1.0),
            ellipse.RefDirection is { } r ? new PointXYZ(r.X, r.Y, r.Z ?? 0.0) : new PointXYZ(1.0, 0.0, 0.0)) is { IsWellFormed: true, } axis
            ? axis
            : null;

    /// <summary>
    /// Translate a Wire.ColumnInstance into a CreateColumnCommand.
    /// Returns null when the column has no location.
    /// </summary>
    public static CreateColumnCommand? TryParseColumn(string name, Wire.ColumnInstance data)
    {
        System.ArgumentNullException.ThrowIfNull(data);

        if (data.Location is not { } loc) return null;

        // A profile's bounding section takes precedence over the scalar cross-section for the
        // column size.
        var profileSection = ProfileBoundingSection.FromProfile(data.Profile);
        var (famName, typeName) = ReadFamilyIdentity(data.FamilyType?.Family, data.FamilyType?.TypeName);
        // Classify the wire kind through the closed column-kind vocabulary.
        var colKind = Core.ColumnKindResolution
            .Classify(WireName(data.Kind, string.Empty));
        // Only the location's X and Y are used. Absent elevations, height, rotation and offsets
        // all become 0.0.
        return new CreateColumnCommand(
            name,
            loc.X,
            loc.Y,
            ElevationOf(data.BaseLevel) ?? 0.0,
            ElevationOf(data.TopLevel) ?? 0.0,
            // The profile's bounding section wins; else the scalar cross-section.
            profileSection?.RadiusMeters ?? data.CrossSectionRadius ?? 0.0,
            profileSection?.WidthMeters ?? data.CrossSectionWidth ?? 0.0,
            profileSection?.DepthMeters ?? data.CrossSectionDepth ?? 0.0,
            data.Height ?? 0.0,
            data.Rotation?.Z?.Value ?? 0.0,
            data.BaseOffset?.Value ?? 0.0,
            data.TopOffset?.Value ?? 0.0,
            famName, typeName,
            LevelRefOf(data.BaseLevel),
            LevelRefOf(data.TopLevel),
            colKind,
            ISectionDimensions.FromProfile(data.Profile),
            data.FireRatingHours,
            FramingMaterial.From(data.MaterialRef),
            data.FamilyType?.Name ?? "",
            data.FamilyType?.Category?.Name ?? "",
            HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance));
    }

    /// <summary>
    /// Translate a Wire.BeamInstance into the rich CreateBeamCommand (one beam) — the
    /// element IS its `LocationLine`. Returns null when the location curve cannot be read.
    /// </summary>
    public static CreateBeamCommand? TryParseBeam(string name, Wire.BeamInstance data)
    {
        System.ArgumentNullException.ThrowIfNull(data);

        // An unreadable location curve gives no beam.
        if (TryParseLinearMember(name, data.LocationLine, data.Level, data.CrossSectionWidth, data.CrossSectionDepth) is not { } member)
            return null;

        var (famName, typeName) = ReadFamilyIdentity(data.FamilyType?.Family, data.FamilyType?.TypeName);
        // The profile's rectangular bounding section; else the scalar cross-section.
        var (sectionWidthMeters, sectionDepthMeters) = ProfileBoundingSection.FromProfile(data.Profile) is { } section
            ? section.ToRectangular()
            : (member.Width, member.Depth);
        return new CreateBeamCommand(
            member.Name, member.StartX, member.StartY, member.StartZ,
            member.EndX, member.EndY, member.EndZ,
            member.LevelElevation, sectionWidthMeters, sectionDepthMeters, famName, typeName,
            LevelRefOf(data.Level),
            member.PointOnArc,
            member.Ellipse,
            ISectionDimensions.FromProfile(data.Profile),
            data.FireRatingHours, FramingMaterial.From(data.MaterialRef), FramingEnds.None,
            data.FamilyType?.Name ?? "", data.FamilyType?.Category?.Name ?? "",
            HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance),
            data.StructuralUsage);
    }

    /// <summary>
    /// Translate a structural <c>Wire.MemberInstance</c> into the rich CreateMemberCommand — the
    /// element IS its <c>LocationLine</c>. Returns null when the location curve cannot be read.
    /// </summary>
    public static CreateMemberCommand? TryParseMember(string name, Wire.MemberInstance data)
    {
        System.ArgumentNullException.ThrowIfNull(data);

        // Unlike beams, a member uses the bounding section only for rectangular or I-shape
        // profiles. Any other profile keeps the scalar width and depth, which default to 0.
        if (TryParseLinearMember(name, data.LocationLine, data.Level, data.CrossSectionWidth, data.CrossSectionDepth) is not { } member)
            return null;

        // A rectangular or shape profile bounds to width x depth; any other profile keeps the
        // scalar cross-section.
        var (sectionWidthMeters, sectionDepthMeters) =
            data.Profile is Wire.RectangularProfile or Wire.IShapeProfile && ProfileBoundingSection.FromProfile(data.Profile) is { } section
                ? section.ToRectangular()
                : (member.Width, member.Depth);
        // An I-shape profile still sizes the section above but is not rectangular here. A
        // profile-less member counts as rectangular only when its source structural body is
        // Section.
        var isRectangular = data.Profile is Wire.RectangularProfile
            || (data.Profile is null && data.SourceStructuralBody ==
                Wire.MemberInstanceSourceStructuralBody.Section);
        var (famName, typeName) = ReadFamilyIdentity(data.FamilyType?.Family, data.FamilyType?.TypeName);
        return new CreateMemberCommand(
            member.Name, member.StartX, member.StartY, member.StartZ,
            member.EndX, member.EndY, member.EndZ,
            member.LevelElevation, sectionWidthMeters, sectionDepthMeters, famName, typeName,
            LevelRefOf(data.Level),
            member.PointOnArc, member.Ellipse,
            data.FireRatingHours,
            HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance),
            ISectionDimensions.FromProfile(data.Profile),
            FramingMaterial.From(data.MaterialRef),
            // True for a declared RectangularProfile, or a profile-less member whose source
            // structural body is a section.
            isRectangular,
            data.StructuralUsage);
    }

    // The shared line/arc/ellipse axis read for beams and members; an absent cross-section is 0.
    private static ForwardTranslator.LinearMemberData? TryParseLinearMember(string name, Wire.ILineOrArcOrEllipse locationLine, Wire.Level? level, double? width, double? depth)
    {
        // Beams and members share this read, so an unreadable curve rejects either one.
        if (TryReadLocationCurve(locationLine) is not { } curve) return null;
        var start = curve.StartMeters;
        var end = curve.EndMeters;
        return new ForwardTranslator.LinearMemberData(
            name, start.X, start.Y, start.Z, end.X, end.Y, end.Z,
            ElevationOf(level) ?? 0.0,
            width ?? 0.0, depth ?? 0.0,
            curve.PointOnArcMeters, curve.EllipseMeters);
    }

    /// <summary>
    /// Why a structural member's curved axis could not be placed, as an <c>InapplicableIntent</c>:
    /// the request axis is built the same way the host request builds it and the host's own
    /// refusal reason is recorded. Null when the axis is not a readable arc or ellipse.
    /// </summary>
    public static InapplicableIntent? MemberCurveInapplicableIntent(
        CreateMemberCommand command,
        AxisKind axisKind,
        string hostReason)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        ForwardTranslator.CurveRefusalWords words = new(
            "structural member",
            "member",
            "Revit would not place a curve-driven brace on this arc");
        // Elliptical goes to the ellipse path. Every other kind goes to the arc path, which
        // returns null unless the kind is Arc.
        return axisKind == AxisKind.Elliptical
            ? EllipseAxisInapplicableIntent(
                command.SourceName, command.EllipseMeters,
                in words, hostReason)
            : ArcAxisInapplicableIntent(
                command.SourceName,
                new PointXYZ(command.StartXMeters, command.StartYMeters, command.StartZMeters),
                new PointXYZ(command.EndXMeters, command.EndYMeters, command.EndZMeters),
                command.PointOnArcMeters,
                axisKind,
                in words,
                hostReason);
    }

    /// <summary>
    /// Why a beam's curved axis could not be placed, as an <c>InapplicableIntent</c>:
    /// the request axis is built the same way the host request builds it and the host's own
    /// refusal reason is recorded. Null when the axis is not a readable arc or ellipse.
    /// </summary>
    public static InapplicableIntent? BeamCurveInapplicableIntent(
        CreateBeamCommand command,
        AxisKind axisKind,
        string hostReason)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        ForwardTranslator.CurveRefusalWords words = new(
            "beam",
            "beam",
            "Revit would not place a curve-driven beam on this arc");
        return axisKind == AxisKind.Elliptical
            ? EllipseAxisInapplicableIntent(
                command.SourceName,
                command.EllipseMeters,
                in words,
                hostReason)
            : ArcAxisInapplicableIntent(
                command.SourceName,
                new PointXYZ(command.StartXMeters, command.StartYMeters, command.StartZMeters),
                new PointXYZ(command.EndXMeters, command.EndYMeters, command.EndZMeters),
                command.PointOnArcMeters,
                axisKind,
                in words,
                hostReason);
    }

    /// <summary>
    /// Why a curved wall could not be placed, as an <c>InapplicableIntent</c>.
    /// The wall's axis is read in plan (Z = 0); its on-path middle point is optional.
    /// </summary>
    public static InapplicableIntent? WallCurveInapplicableIntent(
        CreateWallCommand command,
        AxisKind axisKind,
        string hostReason)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        ForwardTranslator.CurveRefusalWords words = new(
            "wall",
            "wall",
            "Revit would not place a curved wall on this arc");
        if (axisKind == AxisKind.Elliptical)
            return EllipseAxisInapplicableIntent(
                command.SourceName,
                command.EllipseMeters,
                in words,
                hostReason);
        // The wall axis is flattened to Z = 0, the on-arc point included, so the closed and bulge
        // tests are measured in plan.
        var start = new PointXYZ(command.StartXMeters, command.StartYMeters, 0.0);
        var end = new PointXYZ(command.EndXMeters, command.EndYMeters, 0.0);
        var onArc = command.PointOnArcMeters is { } m ? new PointXYZ(m.X, m.Y, 0.0) : (PointXYZ?)null;
        return ArcAxisInapplicableIntent(
            command.SourceName, start, end, onArc, axisKind, in words, hostReason);
    }

    // An elliptical axis: a full-turn sweep is reported as a closed ellipse, anything else as
    // the host's own curve refusal.
    private static InapplicableIntent? EllipseAxisInapplicableIntent(
        string sourceName,
        EllipseAxis? ellipseMeters,
        in CurveRefusalWords words,
        string hostReason)
    {
        // No ellipse on the command gives null.
        if (ellipseMeters is not { } ellipse) return null;
        var semiAxes = $"{Meters(ellipse.RadiusXMeters)} m x {Meters(ellipse.RadiusYMeters)} m semi-axes";
        // The sweep's sign is dropped before comparing, so a sweep of either +2π or −2π, within
        // ClosedEllipseSweepSlack, counts as a closed ellipse.
        if (System.Math.Abs(System.Math.Abs(ellipse.SweepAngleRadians) - 2.0 * System.Math.PI) <= ClosedEllipseSweepSlack)
        {
            var classification = $"a closed (full-turn) elliptical axis, {semiAxes}";
            const string receiptKind = "a full ellipse has no two distinct ends, so Revit can only hold it as an UNBOUND curve — and no committed element can carry one: the host accepts it, then rolls the whole transaction back at commit with no error raised. Split the ellipse into two or more sub-arcs and it places";
            return new InapplicableIntent(
                sourceName,
                "location_line",
                classification,
                $"(no {words.AbsentNoun} placed)",
                $"{receiptKind}: {hostReason}. Nothing was approximated and nothing was straightened — the DSL and IFC still carry the exact curve, so the {words.TailNoun} is absent from Revit but nothing is lost and nothing is silently wrong",
                "high",
                null,
                null,
                null);
        }
        return new InapplicableIntent(
            sourceName,
            "location_line",
            $"an elliptical axis, {semiAxes}",
            $"(no {words.AbsentNoun} placed)",
            $"{words.HostCause}: {hostReason}. Nothing was approximated and nothing was straightened — the DSL and IFC still carry the exact curve, so the {words.TailNoun} is absent from Revit but nothing is lost and nothing is silently wrong",
            "high",
            null,
            null,
            null);
    }

    // An arc axis Revit refuses: a closed sweep (both ends coincide) is reported as a closed
    // circle, a non-finite coordinate as unbuildable, anything else as the host's own refusal.
    private static InapplicableIntent? ArcAxisInapplicableIntent(
        string sourceName,
        PointXYZ start,
        PointXYZ end,
        PointXYZ? pointOnArcMeters,
        AxisKind axisKind,
        in CurveRefusalWords words,
        string hostReason)
    {
        // Any axis kind other than Arc, including an arc with no on-path point, yields null. This
        // is why the member and beam callers can send every non-elliptical kind here.
        if (axisKind != AxisKind.Arc || pointOnArcMeters is not { } onArc) return null;
        // Finiteness is tested first, so a non-finite point never reaches IsClosedSweep or
        // Distance.
        var offChord = Core.ElementAxis.OffChordDistance(start, end, onArc);
        string classification, receipt;
        if (double.IsFinite(offChord))
        {
            if (Core.ElementAxis.IsClosedSweep(start, end, onArc))
            {
                // A closed arc is described by its diameter, measured from the start to the on-arc point.
                classification = $"a closed (full-circle) arc axis {Meters(Core.ElementAxis.Distance(start, onArc))} m across";
                receipt = "Revit's three-point arc cannot express a closed circle — Arc.Create takes two DISTINCT ends plus an interior point, and this axis begins and ends at the same point. Split the circle into two or more sub-arcs and it places";
            }
            else
            {
                classification = $"an arc axis bulging {Meters(offChord)} m off its chord";
                receipt = words.HostCause;
            }
        }
        else
        {
            // Any non-finite coordinate, NaN included.
            classification = "an arc axis with a non-finite coordinate";
            receipt = "no curve of any kind can be built from a NaN or infinite point, so the axis never reached Revit";
        }
        // Every receipt ends with the host's own reason.
        return new InapplicableIntent(
            sourceName,
            "location_line",
            classification,
            $"(no {words.AbsentNoun} placed)",
            $"{receipt}: {hostReason}. Nothing was approximated and nothing was straightened — the DSL and IFC still carry the exact curve, so the {words.TailNoun} is absent from Revit but nothing is lost and nothing is silently wrong",
            "high",
            null,
            null,
            null);
    }

    // Three decimals (1 mm).
    private static string Meters(double value) => value.ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Translate a Wire.ToposolidInstance into the rich CreateToposolidCommand: a toposolid hosted on
    /// its source terrain (by host name), with its boundary ring, relief points, layer structure and
    /// story-relative base. Returns null when the boundary ring cannot be read.
    /// </summary>
    public static CreateToposolidCommand? TryParseToposolid(string name, Wire.ToposolidInstance data)
    {
        System.ArgumentNullException.ThrowIfNull(data);

        // An unreadable boundary ring gives no command. Everything else below defaults to 0.0 or
        // the empty string.
        if (!TryReadBoundaryRing(data.Boundary, out var ring)) return null;
        var levelElevation = ElevationOf(data.Level) ?? 0.0;
        var thickness = data.FamilyType?.Thickness?.Value ?? 0.0;
        var layers = ParseMaterialLayers(data.FamilyType?.Structure);
        // The origin's Z alone is the story-relative base, since no offset is passed.
        return new CreateToposolidCommand(
            name,
            ring,
            levelElevation,
            thickness,
            layers,
            LevelRefOf(data.Level),
            StoryRelativeBaseZ(data.Origin, offsetMeters: null),
            data.Host?.Name ?? string.Empty,
            WireName(data.SiteRole, string.Empty),
            ReliefPoints(data.Points),
            ParseStatedShellCounts(data.FamilyType?.Structure),
            RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName));
    }
}
