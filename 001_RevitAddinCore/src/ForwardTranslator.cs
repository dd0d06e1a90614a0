using System.Text.Json;
using RevitAddin.Core.Wire;
using WireModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;

namespace RevitAddin.Core;

/// <summary>
/// Translates a wire model snapshot into creation intents.
///
/// The Lanlafen model is a superset of what Revit can natively express (see ARCHITECTURE.md §2–§3):
/// inside Revit each typed construction is its native element, and only definitions Revit
/// cannot reproduce afterwards — parametric curves, voids, profiles, panelling, sketches —
/// are retained as DesignData. Everything else is skipped for now (Grids, Levels,
/// MoveDescriptions, ArchitecturalDesign headers, and the exact published types below)
/// because no converter exists yet.
/// sync:types:exempt — the types below are the sanctioned "everything else", not silently dropped.
/// </summary>
public static partial class ForwardTranslator
{
    /// <summary>
    /// Compared case-insensitively everywhere it is used, so "ceiling" matches as well.
    /// </summary>
    private const string CeilingCoveringType = "CEILING";

    /// <summary>
    /// What a closed boundary needs before it is a usable sketch. Two points are a line and Revit
    /// rejects any fewer, which is why this is a field rather than a comparison buried at the call
    /// sites.
    /// </summary>
    public const int MinimumRingVertices = 3;

    /// <summary>
    /// Lanlafen's "Equipment" wire type lands in Revit's <c>Specialty Equipment</c> category rather
    /// than the general equipment category.
    /// </summary>
    public const string ElevatorDslCategory = "Specialty Equipment";

    // How finely a helical railing path is sampled: segments per full turn, and the fewest
    // segments any helix is split into.
    private const int RailingHelixSegmentsPerTurn = 24;
    /// <summary>
    /// At 24 segments per turn a quarter turn would get 6 segments, so this floor raises it to 8.
    /// </summary>
    private const int RailingHelixMinSegments = 8;

    /// <summary>
    /// How far above a landing a curve's last sample may sit and still be one curve rather than
    /// two. 1 cm is what geometry re-reads and unit round-trips land at, and a real turn climbs
    /// more than that between successive samples.
    /// </summary>
    public const double RailingClimbToleranceMeters = 0.01;


    /// <summary>
    /// How far short of a whole sweep a closed member's sweep can read and still be complete.
    /// A 2π parameter interval can come back a few units in the last place short, and because
    /// the error is relative a material slack cannot stand in for this one.
    /// </summary>
    private const double ClosedEllipseSweepSlack = 1e-12;

    /// <summary>
    /// Parses a covering into its creation command: hostless flooring, a ceiling covering, or a
    /// cladding hosted on a wall.
    /// </summary>
    public static IElementCommand TryParseCovering(string name, CoveringInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Hostless flooring is tested first, so a covering that qualifies as flooring never
        // reaches the wall-hosted test, whatever host it names.
        if (IsHostlessFlooring(data))
        {
            return FlooringFromCovering(name, data);
        }

        PlacementPoint? origin;
        if (!IsWallHostedCovering(data, out origin))
        {
            // Whatever is neither flooring nor wall-hosted lands here, including covering types
            // other than CEILING. CoveringHasNoRevitElement picks out which of those realize
            // nothing.
            return CeilingFromCovering(name, data);
        }

        var (patch, layers, layerWidth, byLayerType) = ReadWallPatchAssembly(data);
        // A patch-only covering has no origin, so X, Y and Z go out as 0 and the patch's own wall
        // frame places it.
        return new CreateWallHostedCoveringCommand(
            name,
            data.HostId ?? string.Empty,
            origin?.X ?? 0d,
            origin?.Y ?? 0d,
            origin?.Z ?? 0d,
            ElevationOf(data.Level),
            data.CoveringType ?? string.Empty,
            data.FireRatingHours ?? double.NaN,
            LevelRefOf(data.Level),
            patch,
            layerWidth,
            byLayerType,
            new EquatableArray<MaterialLayerSpec>(layers),
            HostFrame: null,
            AssemblySource: SourceWallAssemblySpec.Of(data.AssemblySource),
            // The measured interval, so a product declining the authored lip is an account of
            // *that* lip rather than of whatever the type says, and a product reading it later
            // knows what was asked rather than what was settled.
            PatchParameterText: data.WallPatch is null ? "" : JsonParameterText.Encode(JsonSerializer.Serialize(data.WallPatch)),
            // The file's triangles must not be dropped in silence. sync:geometry-faithfulness:exempt
            SourceGeometryConflict: data.Mesh?.Faces is { Count: > 0 }
                ? "the measured source mesh has no verified native cladding carrier; retain the " +
                  "source and resolve its surface before native placement"
                : "");
    }

