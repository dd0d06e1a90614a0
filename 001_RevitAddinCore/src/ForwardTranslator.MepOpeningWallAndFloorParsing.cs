/*
 * Turns parsed wire instances (MEP curves, footings, elevators, model text, slab and wall
 * openings, floors, windows and doors) into create-command records, and builds the
 * InapplicableIntent reports that describe how an opening was approximated or why it was not cut.
 * A parser returns null, rather than throwing, when a required point or dimension is missing, and
 * fills absent optional values with 0, NaN, empty strings or fallback words. Level handling goes
 * through ElevationOf and LevelRefOf, family and type through ReadFamilyIdentity, and enum words
 * through WireName with a fallback. The opening reporters take the CreateSlabOpeningCommand that
 * TryParseSlabOpening builds. DesignPhasesOf separately gathers phase names from a whole snapshot.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static partial class ForwardTranslator
{
    /// <summary>
    /// An absent pipe shape becomes the ConnectorShape default value through GetValueOrDefault.
    /// Cable trays differ: theirs fall back to Rectangular explicitly.
    /// </summary>
    public static CreateMepCurveCommand? TryParsePipe(string name, PipeInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Pipes, trays and conduits all pass a null lining, so the lining column of their commands
        // is always 0.
        return TryParseMepCurve(name, MepCurveKind.Pipe, data.LocationLine, data.Level,
            data.Shape.GetValueOrDefault(), data.Diameter, data.Width, data.Height,
            data.InsulationThickness, lining: null, data.FamilyType);
    }

    public static CreateMepCurveCommand? TryParseCableTray(string name, CableTrayInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // An unshaped tray defaults to Rectangular, so it needs both width and height to parse.
        return TryParseMepCurve(name, MepCurveKind.CableTray, data.LocationLine, data.Level,
            data.Shape ?? ConnectorShape.Rectangular, data.Diameter, data.Width, data.Height,
            data.InsulationThickness, lining: null, data.FamilyType);
    }

    public static CreateMepCurveCommand? TryParseConduit(string name, ConduitInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return TryParseMepCurve(name, MepCurveKind.Conduit, data.LocationLine, data.Level,
            data.Shape.GetValueOrDefault(), data.Diameter, data.Width, data.Height,
            data.InsulationThickness, lining: null, data.FamilyType);
    }

    /// <summary>
    /// Lifts both endpoints by the level elevation and returns null for a zero-length curve or a
    /// missing size. A round section needs a diameter; any other shape needs width and height.
    /// Example: level at 3.0 m and a start z of 0.5 gives a start Z of 3.5; an absent z gives
    /// exactly 3.0.
    /// </summary>
    private static CreateMepCurveCommand? TryParseMepCurve(
        string name, MepCurveKind curve, Line line, Level level, ConnectorShape shape,
        Length? diameter, Length? width, Length? height, Length? insulation, Length? lining, FamilyType? familyType)
    {
        // With no level elevation the endpoints keep their raw z values, and the command's
        // elevation column is 0.
        var elev = ElevationOf(level) ?? 0.0;
        var start = new PointXYZ(line.Start.X, line.Start.Y, elev + (line.Start.Z ?? 0.0));
        var end = new PointXYZ(line.End.X, line.End.Y, elev + (line.End.Z ?? 0.0));
        var round = shape == ConnectorShape.Round;
        // Only the dimensions relevant to the shape are checked, so a round pipe with no width or
        // height still parses.
        if (start == end || (round ? diameter is null : width is null || height is null))
            return null;
        // The check above ensures the dimension read for the chosen shape is present, which is why
        // the null-forgiving reads can hold. The other dimensions are sent as null.
        return new CreateMepCurveCommand(
            name,
            curve,
            start,
            end,
            elev,
            LevelRefOf(level),
            shape,
            round ? diameter!.Value : null,
            round ? null : width!.Value,
            round ? null : height!.Value,
            insulation?.Value ?? 0,
            lining?.Value ?? 0,
            familyType is null ? RevitName.Empty : RevitTypeName(familyType.Name, familyType.TypeName));
    }

    /// <summary>
    /// The kind defaults to "pad". Every non-strip footing needs a point location. A strip footing
    /// may lack one and is then placed at (0, 0, 0), relying on its location line. Absent width,
    /// length and depth become 0.
    /// </summary>
    public static CreateFootingCommand? TryParseFooting(string name, FootingInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var kindName = WireName(data.Kind, "pad");
        var loc = data.Location;
        // This compares the wire word directly, so only the exact lowercase "strip" exempts a
        // footing from needing a location.
        if (kindName != "strip" && loc is null)
            return null;
        // The line is kept only when both endpoints are present; an absent endpoint z reads as 0.
        FootingLine? line =
            data.LocationLine is { Start: { } s0, End: { } e0 }
            ? new FootingLine(s0.X, s0.Y, s0.Z ?? 0.0, e0.X, e0.Y, e0.Z ?? 0.0)
            : null;
        var (family, type) = ReadFamilyIdentity(data.FamilyType?.Family, data.FamilyType?.TypeName);
        return new CreateFootingCommand(
            name,
            loc?.X ?? 0.0,
            loc?.Y ?? 0.0,
            loc?.Z ?? 0.0,
            ElevationOf(data.Level) ?? 0,
            data.Width?.Value ?? 0,
            data.Length?.Value ?? 0,
            data.Depth?.Value ?? 0,
            family,
            type,
            LevelRefOf(data.Level),
            kindName,
            data.WallId ?? "",
            line,
            data.FamilyType?.Name ?? "",
            data.FamilyType?.Category?.Name ?? "",
            HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance));
    }

    /// <summary>
    /// An elevator needs an origin; everything else is optional. Missing base or top elevations and
    /// cab sizes become 0. A typed elevator with no stated category reports ElevatorDslCategory.
    /// </summary>
    public static CreateElevatorCommand? TryParseElevator(string name, ElevatorInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var origin = data.Origin;
        if (origin is null)
            return null;
        var (family, type) = ReadFamilyIdentity(data.FamilyType?.Family, data.FamilyType?.TypeName);
        return new CreateElevatorCommand(
            name,
            RevitName.FromDsl(data.FamilyType?.Name),
            origin.X,
            origin.Y,
            origin.Z ?? 0,
            ElevationOf(data.BaseLevel) ?? 0,
            ElevationOf(data.TopLevel) ?? 0,
            data.CabWidth?.Value ?? 0,
            data.CabDepth?.Value ?? 0,
            LevelRefOf(data.BaseLevel),
            family,
            type,
            data.FamilyType?.Name ?? "",
            DslCategoryOf(data.FamilyType?.Name, data.FamilyType?.Category, ElevatorDslCategory),
            HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance));
    }

    // A model text's face is an orthonormal panel basis built through
    // ModelTextBasis.TryBuild. A text with no content, no locatable point,
    // a non-positive size or depth, or a degenerate panel has no
    // translation — null.
    public static CreateModelTextCommand? TryParseModelText(string name, ModelTextInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Text is trimmed first, so whitespace-only content counts as empty and is rejected.
        var text = data.Text?.Trim() ?? string.Empty;
        if (text.Length == 0 || data.Location is not { } location)
            return null;
        var x = location.X;
        var y = location.Y;
        var z = location.Z ?? 0.0;
        // Infinite or NaN coordinates are rejected rather than passed on to the host.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            return null;
        // An absent size or depth defaults to 0.3 m and 0.05 m.
        var size = data.TextSize?.Value ?? 0.3;
        var depth = data.Depth?.Value ?? 0.05;
        if (!double.IsFinite(size) || size <= 0 || !double.IsFinite(depth) || depth <= 0)
            return null;
        // An absent normal defaults to (0, -1, 0) and an absent up vector to (0, 0, 1), giving an
        // upright face pointing toward negative Y.
        var normal = ModelTextBasis.TryBuild(
            data.Normal?.X ?? 0.0, data.Normal?.Y ?? -1.0, data.Normal?.Z ?? 0.0,
            data.Up?.X ?? 0.0, data.Up?.Y ?? 0.0, data.Up?.Z ?? 1.0);
        if (normal is null)
            return null;
        // A blank font name falls back to "Arial"; any other name is trimmed.
        var fontName = string.IsNullOrWhiteSpace(data.FontName) ? "Arial" : data.FontName.Trim();
        // Any alignment other than Left or Right, including an unset one, centers the text.
        var align = data.HorizontalAlign switch
        {
            ModelTextInstanceHorizontalAlign.Left => ModelTextHorizontalAlign.Left,
            ModelTextInstanceHorizontalAlign.Right => ModelTextHorizontalAlign.Right,
            _ => ModelTextHorizontalAlign.Center,
        };
        var material = string.IsNullOrWhiteSpace(data.Material?.Name) ? RevitName.Empty : RevitName.FromDsl(data.Material!.Name);
        var appearance = MaterialAppearance.From(data.Material);
        // A blank host id becomes null, not an empty string.
        var hostId = string.IsNullOrWhiteSpace(data.HostId) ? null : data.HostId.Trim();
        return new CreateModelTextCommand(
            name, text, x, y, z, ElevationOf(data.Level) ?? 0, normal, size, depth, fontName, align,
            material, appearance, hostId, LevelRefOf(data.Level));
    }

    // The two corners of a wall opening's box: centered on its origin along
    // the wall's plan direction (world X when the direction is degenerate),
    // rising from the level elevation plus the origin height by the
    // opening's height.
    public static (PointXYZ Min, PointXYZ Max) WallOpeningCorners(
        double originXMeters, double originYMeters, double levelElevationMeters,
        double originZMeters, double widthMeters, double heightMeters,
        double wallDirX, double wallDirY)
    {
        // Normalizes the plan direction and spreads half the width each way from the origin.
        // Example: origin (2, 0), width 1 and direction (3, 4) give the unit (0.6, 0.8), so Min is
        // (1.7, -0.4) and Max is (2.3, 0.4). A level at 3, an origin z of 1 and a height of 2 span
        // Z from 4 to 6. Min and Max are the two ends along the wall, not per-axis minima; a
        // negative direction makes Min's X larger than Max's.
        var dirLength = Math.Sqrt(wallDirX * wallDirX + wallDirY * wallDirY);
        var unitX = dirLength > 1e-9 ? wallDirX / dirLength : 1.0;
        var unitY = dirLength > 1e-9 ? wallDirY / dirLength : 0.0;
        var halfWidth = widthMeters / 2.0;
        var baseZ = levelElevationMeters + originZMeters;
        var topZ = baseZ + heightMeters;
        var min = new PointXYZ(originXMeters - unitX * halfWidth, originYMeters - unitY * halfWidth, baseZ);
        var max = new PointXYZ(originXMeters + unitX * halfWidth, originYMeters + unitY * halfWidth, topZ);
        return (min, max);
    }

    public static InapplicableIntent? WallOpeningProfileApproximation(
        CreateSlabOpeningCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // An opening with no profile vertices loses nothing to the rectangle, so there is no
        // report.
        if (command.ProfileMeters.Count == 0)
            return null;
        return new InapplicableIntent(
            command.SourceName, "opening",
            $"an arbitrary {command.ProfileMeters.Count}-vertex cutout polygon",
            $"approximated as a {command.WidthMeters}m x {command.HeightMeters}m bounding rectangle",
            "the two-point NewOpening(Wall) overload cuts only an axis rectangle, not an "
            + "arbitrary polygon",
            Severity: "high");
    }

    // A slab void with no plan profile and no depth magnitude has no
    // footprint to cut; a void given only as a mesh is reported as such.
    public static InapplicableIntent? SlabOpeningMissingDepth(CreateSlabOpeningCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A profile or a positive depth gives the void a footprint, so it can be cut and no report
        // is made.
        if (command.ProfileMeters.Count > 0 || command.DepthMeters > 0)
            return null;
        // A mesh-only void gets its own message, because the remedy differs from the plain case:
        // the mesh is kept in the IFC output either way.
        if (command.MeshTriangleCount > 0)
        {
            return new InapplicableIntent(
                command.SourceName, "opening",
                $"a {command.WidthMeters}m-wide slab void given as a {command.MeshTriangleCount}-triangle mesh",
                "not cut — Revit cuts a void from a plan profile, and this one is a tessellated "
                + "surface with no plan depth to fall back on",
                "give the OpeningElement a profile (a plan polygon Revit can sketch), or a depth > 0 "
                + "so it can be cut as its width x depth rectangle — the mesh itself stays in the IFC "
                + "either way",
                Severity: "high");
        }
        // Neither a profile nor a mesh nor a depth: the void has width alone and nothing to cut.
        return new InapplicableIntent(
            command.SourceName, "opening",
            $"a {command.WidthMeters}m-wide slab void",
            "not cut — the opening states no plan depth and no profile, so it has no footprint",
            "set depth > 0 on the OpeningElement — the plan Y extent of the void, alongside "
            + "width (X) — or give it a profile; the DSL check MAGNITUDE-OPENING-NON-POSITIVE-DEPTH "
            + "reports the same gap before the model ever reaches a host",
            Severity: "high");
    }

    public static InapplicableIntent? OpeningMeshApproximation(
        CreateSlabOpeningCommand command, bool hostIsWall)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only a void described by a mesh is approximated here; without triangles there is no
        // report.
        if (command.MeshTriangleCount <= 0)
            return null;
        // The description depends on the host. A wall cut is always width x height. A slab cut
        // uses the profile when there is one, otherwise width x depth. Example: a 1.2 m x 0.6 m
        // slab void with no profile reads "cut as its 1.2m x 0.6m bounding rectangle".
        string drawn;
        if (hostIsWall)
            // A wall opening's tessellated outline cannot be sketched, so it is
            // cut as its WIDTH x HEIGHT rectangle through the full wall thickness.
            drawn = $"cut as its {command.WidthMeters}m x {command.HeightMeters}m rectangle through the "
                    + "full wall thickness";
        else if (command.ProfileMeters.Count > 0)
            drawn = $"cut as its {command.ProfileMeters.Count}-vertex profile polygon";
        else
            drawn = $"cut as its {command.WidthMeters}m x {command.DepthMeters}m bounding rectangle";
        // The advice differs by host. A slab void can be made exact by adding a profile; a wall
        // opening cannot.
        var closing = hostIsWall
            ? "Revit cuts a wall opening only as a rectangle, so no DSL change makes it exact"
            : "give the OpeningElement a profile (a plan polygon) if the exact outline matters in Revit";
        return new InapplicableIntent(
            command.SourceName, "opening",
            $"a void whose shape is a {command.MeshTriangleCount}-triangle mesh (a curved or sloping cut)",
            drawn + " — Revit cuts a void from a plan profile and cannot sketch a tessellated surface",
            $"the IFC export carries the mesh unchanged, so the Revit document and the IFC file differ "
            + $"here by design; {closing}",
            Severity: "high");
    }

    public static InapplicableIntent? OpeningCreationFailure(
        CreateSlabOpeningCommand command, bool hostIsWall, string reason)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A null or blank reason throws, so every failure report names the host's refusal.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var hostLabel = hostIsWall ? "wall" : "host";
        // The message follows the same shape choice as the mesh report. A wall uses width x
        // height; other hosts use the profile vertex count or width x depth.
        var shape = hostIsWall
            ? $"a {command.WidthMeters}m x {command.HeightMeters}m opening in wall {command.HostId}"
            : command.ProfileMeters.Count > 0
                ? $"a {command.ProfileMeters.Count}-vertex opening in host {command.HostId}"
                : $"a {command.WidthMeters}m x {command.DepthMeters}m opening in host {command.HostId}";
        return new InapplicableIntent(
            command.SourceName, "opening",
            shape,
            $"not created ({reason})",
            $"Revit rejected the requested cut on {hostLabel} {command.HostId}; correct the host "
            + "or opening geometry",
            Severity: "high");
    }

    public static CreateSlabOpeningCommand? TryParseSlabOpening(string name, OpeningElement data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var origin = data.Origin;
        // Width and height are both required, even for a slab void whose plan extent also uses
        // depth.
        if (origin is null || data.Width is not { } width || data.Height is not { } height)
            return null;
        // Mesh faces are vertex-index triples; the triangle count is the
        // index count divided by three.
        var meshTriangles = data.Mesh is { Faces: { } faces } ? faces.Count / 3 : 0;
        // An absent depth becomes 0, which SlabOpeningMissingDepth later reports when there is
        // also no profile.
        return new CreateSlabOpeningCommand(
            name,
            origin.X,
            origin.Y,
            origin.Z ?? 0,
            ElevationOf(data.Level) ?? 0,
            width.Value,
            height.Value,
            data.Depth?.Value ?? 0,
            data.HostId ?? string.Empty,
            PlanPoints(data.Profile)!,
            LevelRefOf(data.Level),
            meshTriangles);
    }

    // The elevation columns a wall command carries: the base's elevation, the
    // signed vertical span from base to top, the two offsets, the top's raw
    // level elevation (NaN for a detached top), and the stated
    // unconnected height -- used only when no connected span can be
    // computed from levels.
    private static (double BaseElevation, double UnconnectedHeight, double BaseOffset, double TopOffset, double TopConnectedElevation) ReadWallVerticalExtent(
        Level? baseLevel, Level? topLevel, Length? unconnectedHeight, Offset? topOffsetField, Offset? baseOffsetField)
    {
        // Only when both level elevations are known is the connected span computed, and it is
        // signed. Example: base 0, top 3, top offset -0.2 and base offset 0.1 give 3 - 0.2 - 0.1 =
        // 2.7. If either elevation is missing, the stated unconnected height is used, or 0 when
        // that is absent too.
        var baseElevation = ElevationOf(baseLevel);
        var topElevation = ElevationOf(topLevel);
        var topOffset = topOffsetField?.Value ?? 0.0;
        var baseOffset = baseOffsetField?.Value ?? 0.0;
        var unconnected = baseElevation is { } be && topElevation is { } te
            ? te + topOffset - (be + baseOffset)
            : unconnectedHeight?.Value ?? 0.0;
        return (baseElevation ?? 0.0, unconnected, baseOffset, topOffset, topElevation ?? double.NaN);
    }

    // The type columns a wall command carries: the type's width, its
    // function word (the fallback when untyped), its Revit type name, the
    // structural usage and kind words, and the stated fire rating (NaN when
    // none).
    private static (double Thickness, string FunctionName, RevitName TypeName, string StructuralUsage, string Kind, double FireRatingHours) ReadWallTypeFields(
        WallType? familyType, string functionFallback)
    {
        // An untyped wall takes the caller's function word and leaves the width at 0 and the fire
        // rating at NaN.
        if (familyType is not { } ft)
            return (0.0, functionFallback, RevitName.Empty, string.Empty, string.Empty, double.NaN);
        return (
            ft.Width?.Value ?? 0.0,
            WireName(ft.Function, functionFallback),
            RevitTypeName(ft.Name, ft.TypeName),
            WireName(ft.StructuralUsage, string.Empty),
            WireName(ft.Kind, string.Empty),
            ft.FireRatingHours ?? double.NaN);
    }

    private static IReadOnlyList<PointXY>? ParseElevationProfile(Polygon? profile)
    {
        // A profile giving fewer than three plan points cannot bound an area, so it is treated as
        // absent.
        var points = PlanPoints(profile);
        return points is { Count: >= 3 } ? points : null;
    }

    // An absent end join states no join type and stays allowed; a stated
    // join's type defaults to "miter" and Allowed to true.
    private static (string? JoinType, bool Allowed) ParseWallEndJoin(WallEndJoin? join)
    {
        if (join is null)
            return (null, true);
        var joinType = WireName(join.JoinType, "miter");
        // Only an explicit false disallows the join; an unset Allowed counts as allowed.
        return (joinType, join.Allowed != false);
    }

    public static CreateFloorCommand? TryParseFloor(string name, FloorInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        List<PointXY> ring;
        // A floor with no readable boundary ring has no footprint and produces no command.
        if (!TryReadBoundaryRing(data.Boundary, out ring))
            return null;
        var baseElevation = ElevationOf(data.Level) ?? 0;
        // An untyped floor, or a type with no stated thickness, gets thickness 0.
        var thickness = data.FamilyType?.Thickness?.Value ?? 0;
        var structural = WireName(data.StructuralRole, string.Empty);
        var layers = ParseMaterialLayers(data.FamilyType?.Structure);
        // The origin's z lifts the floor relative to its story; an absent
        // z means a base-level floor.
        var originZ = StoryRelativeBaseZ(data.Origin, null);
        return new CreateFloorCommand(name, ring!, baseElevation, thickness, structural,
            layers, LevelRefOf(data.Level), originZ, ParseStatedShellCounts(data.FamilyType?.Structure),
            RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName),
            data.FireRatingHours);
    }

    // Each layer with a stated thickness becomes an ordered material layer;
    // layers without one are skipped.
    private static IReadOnlyList<MaterialLayerSpec> ParseMaterialLayers(MaterialLayerSet? structure)
    {
        // Layers keep their source order, and an absent layer set or null layer entry adds
        // nothing.
        var list = new List<MaterialLayerSpec>();
        foreach (var layer in structure?.Layers ?? [])
        {
            if (layer?.Thickness is not { } th)
                continue;
            list.Add(new MaterialLayerSpec(
                RevitName.FromDsl(layer.Material?.Name),
                th.Value,
                WireName(layer.Function, string.Empty),
                MaterialAppearance.From(layer.Material)));
        }
        return list;
    }

    // The stated exterior and interior shell layer counts; a count outside
    // the int range reads as unstated.
    private static StatedShellCounts ParseStatedShellCounts(MaterialLayerSet? structure) =>
        new(StatedCount(structure?.ExteriorShellLayerCount), StatedCount(structure?.InteriorShellLayerCount));

    /// <summary>
    /// Example: 3,000,000,000 exceeds int.MaxValue and reads as null rather than wrapping to a
    /// negative int.
    /// </summary>
    private static int? StatedCount(long? count) =>
        count is { } c and >= int.MinValue and <= int.MaxValue ? (int)c : null;

    public static CreateOpeningCommand? TryParseOpening(string name, WindowInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var ft = data.FamilyType;
        // The shared builder supplies the geometry, family and host columns; the with expression
        // then overwrites the window-only columns.
        var command = OpeningCommand(name, isWindow: true, data.Origin, ft?.Width, ft?.Height,
            data.HostId, data.Level, ft?.Family, ft?.TypeName, data.HandFlipped, data.Mark, ft?.Name);
        return command is null
            ? null
            : command with
            {
                DslCategory = DslCategoryOf(ft?.Name, ft?.Category, "Windows"),
                Authority = HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance),
                SillHeightMeters = data.SillHeight?.Value ?? 0.0,
                FallProtection = WireName(data.FallProtection, string.Empty),
                Operation = WindowPanelMechanisms(ft?.Panels),
                WindowPartitioning = WireName(ft?.Partitioning, string.Empty),
                FireRatingHours = data.FireRatingHours ?? double.NaN,
                RotationRadians = data.Rotation?.Value ?? 0.0,
            };
    }

    public static CreateOpeningCommand? TryParseOpening(string name, DoorInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var ft = data.FamilyType;
        // An absent exit role becomes "none", and an unrecognized word also collapses to "none"
        // below.
        var exitRole = WireName(data.ExitRole, "none");
        var command = OpeningCommand(name, isWindow: false, data.Origin, ft?.Width, ft?.Height,
            data.HostId, data.Level, ft?.Family, ft?.TypeName, data.HandFlipped, data.Mark, ft?.Name);
        return command is null
            ? null
            : command with
            {
                DslCategory = DslCategoryOf(ft?.Name, ft?.Category, "Doors"),
                Authority = HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance),
                ExitRole = DoorExitRoles.IsKnown(exitRole) ? exitRole : "none",
                Operation = WireName(ft?.Operation, string.Empty),
                FireRatingHours = data.FireRatingHours ?? double.NaN,
                FacingFlipped = data.FacingFlipped ?? false,
                PanelCount = ft?.PanelCount is { } panelCount and >= 1 and <= int.MaxValue ? (int)panelCount : 1,
                DoorKind = WireName(ft?.Kind, "door"),
            };
    }

    // A typed element reports its type's category, or the given default
    // when the type states none; an untyped one reports an empty category.
    private static string DslCategoryOf(string? dslTypeName, Category? category, string dslDefault) =>
        !string.IsNullOrEmpty(dslTypeName) ? category?.Name ?? dslDefault : "";

    private static CreateOpeningCommand? OpeningCommand(
        string name, bool isWindow, PlacementPoint? origin, Length? width, Length? height,
        string? hostId, Level? level, string? family, string? typeName, bool? handFlipped, string? mark, string? dslTypeName)
    {
        // Origin, width and height are required for both doors and windows; a missing one yields
        // null.
        if (origin is null || width is null || height is null)
            return null;
        var (fam, type) = ReadFamilyIdentity(family, typeName);
        // The remaining positional columns get neutral values (zeros, empty strings, NaN, "none",
        // "door", "wall" and TypeAuthority.Stated), and the door and window overloads replace some
        // of them. The level elevation passes through as ElevationOf returns it, without a 0
        // fallback.
        return new CreateOpeningCommand(name, isWindow, origin.X, origin.Y, origin.Z ?? 0,
            width.Value, height.Value, 0.0, hostId ?? string.Empty, "none", "", "", double.NaN,
            handFlipped ?? false, false, fam, type, ElevationOf(level), LevelRefOf(level), 1, "",
            mark ?? string.Empty, dslTypeName ?? string.Empty, "", "door",
            TypeAuthority.Stated, "wall",
            0.0);
    }

    // A window's panel operation words, joined with ";".
    private static string WindowPanelMechanisms(IReadOnlyList<WindowPanelOperation>? panels) =>
        panels is null ? string.Empty : string.Join(";", panels.Select(panel => WireName(panel)));

    /// <summary>
    /// Unlike the TryParse methods, a bad patch throws FormatException instead of returning null.
    /// </summary>
    private static WallPatchRing ParseWallPatchRing(Polygon polygon)
    {
        if (polygon.Vertices.Count < 3)
            throw new FormatException("wall_patch polygon needs at least three vertices");
        var patchPoints = new List<PointXY>();
        foreach (var pt in polygon.Vertices)
        {
            // Each vertex must have finite X and Y. A stated z must be finite and within 1e-9 of
            // 0, while an absent z is accepted.
            if (!double.IsFinite(pt.X) || !double.IsFinite(pt.Y) || pt.Z is { } pz && (!double.IsFinite(pz) || Math.Abs(pz) > 1e-9))
                throw new FormatException("wall_patch polygon has an invalid coordinate");
            patchPoints.Add(new PointXY(pt.X, pt.Y));
        }
        return new WallPatchRing(new EquatableArray<PointXY>(patchPoints));
    }

    // One snapshot's design phases: the created/demolished phase names of
    // each named entity that states any, and each such entity's name keyed
    // by its IFC GlobalId.
    public static DesignPhases DesignPhasesOf(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Ordinal comparers make names and GlobalIds case-sensitive keys.
        Dictionary<string, PhaseNames> phasesByName = new(StringComparer.Ordinal);
        Dictionary<string, string> bySubject = new(StringComparer.Ordinal);
        foreach (var entity in model.Entities)
        {
            var name = entity.Name;
            // Unnamed or blank-named entities cannot be looked up by name, so they are skipped.
            if (name is null || string.IsNullOrWhiteSpace(name))
                continue;
            var data = ReadEntityData(entity).Data;
            var names = new PhaseNames(
                (data as IHasPhaseCreated)?.PhaseCreated,
                (data as IHasPhaseDemolished)?.PhaseDemolished);
            // Entities stating neither phase add nothing to either map.
            if (names.IsUnstated)
                continue;
            // A later entity with the same name replaces the earlier entry's phases.
            phasesByName[name] = names;
            // Only a subject with a GlobalId can be keyed by it.
            if ((data as IHasIfcGlobalId)?.IfcGlobalId is { Length: > 0 } gid)
                bySubject.TryAdd(gid, name);
        }
        return new DesignPhases(phasesByName, bySubject);
    }
}
