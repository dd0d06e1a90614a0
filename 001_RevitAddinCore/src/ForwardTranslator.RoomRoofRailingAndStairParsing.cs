/*
 * Turns wire snapshot entities for rooms, room separators, ceilings, roofs, railings and stairs
 * into create commands, returning null where an entity lacks the geometry its command needs.
 * Ceilings and coverings share one slab builder, and stairs reuse the railing parser for their
 * derived rails. AttachRoofGlazingPairs runs over an already built command list and tags
 * slab-opening commands with the glazed roof their opening derives from. The railing helpers
 * measure how far a path climbs and where its base sits, and the InapplicableIntent builders
 * describe authored intent that the created Revit element cannot carry: unplaced rooms, tilted or
 * climbing railing paths, height mismatches and raised bases.
 */
using System.Globalization;

namespace RevitAddin.Core;

public static partial class ForwardTranslator
{
    /// <summary>
    /// Returns the same list instance when no roof command carries sloped glazing. Otherwise it
    /// returns a new list in which each matching cut command is replaced by a copy naming its roof,
    /// and every other command passes through unchanged.
    /// </summary>
    private static List<IElementCommand> AttachRoofGlazingPairs(List<IElementCommand> commands, Wire.ModelSnapshot model)
    {
        // Ordinal comparison, so roof names must match the opening's derived id exactly, including
        // case.
        var glazedRoofs = commands.OfType<CreateRoofCommand>()
            .Where((roof) => roof.SlopedGlazing is not null)
            .Select((roof) => roof.SourceName)
            .ToHashSet(StringComparer.Ordinal);
        if (glazedRoofs.Count == 0)
        {
            return commands;
        }

        // Maps an opening entity's name to the glazed roof it derives from. If two entities share
        // a name, the later one overwrites the earlier.
        var coveringByCut = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entity in model.Entities)
        {
            // Unnamed entities are skipped because cut commands are matched by source name.
            if (entity.Name is not { } name)
            {
                continue;
            }

            // Only openings derived from exactly one id are paired; an opening with zero or
            // several derived ids is left without a covering roof.
            if (ReadEntityData(entity).Data is Wire.OpeningElement opening &&
                opening.DerivedFromIds is { Count: 1 } &&
                glazedRoofs.Contains(opening.DerivedFromIds[0]))
            {
                coveringByCut[name] = opening.DerivedFromIds[0];
            }
        }