    /// <summary>
    /// The patch, layers, layer width and type a wall cladding is created with, read from the
    /// snapshot. Without a wall patch there is nothing to read and the defaults stand.
    /// </summary>
    private static (WallCladdingPatchSpec? Patch,
                    IReadOnlyList<MaterialLayerSpec> Layers,
                    double LayerWidthMeters,
                    RevitName ByLayerType) ReadWallPatchAssembly(CoveringInstance data)
    {
        var patchData = data.WallPatch;
        if (patchData is null)
        {
            // Without a patch the family type's structure is not read at all, so a covering with
            // layers but no patch still gets no layers and zero width.
            return (null, Array.Empty<MaterialLayerSpec>(), 0d, RevitName.Empty);
        }

        // A malformed patch throws here, before any layer or thickness is examined.
        var patch = ParseWallCladdingPatch(patchData);
        var layers = ParseMaterialLayers(data.FamilyType?.Structure);
        // A declared thickness is the layer width, so it has to be a usable one.
        if (data.FamilyType?.Thickness is { } thickness &&
            (!double.IsFinite(thickness.Value) || thickness.Value <= 0d))
        {
            throw new FormatException("A declared cladding thickness must be finite and positive");
        }

        // Width falls back from declared thickness to declared width to the sum of the parsed
        // layers. With neither stated and layers of 0.012 and 0.006 it is 0.018; with no layers it
        // is 0.
        double byLayerWidth = data.FamilyType?.Thickness?.Value
            ?? data.FamilyType?.Width?.Value
            ?? layers.Sum(static layer => layer.ThicknessMeters);
        return (patch,
            layers,
            byLayerWidth,
            RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName));
    }

    /// <summary>
    /// The placed extent becomes the cladding's, so it keeps the measured two-dimensional
    /// form rather than collapsing to a bounding rectangle: the outline and openings come
    /// through unchanged, on exactly one wall face or column face.
    /// </summary>
    private static WallCladdingPatchSpec ParseWallCladdingPatch(WallCladdingPatch patchData)
    {
        double startDistance = patchData.StartDistance.Value;
        double endDistance = patchData.EndDistance.Value;
        double bottomOffset = patchData.BottomOffset.Value;
        double topOffset = patchData.TopOffset.Value;
        // A missing face gives an empty kind, which passes the check below only when a column face
        // curve is read.
        string faceKind = patchData.Face is { } face ? WireName(face) : string.Empty;
        var curve = TryReadLocationCurve(patchData.ColumnFace);
        // Distances meter the curve of whichever face, so the two may not be given together.
        bool isWallFace = faceKind is "exterior" or "interior";
        // Because `is` binds tighter than `==`, this reads as isWallFace == (curve is not null),
        // which throws when a wall face and a column curve are both given or neither is. Zero or
        // inverted spans throw too: start 2.0 with end 2.0 is rejected.
        if (endDistance <= startDistance || topOffset <= bottomOffset || isWallFace == curve is not null)
        {
            throw new FormatException(
                "wall_patch needs positive extents and exactly one wall or column face");
        }

        // A missing outline or opening list stays default rather than empty, and any ring that is
        // given is parsed and can throw.
        EquatableArray<PointXY> outline =
            patchData.Outline is { } boundary ? ParseWallPatchRing(boundary).Vertices : default;
        var openings = patchData.Openings is { } holes
            ? new EquatableArray<WallPatchRing>(
                [.. holes.Select(ParseWallPatchRing)])
            : default;
        CladdingFaceCurve? columnFaceCurve = curve is { } located
            ? new CladdingFaceCurve(
                located.StartMeters,
                located.EndMeters,
                located.PointOnArcMeters,
                located.EllipseMeters)
            : null;
        return new WallCladdingPatchSpec(
            startDistance,
            endDistance,
            bottomOffset,
            topOffset,
            faceKind,
            outline,
            openings,
            patchData.NormalOffset?.Value ?? 0d,
            columnFaceCurve,
            new EquatableArray<string>(patchData.CutOpeningIds ?? Array.Empty<string>()));
    }

    private static bool TryReadBoundaryRing(Polygon? boundary, out List<PointXY> points)
    {
        points = PlanPoints(boundary);
        return points.Count >= MinimumRingVertices;
    }

    private static List<PointXY> PlanPoints(Polygon? polygon)
    {
        var points = new List<PointXY>();
        // A null polygon yields an empty list, which every caller treats as an unusable ring.
        IReadOnlyList<Point>? vertices = polygon?.Vertices ?? Array.Empty<Point>();
        foreach (var vertex in vertices)
        {
            // Null vertices are dropped and do not count toward MinimumRingVertices. Four vertices
            // with two nulls leave two points, which is unusable.
            if (vertex is null)
            {
                continue;
            }

            // Only plan X and Y are kept; any Z is discarded.
            points.Add(new PointXY(vertex.X, vertex.Y));
        }

        return points;
    }

    /// <summary>
    /// True when this boundary offers the translator nothing it will accept as a ring — fewer
    /// than <see cref="MinimumRingVertices"/> usable vertices.
    /// </summary>
    public static bool BoundaryRingIsUnusable(Polygon boundary) =>
        !TryReadBoundaryRing(boundary, out _);

    /// <summary>
    /// True for a floor, roof, ceiling or covering — an element described by a sketched
    /// boundary — and hands that boundary out.
    /// </summary>
    private static bool IsSketch(WireEntityData data, out Polygon? boundary)
    {
        switch (data)
        {
            case FloorInstance floor:
                boundary = floor.Boundary;
                return true;
            case RoofInstance roof:
                boundary = roof.Boundary;
                return true;
            case CeilingInstance ceiling:
                boundary = ceiling.Boundary;
                return true;
            case CoveringInstance covering:
                boundary = covering.Boundary;
                return true;
            default:
                boundary = null;
                return false;
        }
    }

    /// <summary>
    /// Every named sketch whose boundary is unusable and from which no command could be
    /// created, paired with the type it arrived as. Coverings that have no Revit element at all
    /// are reported elsewhere and left out here.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> SketchesWithUnusableBoundary(
        WireModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var stranded = new List<(string Name, string Type)>();
        foreach (var entity in model.Entities)
        {
            var name = entity.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var typed = ReadEntityData(entity).Data;
            // IsSketch can hand out a null boundary. PlanPoints reads that as zero vertices, so a
            // sketch with no boundary at all counts as unusable.
            if (typed is null || !IsSketch(typed, out var boundary) ||
                !BoundaryRingIsUnusable(boundary!))
            {
                continue;
            }

            // These are reported by CoveringsWithNoRevitElement, and skipping them keeps a name
            // from being reported twice.
            if (typed is CoveringInstance covering && CoveringHasNoRevitElement(covering))
            {
                continue;
            }

            // A bad boundary alone is not enough. The sketch is reported only when expansion also
            // produced no command.
            if (ExpandEntity(entity, typed).Count == 0)
            {
                stranded.Add((name, entity.Type));
            }
        }

        return stranded;
    }

    /// <summary>
    /// A covering hosted on a wall: it names a host, is not a ceiling covering, and has either an
    /// origin or a wall patch to place it by.
    /// </summary>
    private static bool IsWallHostedCovering(
        CoveringInstance covering,
        out PlacementPoint? origin)
    {
        origin = covering.Origin;
        // An empty host id counts as no host.
        return covering.HostId is { Length: > 0 } &&
               !string.Equals(covering.CoveringType, CeilingCoveringType, StringComparison.OrdinalIgnoreCase) &&
               // A patch without an origin is placed in the wall's own frame.
               (origin is not null || covering.WallPatch is not null);
    }

    /// <summary>
    /// True for a covering that parses to no realizable command: not a ceiling covering, not
    /// hosted on a wall, and either not hostless flooring, or flooring while flooring support is
    /// off, or flooring whose body cannot be built.
    /// </summary>
    public static bool CoveringHasNoRevitElement(CoveringInstance covering)
    {
        ArgumentNullException.ThrowIfNull(covering);
        // A covering whose type is not stated fails IsNonCeilingCovering, so it is never reported
        // here, although IsWallHostedCovering would treat it as non-ceiling.
        return IsNonCeilingCovering(covering) &&
               !IsWallHostedCovering(covering, out _) &&
               (!IsHostlessFlooring(covering) || !FlooringCoveringSupport.Enabled ||
                HasUnsupportedFlooringBody(covering));
    }

    private static bool IsNonCeilingCovering(CoveringInstance covering) =>
        covering.CoveringType is { } coveringType &&
        !string.Equals(coveringType, CeilingCoveringType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The names of every named covering in the snapshot that could not parse to a realizable
    /// command (see <see cref="CoveringHasNoRevitElement"/>).
    /// </summary>
    public static IReadOnlyList<string> CoveringsWithNoRevitElement(WireModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var names = new List<string>();
        foreach (var entity in model.Entities)
        {
            var name = entity.Name ?? string.Empty;
            // The type is matched ordinally against the exact wire name.
            if (string.IsNullOrWhiteSpace(name) || entity.Type != "CoveringInstance")
            {
                continue;
            }

            if (ReadEntityData(entity).Data is CoveringInstance covering && CoveringHasNoRevitElement(covering))
            {
                names.Add(name);
            }
        }

        return names;
    }

    /// <summary>
    /// Every named snapshot entity that no translator turned into a command. A requirement on
    /// such a name can never be met: nothing in Revit maps back to it.
    /// </summary>
    public static IReadOnlyList<DroppedEntity> NamedEntitiesDroppedAtParse(WireModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var dropped = new List<DroppedEntity>();
        foreach (var entity in model.Entities)
        {
            if (DroppedAtParse(entity) is { } foreignElement)
            {
                dropped.Add(foreignElement);
            }
        }

        return dropped;
    }

    /// <summary>
    /// The dropped element an entity amounts to, or null when it is something this add-in
    /// legitimately skips: a nameless or untyped record, a type deliberately left unowned, data
    /// that states no element or whose gap is reported elsewhere, or an entity that did expand
    /// to commands. A reason is carried only for a type the forward translator creates.
    /// </summary>
    private static DroppedEntity? DroppedAtParse(WireEntity entity)
    {
        var name = entity.Name ?? string.Empty;
        var type = entity.Type ?? string.Empty;
        // Nameless, untyped and intentionally unowned entities are never reported, so a
        // requirement can never point at them.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(type) ||
            EntityTypeOwnership.IntentionallyUnowned.ContainsKey(type))
        {
            return null;
        }

        var read = ReadEntityData(entity);
        // A degraded grid or a gap reported by a more specific check is not also reported as a
        // drop.
        if (StatesNoElement(read.Data) || ClaimedByASharperGap(read.Data))
        {
            return null;
        }

        if (ExpandEntity(entity, read.Data).Count != 0)
        {
            return null;
        }

        var foreign = EntityTypeOwnership.ForwardCreated.Contains(type);
        // A parse error wins. Failing that, hostless flooring supplies its definition error. The
        // reason is kept only for forward-created types.
        var reason = read.Error ?? (read.Data is CoveringInstance { } c && IsHostlessFlooring(c) ? FlooringDefinitionError(c) : null);
        return new DroppedEntity(name, type, foreign, foreign ? reason : null);
    }

    /// <summary>
    /// The entities a command's element replaced and did not name itself. A stair absorbs its
    /// railings: the names that were bound to the standalone railings are bound to the stair
    /// that now carries what they described.
    /// </summary>
    public static IReadOnlyList<IElementCommand> AbsorbedElements(IElementCommand command) =>
        command is CreateStairCommand stair ? stair.HostedRails : [];

    /// <summary>
    /// A grid whose axes the snapshot degraded away: a bare grid header with no axes creates no
    /// grid element in Revit.
    /// </summary>
    private static bool StatesNoElement(WireEntityData? data) =>
        data is Grid { Axes: null or { Count: 0 } };

    /// <summary>
    /// Every snapshot entity whose name declares its element pinned, mapped to that declaration —
    /// the desired state the supervisor drives the document toward. Entities with no pinned
    /// parameter and entities whose data did not parse are absent: the pass asserts nothing about
    /// what it does not know.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> PinnedByName(WireModelSnapshot model) =>
        DesiredPinsOf(model).PinnedByName;

    /// <summary>
    /// Gathers the pins, the names that parsed, the names that did not, and a uid-to-name map, all
    /// compared ordinally, in one pass over the snapshot.
    /// </summary>
    public static DesiredPins DesiredPinsOf(WireModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var pinned = new Dictionary<string, bool>(StringComparer.Ordinal);
        var named = new HashSet<string>(StringComparer.Ordinal);
        var nameByUid = new Dictionary<string, string>(StringComparer.Ordinal);
        var unknownNames = new HashSet<string>(StringComparer.Ordinal);
        var strayedToPinned = false;
        foreach (var entity in model.Entities)
        {
            var name = entity.Name;
            if (name is null || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var read = ReadEntityData(entity);
            var data = read.Data;
            (data is null ? unknownNames : named).Add(name);
            // Set when the type was recognised but its data failed to parse. An unknown type does
            // not set it.
            strayedToPinned |= data is null && read.TypeKnown;
            if (data is IHasPinned { Pinned: { } value })
            {
                // Duplicate names overwrite here, so the last entity with a stated pin wins.
                pinned[name] = value;
            }

            if (data is IHasIfcGlobalId { IfcGlobalId: { Length: > 0 } uid })
            {
                // TryAdd keeps the first name seen for a uid, the opposite of the pin map above.
                nameByUid.TryAdd(uid, name);
            }
        }

        return new DesiredPins(pinned, named, nameByUid, unknownNames, strayedToPinned);
    }

    /// <summary>
    /// The FennoRa uid an element data object carries, or empty — read straight from
    /// the JSON so it works for every converter without any of them growing a parameter for
    /// it.
    /// </summary>
    public static string FennoRaElementUid(JsonElement data) =>
        WireJson.StringProperty(data, "fennora_element_uid") ?? string.Empty;

    /// <summary>
    /// Orders the translatable entities so each is created before anything that depends on
    /// identity of an earlier entity (a literal Revit host id, or a <c>fennora_element_name</c>).
    /// </summary>
    public static IReadOnlyList<IElementCommand> ElementsToCreate(
        WireModelSnapshot model,
        ISet<string> alreadyBoundNames) =>
        ElementsToCreate(Expand(model), alreadyBoundNames);

    /// <summary>
    /// The design's commands in creation order, leaving out those whose source name is already
    /// bound and those flooring support may not write.
    /// </summary>
    public static IReadOnlyList<IElementCommand> ElementsToCreate(
        DesignCommands design,
        ISet<string> alreadyBoundNames)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(alreadyBoundNames);
        // CreateOrder is filtered and never reordered, so dependencies stay ahead of their
        // dependents.
        return [.. design.CreateOrder.Where(c =>
            !alreadyBoundNames.Contains(c.SourceName) && FlooringCoveringSupport.MayWrite(c))];
    }

    /// <summary>Null when no member of the type is stated — Revit's defaults then stand. Each
    /// stated side is carried as stated.</summary>
    private static CurtainMullionSlots? ParseMullionSlots(CurtainWallType? type)
    {
        if (type is null)
        {
            return null;
        }

        var slots = new CurtainMullionSlots(
            Slot(type.VerticalInteriorMullion),
            Slot(type.VerticalBorder1Mullion),
            Slot(type.VerticalBorder2Mullion),
            Slot(type.HorizontalInteriorMullion),
            Slot(type.HorizontalBorder1Mullion),
            Slot(type.HorizontalBorder2Mullion));
        // When all six slots are unstated this returns null rather than an all-null record, which
        // is what lets Revit's defaults stand.
        return slots.AnyStated ? slots : null;
    }

    private static MullionSlotStatement? Slot(ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion? slot) =>
        slot switch
        {
            null => null,
            NoMullion => new MullionSlotStatement.None(),
            CurtainMullionType named => named.Profile switch
            {
                RectangularProfile rectangle => new MullionSlotStatement.Rectangle(named.Name, rectangle.Width, rectangle.Depth),
                CircularProfile circle => new MullionSlotStatement.Circle(named.Name, circle.Radius),
                PolygonProfile polygon => new MullionSlotStatement.Outline(
                    named.Name,
                    new EquatableArray<PointXY>(
                        [.. polygon.Points.Select(point => new PointXY(point[0], point[1]))])),
                _ => throw new ArgumentOutOfRangeException(nameof(slot), named.Profile,
                    "a mullion profile kind this add-in does not know"),
            },
            LCornerMullion corner => new MullionSlotStatement.LCorner(
                corner.Name, corner.Leg1, corner.Leg2, corner.Thickness, corner.Offset ?? 0),
            VCornerMullion corner => new MullionSlotStatement.VCorner(
                corner.Name, corner.Leg1, corner.Leg2, corner.Thickness),
            TrapezoidCornerMullion corner => new MullionSlotStatement.TrapezoidCorner(
                corner.Name, corner.CenterWidth, corner.Depth),
            QuadCornerMullion corner => new MullionSlotStatement.QuadCorner(
                corner.Name, corner.Depth1, corner.Depth2),
            { } untyped => throw new ArgumentOutOfRangeException(nameof(slot), untyped, "a mullion slot kind this add-in does not know"),
        };

    /// <summary>
    /// An unstated offset or thickness becomes 0 while the panel name is still carried.
    /// </summary>
    private static CurtainPanelStatement? ParsePanelType(CurtainPanelType? panel) =>
        panel is null
            ? null
            : new CurtainPanelStatement(panel.Name, panel.Offset ?? 0, panel.Thickness ?? 0,
                MaterialName: null, Appearance: null);

    /// <summary>
    /// A curtain wall whose location_line cannot be read yields no command; otherwise the
    /// command carries the wall's curve, vertical extent, grid and mullion layout, panels and
    /// overrides.
    /// </summary>
    public static CreateCurtainWallCommand? TryParseCurtainWall(string name, CurtainWallInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Without a readable location line there is nothing to place the wall on, so no command is
        // made and later reports account for the name.
        if (TryReadLocationCurve(data.LocationLine) is not { } curve)
        {
            return null;
        }

        double startX = curve.StartMeters.X;
        double startY = curve.StartMeters.Y;
        double endX = curve.EndMeters.X;
        double endY = curve.EndMeters.Y;
        var (baseElevation, unconnectedHeight, baseOffset, _, _) = ReadWallVerticalExtent(
            data.BaseLevel, data.TopLevel, data.UnconnectedHeight, data.TopOffset, data.BaseOffset);
        var type = data.FamilyType;
        // Unstated grid spacings and mullion sizes go out as 0 instead of being omitted.
        double uValue = type?.UValue ?? 0;
        double vValue = type?.VValue ?? 0;
        double mullionWidth = type?.MullionWidth ?? 0;
        double mullionDepth = type?.MullionDepth ?? 0;
        var elevationProfile = ParseElevationProfile(data.ElevationProfile);
        return new CreateCurtainWallCommand(
            name, startX, startY, endX, endY, baseElevation, unconnectedHeight, baseOffset,
            RevitTypeName(type?.Name, type?.TypeName),
            ULayout: WireName(type?.ULayout, string.Empty), UValue: uValue,
            UJustification: WireName(type?.UJustification, string.Empty),
            VLayout: WireName(type?.VLayout, string.Empty), VValue: vValue,
            VJustification: WireName(type?.VJustification, string.Empty),
            MullionWidthMeters: mullionWidth, MullionDepthMeters: mullionDepth,
            Function: WireName(type?.Function, string.Empty),
            ElevationProfile: elevationProfile is null ? null : new EquatableArray<PointXY>(elevationProfile),
            GridOverrides: ParseGridOverrides(data.GridOverrides),
            BaseLevelName: LevelRefOf(data.BaseLevel),
            TopLevelName: LevelRefOf(data.TopLevel),
            EmptyPanels: type is not null && type.CurtainPanel.GetValueOrDefault() == CurtainPanelKind.Empty,
            UAdjustForMullionSize: type?.UAdjustForMullionSize,
            VAdjustForMullionSize: type?.VAdjustForMullionSize,
            MullionSlots: ParseMullionSlots(type),
            PanelType: ParsePanelType(type?.PanelType),
            PointOnArcMeters: curve.PointOnArcMeters,
            EllipseMeters: curve.EllipseMeters,
            ResolvedUGridAnchors: data.ResolvedUGridAnchors is { } uAnchors
                ? new EquatableArray<PointXYZ>([.. uAnchors.Select(ToMeters)])
                : null,
            ResolvedVGridAnchors: data.ResolvedVGridAnchors is { } vAnchors
                ? new EquatableArray<PointXYZ>([.. vAnchors.Select(ToMeters)])
                : null,
            ResolvedCurvedJointRejection: data.ResolvedCurvedJointRejection,
            UAngleRadians: type?.UAngle?.Value ?? 0,
            VAngleRadians: type?.VAngle?.Value ?? 0,
            PanelOverrides: ParsePanelOverrides(data.PanelOverrides),
            PanelFacets: ParsePanelFacets(data.PanelFacets));
    }

    /// <summary>
    /// The intent that cannot be applied when a curtain wall's curved grid is rejected: it names
    /// <c>location_line</c>, places no curtain wall and keeps the exact curve in the design.
    /// Null when the wall's curve is not rejected.
    /// </summary>
    public static InapplicableIntent? CurtainWallCurveInapplicableIntent(
        CreateCurtainWallCommand command,
        string hostReason)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Null means the curve was accepted, so no intent is reported for this wall.
        if (CurtainWallGeometry.CurvedGridRejection(command) is not { } refusal)
        {
            return null;
        }

        // The detail joins the refusal, the host's reason and a fixed sentence. A refusal "arc too
        // tight" with host reason "no curved grid support" reads "arc too tight no curved grid
        // support. The exact curve is retained…".
        return new InapplicableIntent(
            command.SourceName,
            "location_line",
            "a curved location line for a glazed bay",
            "(no curtain wall placed)",
            refusal + " " + hostReason +
            ". The exact curve is retained in the design; no chord approximation was placed.",
            "high");
    }
}