        // Example: roof "R1" has glazing and opening "O7" has DerivedFromIds ["R1"], so the
        // CreateSlabOpeningCommand with SourceName "O7" becomes a copy with CoveringRoofSourceName
        // "R1".
        return commands
            .Select((command) =>
                command is CreateSlabOpeningCommand cut && coveringByCut.TryGetValue(cut.SourceName, out var roofName)
                    ? cut with { CoveringRoofSourceName = roofName }
                    : command)
            .ToList();
    }

    /// <summary>
    /// No path in this method returns null. Missing strings become empty, a missing height becomes
    /// 3, and an unresolved level gives elevation 0.
    /// </summary>
    public static CreateRoomCommand? TryParseRoomSpace(string name, Wire.RoomSpace data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var boundary = PlanPoints(data.Boundary);
        var roomName = data.Name ?? string.Empty;
        // Falls back to the source name only when that name differs from FennoRaElementUid. When
        // the source name equals it, the room name stays empty.
        if (roomName.Length == 0 && name != (data.FennoRaElementUid ?? string.Empty))
        {
            roomName = name;
        }

        // A boundary with fewer than three plan points cannot enclose area, so it is passed as
        // null. RoomBoundaryInapplicableIntent then reports it as mesh-only.
        return new CreateRoomCommand(
            name,
            boundary.Count >= 3 ? boundary : null,
            ElevationOf(data.Level).GetValueOrDefault(),
            roomName,
            data.Number ?? string.Empty,
            data.Department ?? string.Empty,
            data.Height.GetValueOrDefault(3),
            data.FloorFinish ?? string.Empty,
            data.CeilingFinish ?? string.Empty,
            data.WallFinish ?? string.Empty,
            data.BaseFinish ?? string.Empty,
            data.Occupancy ?? string.Empty,
            data.DwellingUnitAccessibility ?? string.Empty,
            LevelRefOf(data.Level));
    }

    /// <summary>
    /// Returns null when the boundary exists and RoomSeedPoint finds an interior point in it.
    /// Otherwise it reports that the room is scheduled but unplaced.
    /// </summary>
    public static InapplicableIntent? RoomBoundaryInapplicableIntent(CreateRoomCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (command.BoundaryMeters is not null && RoomSeedPoint.Interior(command.BoundaryMeters).HasValue)
        {
            return null;
        }

        // A null boundary means fewer than three points were parsed. A boundary that is present
        // but has no seed point is reported as degenerate.
        var boundaryKind = command.BoundaryMeters is null
            ? "no boundary polygon (mesh-only)"
            : "a degenerate / zero-area boundary";
        return new InapplicableIntent(
            command.SourceName,
            WarningIntentPolicy.RoomNotEnclosed.Field,
            "a placed room from " + boundaryKind,
            "created as an unplaced scheduled room (no interior seed point to place it at); its height (upper limit) is deferred until the room is placed",
            "a Revit Room is placed from an interior seed derived from its boundary; with no seedable boundary the room is scheduled but unplaced. The DSL/IFC surfaces still carry the space — once its boundary becomes seedable, forward-apply places the room and applies the deferred height",
            "low",
            null,
            null,
            null);
    }

    /// <summary>
    /// Accepts only straight or arc curves; an unreadable curve or an ellipse yields null. Endpoint
    /// Z values are dropped and the elevation comes from the base level instead. An arc keeps its
    /// interior point, projected to plan, as the third point.
    /// </summary>
    public static CreateRoomSeparatorCommand? TryParseRoomSeparator(string name, Wire.RoomSeparator data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (TryReadLocationCurve(data.Line as Wire.ILineOrArcOrEllipse) is not { } curve ||
            curve.EllipseMeters.HasValue)
        {
            return null;
        }

        return new CreateRoomSeparatorCommand(
            name,
            curve.StartMeters.X,
            curve.StartMeters.Y,
            curve.EndMeters.X,
            curve.EndMeters.Y,
            ElevationOf(data.BaseLevel).GetValueOrDefault(),
            LevelRefOf(data.BaseLevel),
            curve.PointOnArcMeters is { } onArc ? new PointXY(onArc.X, onArc.Y) : (PointXY?)null);
    }

    /// <summary>
    /// True for a covering that CoveringHasNoRevitElement flags, or for a sketch whose boundary
    /// ring BoundaryRingIsUnusable rejects.
    /// </summary>
    private static bool ClaimedByASharperGap(Wire.WireEntityData data)
    {
        return (data is Wire.CoveringInstance covering && CoveringHasNoRevitElement(covering)) ||
            (IsSketch(data, out var boundary) && BoundaryRingIsUnusable(boundary));
    }

    /// <summary>
    /// Family-type ceilings supply thickness, layer structure, height offset and type name to the
    /// shared slab builder.
    /// </summary>
    public static CreateCeilingCommand? TryParseCeiling(string name, Wire.CeilingInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);

        return CeilingSlab(
            name,
            data.Boundary,
            data.Level,
            data.FamilyType?.Thickness,
            data.FamilyType?.Structure,
            data.Origin,
            data.HeightOffset,
            RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName),
            data.FireRatingHours);
    }

    /// <summary>
    /// Coverings that IsNonCeilingCovering matches give null. The others reach the slab builder
    /// with no thickness, structure or height offset and an empty type name, so their thickness
    /// becomes 0.
    /// </summary>
    private static CreateCeilingCommand? CeilingFromCovering(string name, Wire.CoveringInstance covering)
    {
        if (IsNonCeilingCovering(covering))
        {
            return null;
        }

        return CeilingSlab(
            name,
            covering.Boundary,
            covering.Level,
            null,
            null,
            covering.Origin,
            null,
            RevitName.Empty,
            covering.FireRatingHours);
    }

    /// <summary>
    /// Null when the boundary ring can't be read. A missing thickness becomes 0 and an unresolved
    /// level gives elevation 0. The base Z is derived from the placement origin and the height
    /// offset together.
    /// </summary>
    private static CreateCeilingCommand? CeilingSlab(
        string name,
        Wire.Polygon boundary,
        Wire.Level level,
        Wire.Length thickness,
        Wire.MaterialLayerSet structure,
        Wire.PlacementPoint origin,
        Wire.Offset heightOffset,
        RevitName typeName,
        double? fireRatingHours)
    {
        if (!TryReadBoundaryRing(boundary, out var ring))
        {
            return null;
        }

        return new CreateCeilingCommand(
            name,
            ring,
            ElevationOf(level).GetValueOrDefault(),
            thickness?.Value ?? 0,
            StoryRelativeBaseZ(origin, heightOffset?.Value),
            ParseMaterialLayers(structure),
            LevelRefOf(level),
            ParseStatedShellCounts(structure),
            typeName,
            fireRatingHours);
    }

    /// <summary>
    /// Null when the boundary ring can't be read. A sloped glazing request is built only when the
    /// family type declares SlopedGlazing.
    /// </summary>
    public static CreateRoofCommand? TryParseRoof(string name, Wire.RoofInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (!TryReadBoundaryRing(data.Boundary, out var ring))
        {
            return null;
        }

        var glazing = data.FamilyType?.SlopedGlazing;
        // U and V spacing stay null when absent. The panel offset falls back to 0 and the panel
        // thickness to 0.025.
        var slopedGlazing = glazing is null
            ? null
            : new SlopedGlazingRequest(
                glazing.USpacing?.Value,
                glazing.VSpacing?.Value,
                glazing.MullionWidth.Value,
                glazing.MullionDepth.Value,
                new CurtainPanelStatement(
                    glazing.PanelType.Name,
                    glazing.PanelType.Offset.GetValueOrDefault(),
                    glazing.PanelType.Thickness.GetValueOrDefault(0.025),
                    glazing.PanelMaterial?.Name,
                    MaterialAppearance.From(glazing.PanelMaterial)));

        // The base Z is derived from BaseOffset alone, with no origin. A null list of resolved
        // glazing faces becomes an empty array.
        return new CreateRoofCommand(
            name,
            ring,
            ElevationOf(data.Level).GetValueOrDefault(),
            StoryRelativeBaseZ(null, data.BaseOffset?.Value),
            RoofEdgeSlopes(name, data.EdgeSlopes),
            LevelRefOf(data.Level),
            data.FamilyType?.Thickness?.Value ?? 0,
            ParseMaterialLayers(data.FamilyType?.Structure),
            ParseStatedShellCounts(data.FamilyType?.Structure),
            RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName),
            data.FireRatingHours,
            slopedGlazing,
            new EquatableArray<RoofGlazingFacePlan>(
                (data.ResolvedGlazingFaces ?? Array.Empty<Wire.RoofGlazingFaceWire>())
                    .Select(GlazingFace)
                    .ToArray()));
    }

    /// <summary>
    /// The checked casts throw OverflowException for an edge index or count beyond int range rather
    /// than wrapping. Absent values stay null.
    /// </summary>
    private static RoofGlazingFacePlan GlazingFace(Wire.RoofGlazingFaceWire face)
    {
        return new RoofGlazingFacePlan(
            face.EdgeIndex is { } edgeIndex ? checked((int)edgeIndex) : (int?)null,
            GlazingPoint(face.Origin),
            GlazingPoint(face.UAxis),
            GlazingPoint(face.VAxis),
            GlazingPoint(face.Normal),
            new EquatableArray<PointXYZ>(face.Boundary.Select(GlazingPoint).ToArray()),
            new EquatableArray<PointXYZ>(face.UAnchors.Select(GlazingPoint).ToArray()),
            new EquatableArray<PointXYZ>(face.VAnchors.Select(GlazingPoint).ToArray()),
            face.HasGridOverride,
            face.MullionCount is { } mullionCount ? checked((int)mullionCount) : (int?)null,
            face.PanelCount is { } panelCount ? checked((int)panelCount) : (int?)null,
            face.ExpectedMullionVolumeM3,
            face.ExpectedPanelVolumeM3);
    }

    /// <summary>
    /// A missing Z becomes 0.
    /// </summary>
    private static PointXYZ GlazingPoint(Wire.Point point)
    {
        return new PointXYZ(point.X, point.Y, point.Z.GetValueOrDefault());
    }

    /// <summary>
    /// A null edge list yields no slopes, and null entries are skipped. Each kept edge contributes
    /// one spec with its index.
    /// </summary>
    private static List<RoofEdgeSlopeSpec> RoofEdgeSlopes(string roofName, IReadOnlyList<Wire.RoofEdgeSlope> edges)
    {
        var slopes = new List<RoofEdgeSlopeSpec>();
        foreach (var edge in edges ?? Array.Empty<Wire.RoofEdgeSlope>())
        {
            if (edge is null)
            {
                continue;
            }

            // A null DefinesSlope counts as true; only an explicit false marks an edge as
            // non-sloping. Such an edge gets ratio 0 and plate offset 0 whatever the wire says.
            var definesSlope = edge.DefinesSlope != false;
            var ratio = definesSlope ? RoofEdgeRatio(edge) : 0;
            var plateOffset = definesSlope ? edge.PlateOffsetFromBase?.Value ?? 0 : 0;
            slopes.Add(new RoofEdgeSlopeSpec((int)edge.EdgeIndex, definesSlope, ratio, plateOffset));
        }

        return slopes;
    }

    /// <summary>
    /// Rise/run takes precedence over the slope angle. When neither is given the ratio is 0, which
    /// is a flat edge.
    /// </summary>
    private static double RoofEdgeRatio(Wire.RoofEdgeSlope edge)
    {
        if (edge.RiseRun is { } riseRun)
        {
            return RoofSlopeSpec.RatioFromRiseRun(riseRun, 1);
        }

        return edge.SlopeAngle is { } angle ? RoofSlopeSpec.RatioFromAngleRadians(angle.Value) : 0;
    }

    /// <summary>
    /// An arc path is taken from its bounded segments, each converted by start, end and midpoint.
    /// Other paths are sampled into points. Fewer than two points gives null.
    /// </summary>
    public static CreateRailingCommand? TryParseRailing(string name, Wire.RailingInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);

        IReadOnlyList<RailingSegment>? arcSegments = (data.Path as Wire.Arc)?.BoundedSegments?
            .Select((segment) => new RailingSegment(
                ToMeters(segment.Start), ToMeters(segment.End), ToMeters(segment.Midpoint)))
            .ToArray();
        // An arc without bounded segments gets an empty path and so returns null below.
        var path = data.Path is Wire.Arc
            ? arcSegments is null ? new List<PointXYZ>() : RailingPath.PointsOf(arcSegments).ToList()
            : RailingPathPoints(data.Path);
        if (path.Count < 2)
        {
            return null;
        }

        // An empty type name is passed as null. The kind defaults to "guardrail" and the height to
        // 0. The path-elevation flag that follows the base offset is true exactly when no base
        // level is set.
        var typeName = RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName);
        return new CreateRailingCommand(
            name,
            path,
            ElevationOf(data.BaseLevel).GetValueOrDefault(),
            data.Height?.Value ?? 0,
            WireName<Wire.RailingInstanceKind>(data.Kind, "guardrail"),
            data.GripDiameter?.Value,
            typeName.IsEmpty ? (RevitName?)null : typeName,
            LevelRefOf(data.BaseLevel),
            data.BaseOffset?.Value ?? 0,
            data.BaseLevel is null,
            data.BalusterSpacing?.Value)
        {
            PathSegmentsMeters = arcSegments ?? RailingPath.SegmentsOf(path),
        };
    }

    /// <summary>
    /// A line needs both endpoints, or it contributes nothing. Null polyline points are dropped by
    /// OfType. A helix is sampled, and any other shape gives no points.
    /// </summary>
    private static List<PointXYZ> RailingPathPoints(Wire.ILineOrArcOrHelixOrPolyline path)
    {
        IEnumerable<PointXYZ> source = path switch
        {
            Wire.Line { Start: { } start, End: { } end } => new[] { ToMeters(start), ToMeters(end) },
            Wire.Polyline polyline => (polyline.Points ?? Array.Empty<Wire.Point>()).OfType<Wire.Point>().Select(ToMeters),
            Wire.Helix helix => HelixPoints(helix),
            _ => Array.Empty<PointXYZ>(),
        };

        var points = new List<PointXYZ>();
        foreach (var point in source)
        {
            // Consecutive points at the same plan position collapse to the first. So (0,0,0)
            // followed by (0,0,1) keeps only (0,0,0), and a purely vertical step is lost.
            if (points.Count == 0 || !NearlySamePlan(points[^1], point))
            {
                points.Add(point);
            }
        }

        return points;
    }

    /// <summary>
    /// A null center yields no points. Otherwise the helix is sampled at segments + 1 evenly spaced
    /// parameters with both ends included. Z rises linearly from start to end, and a missing end Z
    /// gives a flat circle.
    /// </summary>
    private static IEnumerable<PointXYZ> HelixPoints(Wire.Helix helix)
    {
        var center = helix.Center;
        if (center is null)
        {
            yield break;
        }

        var startAngle = helix.StartAngle?.Value ?? 0;
        var sweep = helix.SweepAngle?.Value ?? 0;
        var startZ = helix.StartZ.GetValueOrDefault();
        var endZ = helix.EndZ.GetValueOrDefault(startZ);
        // The absolute value is used so a negative, clockwise sweep gets the same segment count. A
        // full 2π sweep is one turn, giving RailingHelixSegmentsPerTurn segments unless the
        // minimum is larger.
        var turns = Math.Abs(sweep) / Math.Tau;
        var segments = Math.Max((int)(turns * RailingHelixSegmentsPerTurn), RailingHelixMinSegments);
        for (var i = 0; i <= segments; i++)
        {
            var t = (double)i / segments;
            var angle = startAngle + sweep * t;
            yield return new PointXYZ(
                center.X + helix.Radius * Math.Cos(angle),
                center.Y + helix.Radius * Math.Sin(angle),
                startZ + (endZ - startZ) * t);
        }
    }

    /// <summary>
    /// Compares X and Y only, within 1e-06; Z is ignored.
    /// </summary>
    private static bool NearlySamePlan(PointXYZ a, PointXYZ b)
    {
        return Math.Abs(a.X - b.X) < 1e-06 && Math.Abs(a.Y - b.Y) < 1e-06;
    }

    /// <summary>
    /// Returns highest minus lowest Z, whatever the point order. Zs of 0.2, 1.0 and 0.5 give 0.8. A
    /// null or empty path gives 0.
    /// </summary>
    public static double RailingClimbMeters(IReadOnlyList<PointXYZ> path)
    {
        if (path is null || path.Count == 0)
        {
            return 0;
        }

        var lowest = path[0].Z;
        var highest = path[0].Z;
        foreach (var point in path)
        {
            lowest = Math.Min(lowest, point.Z);
            highest = Math.Max(highest, point.Z);
        }

        return highest - lowest;
    }

    /// <summary>
    /// An empty or climbing path keeps the stored base offset. A flat path folds its own height
    /// into the offset.
    /// </summary>
    public static double RailingPlacementBaseOffsetMeters(CreateRailingCommand command, double? resolvedLevelElevationMeters = null)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (command.PathMeters.Count == 0 || RailingClimbMeters(command.PathMeters) > RailingClimbToleranceMeters)
        {
            return command.BaseOffsetMeters;
        }

        // An absolute path is measured against the resolved level elevation, or the command's base
        // elevation when none is given. A relative path subtracts nothing. Example: offset 0, path
        // Z 10.9 and level 10.0 give 0.9.
        var levelElevation = command.PathElevationIsAbsolute
            ? resolvedLevelElevationMeters ?? command.BaseElevationMeters
            : 0;
        return command.BaseOffsetMeters + command.PathMeters[0].Z - levelElevation;
    }

    /// <summary>
    /// Tilted arcs are checked first and reported with high severity. Otherwise a climb over
    /// RailingClimbToleranceMeters gives a low-severity report, and a flatter path gives null.
    /// </summary>
    public static InapplicableIntent? RailingClimbInapplicableIntent(CreateRailingCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (RailingPath.HasTiltedArcs(command.PathSegmentsMeters))
        {
            return new InapplicableIntent(
                command.SourceName,
                "path",
                "a circular arc in a tilted plane",
                "not applied; the native railing is preserved",
                "Revit railing arcs must lie in a horizontal plane. Make the arc horizontal or use a hosted stair railing.",
                "high",
                null,
                null,
                null);
        }

        var climb = RailingClimbMeters(command.PathMeters);
        if (climb <= RailingClimbToleranceMeters)
        {
            return null;
        }

        // Invariant culture with three decimals, so 0.8 reads "0.800" whatever the locale.
        var climbText = climb.ToString("F3", CultureInfo.InvariantCulture);
        return new InapplicableIntent(
            command.SourceName,
            "path",
            "a path that climbs " + climbText + " m along its flight",
            "drawn flat at the level (a Revit railing path must lie in one horizontal plane)",
            "Revit rejects a sloping railing path; a climbing rail needs the stair's own rails, which discards the drawn path. IFC and the playground still show the climb",
            "low",
            null,
            null,
            null);
    }

    /// <summary>
    /// Nullable arithmetic makes any null input yield null. Hosted railings always give null, as do
    /// non-finite or non-positive results. Example: top 4.1, level 3.0 and offset 0.1 give 1.0.
    /// </summary>
    public static double? RailingMeasuredHeightMeters(
        double? topElevationMeters,
        double? baseLevelElevationMeters,
        double? baseOffsetMeters,
        bool isHosted = false)
    {
        var height = topElevationMeters - baseLevelElevationMeters - baseOffsetMeters;
        return !isHosted && height is { } measured && double.IsFinite(measured) && measured > 0
            ? measured
            : null;
    }

    /// <summary>
    /// No authored height gives null. An unmeasurable railing gives a high-severity report. A
    /// measured height that StairRailingPlanner.HeightMismatch accepts as matching gives null, and
    /// otherwise the measured value is reported.
    /// </summary>
    public static InapplicableIntent? RailingHeightInapplicableIntent(
        CreateRailingCommand command,
        string nativeTypeName,
        double? measuredHeightMeters)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (command.HeightMeters <= 0)
        {
            return null;
        }

        // G17 prints the round-trip value, so the report shows the exact doubles that were
        // compared.
        var intended = command.HeightMeters.ToString("G17", CultureInfo.InvariantCulture) + " m";
        if (measuredHeightMeters is not { } measured)
        {
            return new InapplicableIntent(
                command.SourceName,
                "height",
                intended,
                "native railing height could not be measured",
                "The committed railing has no measurable top above its base, so its authored height cannot be verified.",
                "high",
                null,
                null,
                null);
        }

        if (!StairRailingPlanner.HeightMismatch(measured, command.HeightMeters))
        {
            return null;
        }

        return new InapplicableIntent(
            command.SourceName,
            "height",
            intended,
            measured.ToString("G17", CultureInfo.InvariantCulture) + " m",
            "The selected RailingType '" + nativeTypeName + "' controls the native geometry. Its shared definition was preserved; choose a type with the requested height or match the measured Revit height.",
            "high",
            measured,
            null,
            null);
    }

    /// <summary>
    /// Always returns a report. The caller's reason is spliced into the Revit explanation.
    /// </summary>
    public static InapplicableIntent RailingBaseOffsetInapplicableIntent(
        CreateRailingCommand command,
        string reason,
        double? resolvedLevelElevationMeters = null)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The report carries the stored base offset minus the placement offset, which is the share
        // taken from the path's own height.
        var baseOffset = RailingPlacementBaseOffsetMeters(command, resolvedLevelElevationMeters);
        var baseOffsetText = baseOffset.ToString("F3", CultureInfo.InvariantCulture);
        return new InapplicableIntent(
            command.SourceName,
            "base_offset",
            "a base " + baseOffsetText + " m above the base level",
            "not created (the railing was rolled back rather than committed flat on the level)",
            "Revit's \"Base Offset\" parameter " + reason + "; it is the only way to raise a railing's base — a raised sketch is pushed back down onto the level, so committing would put the guard on the slab while reporting success",
            "high",
            command.BaseOffsetMeters - baseOffset,
            null,
            null);
    }

    /// <summary>
    /// Both levels must resolve to an elevation and flights must be present, or the result is null.
    /// Flights that fail to parse are dropped, and null is returned when none remain.
    /// </summary>
    public static CreateStairCommand? TryParseStair(string name, Wire.Stair data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (ElevationOf(data.BaseLevel) is not { } baseElevation ||
            ElevationOf(data.TopLevel) is not { } topElevation ||
            data.Flights is not { } wireFlights)
        {
            return null;
        }

        var flights = new List<StairFlightData>();
        foreach (var wireFlight in wireFlights)
        {
            if (TryParseStairFlight(name, wireFlight, baseElevation, out var flight))
            {
                flights.Add(flight);
            }
        }

        if (flights.Count == 0)
        {
            return null;
        }

        // An empty landing list is passed as null.
        var landings = ParseStairLandings(data.Landings);
        var rails = ParseDerivedRails(data.DerivedRails);
        return new CreateStairCommand(
            name,
            baseElevation,
            topElevation,
            flights,
            landings.Count > 0 ? landings : null,
            LevelRefOf(data.BaseLevel),
            LevelRefOf(data.TopLevel))
        {
            RailsDerived = data.DerivedRails is not null,
            HostedRails = rails,
        };
    }

    /// <summary>
    /// A null list yields no rails. Rails with no name or a whitespace name are skipped, as are
    /// rails that TryParseRailing rejects.
    /// </summary>
    private static List<CreateRailingCommand> ParseDerivedRails(IReadOnlyList<Wire.RailingInstance> wireRails)
    {
        var rails = new List<CreateRailingCommand>();
        foreach (var wireRail in wireRails ?? Array.Empty<Wire.RailingInstance>())
        {
            var railName = wireRail.Name;
            if (railName is null || string.IsNullOrWhiteSpace(railName))
            {
                continue;
            }

            if (TryParseRailing(railName, wireRail) is { } rail)
            {
                rails.Add(rail);
            }
        }

        return rails;
    }
}
