using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Translates a parsed wire contract into the corresponding <see cref="IElementCommand"/>.
/// </summary>
public static partial class ForwardTranslator
{
    private static CurtainGridOverrides? ParseGridOverrides(Wire.CurtainGridOverrides? overrides) =>
        overrides is null
            ? null
            : new CurtainGridOverrides(
                new EquatableArray<double>(GridPositions(overrides.UPositions)),
                new EquatableArray<double>(GridPositions(overrides.VPositions)));

    private static IReadOnlyList<double> GridPositions(IReadOnlyList<Wire.Length>? positions)
        => (positions ?? []).Select(position => position?.Value ?? double.NaN).ToList();

    private static CurtainPanelMaterialIntent? ParsePanelMaterial(Wire.Material? material)
        => material?.Name is { } name && !string.IsNullOrWhiteSpace(name)
            ? new(RevitName.FromDsl(name), MaterialAppearance.From(material))
            : null;

    private static EquatableArray<CurtainPanelOverrideIntent>? ParsePanelOverrides(IReadOnlyList<Wire.CurtainPanelOverride>? overrides)
    {
        // Null and empty both map to null, never to an empty array.
        if (overrides is null || overrides.Count == 0)
            return null;
        var intents = new List<CurtainPanelOverrideIntent>(overrides.Count);
        foreach (var panel in overrides)
            intents.Add(new CurtainPanelOverrideIntent(checked((int)panel.UIndex), checked((int)panel.VIndex),
                panel.Kind ?? CurtainPanelOverrideKind.Custom, ParsePanelMaterial(panel.Material),
                panel.FamilyName, panel.TypeName));
        return new EquatableArray<CurtainPanelOverrideIntent>(intents);
    }

    private static EquatableArray<CurtainPanelFacetIntent>? ParsePanelFacets(IReadOnlyList<Wire.CurtainPanelFacet>? facets)
    {
        if (facets is null || facets.Count == 0)
            return null;
        var intents = new List<CurtainPanelFacetIntent>(facets.Count);
        foreach (var facet in facets)
        {
            var boundary = ParseElevationProfile(facet.Boundary);
            // Fewer than three points cannot enclose an area, so such a facet is skipped without
            // error. Holes are filtered the same way below.
            if (boundary is null || boundary.Count < 3)
                continue;
            EquatableArray<EquatableArray<PointXY>>? openings = null;
            if (facet.Openings is { Count: > 0 } holes)
            {
                var rings = new List<EquatableArray<PointXY>>(holes.Count);
                foreach (var hole in holes)
                {
                    var ring = ParseElevationProfile(hole);
                    if (ring is not null && ring.Count >= 3)
                        rings.Add(new EquatableArray<PointXY>(ring));
                }
                // Openings stay null rather than empty when no hole survives the three-point
                // filter.
                if (rings.Count > 0)
                    openings = new EquatableArray<EquatableArray<PointXY>>(rings);
            }
            intents.Add(new CurtainPanelFacetIntent(
                new EquatableArray<PointXY>(boundary),
                facet.Thickness?.Value ?? 0.05,
                facet.NormalOffset?.Value ?? 0.0,
                ParsePanelMaterial(facet.Material),
                openings));
        }
        // When every facet was skipped the result is null, the same as for null or empty input.
        return intents.Count > 0 ? new EquatableArray<CurtainPanelFacetIntent>(intents) : null;
    }

    internal static EntityDataRead ReadEntityData(WireEntity entity) =>
        EntityDataReads.GetValue(entity, ParseEntityData);

    private static EntityDataRead ParseEntityData(WireEntity entity)
    {
        try
        {
            return WireEntityData.Parse(entity.Type, entity.Data) is { } data
                ? new EntityDataRead(data, null, true)
                : new EntityDataRead(null, $"the wire schema has no entity type '{entity.Type}'", false);
        }
        catch (System.Text.Json.JsonException error)
        {
            // A malformed payload of a known type keeps the third flag true, unlike an unknown
            // type above. Only the message is kept, trimmed of its position suffix.
            return new EntityDataRead(null, WithoutPayloadPosition(error.Message), true);
        }
    }

    private static string WithoutPayloadPosition(string message)
    {
        // For "... Path: $.x | LineNumber: 0 | BytePositionInLine: 5." this keeps "... Path: $.x".
        // A message without the marker is returned whole.
        var position = message.IndexOf(" | LineNumber:", StringComparison.Ordinal);
        return position < 0 ? message : message[..position];
    }

    /// <summary>
    /// The identity-contract Element GUID carried by a validated wire entity, or <c>null</c>
    /// for producers that have not yet supplied one.
    /// </summary>
    public static string? TryGetIfcGlobalId(WireEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // The list pattern needs at least one character, so an empty GUID is reported as absent.
        return ReadEntityData(entity).Data is IHasIfcGlobalId { IfcGlobalId: [_, ..] id }
            ? id : null;
    }

    /// <summary>
    /// The commands a latest snapshot may bind to live Elements, paired with the Element
    /// each of them holds. Binds by GUID before name so a pre-apply rename survives, and
    /// before apply so a command absent from the database fails as missing instead of
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<ReconciledBinding> ElementsToReconcile(
        ModelSnapshot model,
        IReadOnlyDictionary<string, long> existingByGuid)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(existingByGuid);
        // The snapshot is validated before any GUID is derived from it.
        ElementBindingIdentity.ValidateSnapshot(model);

        var reconciled = new List<ReconciledBinding>();
        // Built once, so rebinding a renamed element is a dictionary lookup rather than a
        // scan of every declaration in the snapshot for each command.
        var previousKeys = RemovalDeclarations.DeclaredRekeys(model)
            .ToLookup(rekey => rekey.Guid, rekey => rekey.Name, StringComparer.Ordinal);
        // GUIDs are immutable while names are not, so the element that still holds a
        // command's GUID under any of its previous keys is that one element, renamed. Only a
        // previous key can qualify: a live key of the latest model is the current holder.
        var previousEntities = model.Entities
            .Where(entity => entity.Name is { } name && previousKeys.Contains(name))
            .GroupBy(entity => entity.Name!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // One entity can expand to several commands, such as grids and split stairs, and each
        // command's GUID is derived from its own source name.
        foreach (var command in AllCommands(model))
        {
            var ifcGlobalId = ElementBindingIdentity.ForSnapshot(
                model,
                command.SourceName).IfcGlobalId;
            // A command whose own GUID is live binds under its current name.
            if (existingByGuid.TryGetValue(ifcGlobalId, out var id))
            {
                reconciled.Add(new ReconciledBinding(command.SourceName, id, command));
                continue;
            }
            // When the command's own GUID is not live, an earlier declared name whose GUID is live
            // binds instead. The binding carries that earlier name and the entity re-parsed as if
            // it still had it, falling back to the current command if that parse yields nothing. A
            // name with no declared rekey gets an empty group here, so nothing is added.
            if (ReKeyedElement(previousKeys[command.SourceName], existingByGuid) is
                { } element)
            {
                // A GUID absent from both key spaces is genuinely missing and still fails
                // in apply.
                if (previousEntities.TryGetValue(command.SourceName, out var previous))
                    reconciled.Add(new ReconciledBinding(element.Stale, element.Id,
                        TryParse(previous with { Name = element.Stale }) ?? command));
            }
        }
        return reconciled;
    }

    /// <summary>
    /// The live Element holding GUIDs of a command's previous names, paired with that
    /// previous name, or <c>null</c> if no declared previous name still names the element.
    /// </summary>
    private static (string Stale, long Id)? ReKeyedElement(
        IEnumerable<string> previousKeys,
        IReadOnlyDictionary<string, long> existingByGuid)
    {
        // The first previous name, in lookup order, whose name-only GUID is live wins.
        foreach (var name in previousKeys)
            if (existingByGuid.TryGetValue(ElementBindingIdentity.From(name, null).IfcGlobalId, out var id))
                return (name, id);
        return null;
    }

    /// <summary>Every command a single design entity expands to, tagged with its design name.</summary>
    internal static IReadOnlyList<IElementCommand> ExpandEntity(WireEntity entity) =>
        ExpandEntity(entity, ReadEntityData(entity).Data);

    /// <summary>Expands one entity whose payload the caller has already parsed, so a batch that
    /// also reads it for placement parses it once.</summary>
    private static IReadOnlyList<IElementCommand> ExpandEntity(WireEntity entity, WireEntityData? data)
    {
        if (data is Grid gridData)
            return TryParseGrid(entity.Name ?? string.Empty, gridData);
        var command = TryParseEntity(entity, data);
        if (command is CreateStairCommand stair)
        {
            // A stair comes back as one command per chain, with its derived rails assigned to
            // those chains.
            return StairDerivedRails.AssignToChains(stair, StairChains.Split(stair));
        }
        return command is null ? [] : [command];
    }

    /// <summary>
    /// Parses a named entity that may or may not carry a supported <c>kind</c>. Anything not on
    /// the supported-kind list yields <c>null</c> and is never created.
    /// </summary>
    private static IElementCommand? TryParseEntity(WireEntity entity, WireEntityData? data)
    {
        var name = entity.Name ?? string.Empty;
        // For a family instance, a routed pipe elbow request wins over the import placeholder
        // marker, and the marker wins over an imported mesh. Balconies and unlisted types yield no
        // command.
        return data switch
        {
            WallInstance wallData => TryParseWall(name, wallData),
            FloorInstance floorData => TryParseFloor(name, floorData),
            ToposolidInstance toposolidData => TryParseToposolid(name, toposolidData),
            WindowInstance windowData => TryParseOpening(name, windowData),
            DoorInstance doorData => TryParseOpening(name, doorData),
            CeilingInstance ceilingData => TryParseCeiling(name, ceilingData),
            CoveringInstance coveringData => TryParseCovering(name, coveringData),
            RoofInstance roofData => TryParseRoof(name, roofData),
            Stair stairData => TryParseStair(name, stairData),
            Ramp rampData => TryParseRamp(name, rampData),
            ColumnInstance columnData => TryParseColumn(name, columnData),
            BeamInstance beamData => TryParseBeam(name, beamData),
            MemberInstance memberData => TryParseMember(name, memberData),
            RailingInstance railingData => TryParseRailing(name, railingData),
            FamilyInstance familyData => CreateRoutedPipeElbowCommand.IsRequested(familyData)
                ? new CreateRoutedPipeElbowCommand(name, null, null)
                : !ImportPlaceholderContract.HasMarker(familyData)
                    ? HasImportedMesh(familyData)
                        ? TryParseImportedMesh(name, familyData)
                        : TryParseFamily(name, familyData)
                : TryParseImportPlaceholder(name, familyData),
            FootingInstance footingData => TryParseFooting(name, footingData),
            PileInstance pileData => TryParsePile(name, pileData),
            ElevatorInstance elevatorData => TryParseElevator(name, elevatorData),
            OpeningElement openingData => TryParseSlabOpening(name, openingData),
            CurtainWallInstance curtainWallData => TryParseCurtainWall(name, curtainWallData),
            RoomSeparator roomSeparatorData => TryParseRoomSeparator(name, roomSeparatorData),
            WindowWell windowWellData => TryParseWindowWell(name, windowWellData),
            ModelTextInstance modelTextData => TryParseModelText(name, modelTextData),
            BalconyInstance => null,
            RoomSpace roomData => TryParseRoomSpace(name, roomData),
            DuctInstance ductData => TryParseDuct(name, ductData),
            PipeInstance pipeData => TryParsePipe(name, pipeData),
            CableTrayInstance cableTrayData => TryParseCableTray(name, cableTrayData),
            ConduitInstance conduitData => TryParseConduit(name, conduitData),
            _ => null,
        };
    }

    /// <summary>
    /// Builds a <see cref="CreateWallCommand"/> from the wire data, mapping the centerline onto
    /// the command's start/end geometry.
    /// Returns <c>null</c> when the centerline isn't a supported curve variant.
    /// </summary>
    public static CreateWallCommand? TryParseWall(string name, WallInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // An unsupported centerline drops the whole wall rather than defaulting its geometry.
        if (TryReadLocationCurve(data.LocationLine) is not { } location)
            return null;

        var start = location.StartMeters;
        var end = location.EndMeters;
        var extent = ReadWallVerticalExtent(
            data.BaseLevel, data.TopLevel,
            data.UnconnectedHeight, data.TopOffset, data.BaseOffset);
        var external = data.IsExternal ?? false;
        var flipped = data.Flipped ?? false;
        // Without a family type, the default type follows the external flag: "exterior" or
        // "interior".
        var type = ReadWallTypeFields(data.FamilyType, external ? "exterior" : "interior");
        var locationLineReference = WireName(data.LocationLineReference, "wall_centerline");
        var (joinStart, joinStartAllow) = ParseWallEndJoin(data.JoinStart);
        var (joinEnd, joinEndAllow) = ParseWallEndJoin(data.JoinEnd);
        var layers = ParseMaterialLayers(data.FamilyType?.Structure);
        IReadOnlyList<PointXY>? elevationProfile = ParseElevationProfile(data.ElevationProfile) is { } profile
            ? new EquatableArray<PointXY>(profile)
            : null;
        // A missing type mark becomes an empty string, and surrounding whitespace is removed.
        var wallElementType = data.FamilyType?.TypeMark?.Trim() ?? "";
        return new CreateWallCommand(
            name, start.X, start.Y, end.X, end.Y,
            extent.Item1, extent.Item2, type.Thickness,
            external, type.FunctionName, type.TypeName, flipped, extent.Item3, extent.Item4, locationLineReference,
            joinStart, joinStartAllow, joinEnd, joinEndAllow,
            type.StructuralUsage, type.Kind, type.FireRatingHours,
            elevationProfile, new EquatableArray<MaterialLayerSpec>(layers),
            LevelRefOf(data.BaseLevel), LevelRefOf(data.TopLevel), extent.Item5,
            location.PointOnArcMeters, location.EllipseMeters, ParseStatedShellCounts(data.FamilyType?.Structure),
            SourceWallAssemblySpec.Of(data.AssemblySource), TypeMark: wallElementType);
    }

    /// <summary>
    /// The contracted commands for every design entity.
    /// </summary>
    public static DesignCommands Expand(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var all = FramingEndJoins.HoldBeamMeetings(AllCommands(model));
        var stairHosted = StairHostedRailNames(all, onlyStairsBuildingThem: false);
        // This drops every rail hosted by any stair, while the set passed below keeps only rails a
        // stair derives. OrderBy is stable, so design order holds within one priority.
        var ordered = all.Where(command => !stairHosted.Contains(command.SourceName))
            .OrderBy(command => TypeCreationPriority(command, false)).ToList();
        var (doorTypeNames, structuralFramingTypeNames) = Presence(model);
        return new DesignCommands(all, ordered, StairHostedRailNames(all, onlyStairsBuildingThem: true),
            doorTypeNames, structuralFramingTypeNames);
    }

    /// <summary>Design names of the rails whose creation is carried by their enclosing
    /// <c>Stair</c>: rails that are derived, or hosted by the stair, or both.</summary>
    /// <param name="onlyStairsBuildingThem"><c>true</c> keeps only the rails whose parent
    /// stair derives them; <c>false</c> keeps every rail hosted by a stair.</param>
    private static HashSet<string> StairHostedRailNames(
        IEnumerable<IElementCommand> commands, bool onlyStairsBuildingThem) =>
        new(from stair in commands.OfType<CreateStairCommand>()
            where stair.RailsDerived || !onlyStairsBuildingThem
            from rail in stair.HostedRails
            select rail.SourceName, StringComparer.Ordinal);

    /// <summary>
    /// Names of the railings that <paramref name="command"/>'s creation carries when it is a
    /// stair that derives its rails. Empty for every other command.
    /// </summary>
    public static IReadOnlyList<string> RailsBuiltBy(IElementCommand command) =>
        command is CreateStairCommand { RailsDerived: true } stair
            ? [.. stair.HostedRails.Select(rail => rail.SourceName)]
            : [];

    /// <summary>Every command all design entities expand to, in design order.</summary>
    private static List<IElementCommand> AllCommands(ModelSnapshot model)
    {
        var commands = new List<IElementCommand>();
        foreach (var entity in model.Entities)
        {
            // Entities with a null or whitespace name never produce commands, so reconciliation
            // and the catalog never see them.
            if (string.IsNullOrWhiteSpace(entity.Name ?? string.Empty))
                continue;
            commands.AddRange(ExpandEntity(entity));
        }
        // The attach passes run innermost first: roof glazing pairs, wall patch host frames,
        // roof-hosted windows, stair-hosted rails, then the MEP run network. Each pass sees the
        // previous pass's output.
        return MepRunNetwork.Attach(AttachStairHostedRails(
            RoofHostedWindows.Attach(WallPatchHostFrames.Attach(AttachRoofGlazingPairs(commands, model), model),
                model)), model);
    }

    private static List<IElementCommand> AttachStairHostedRails(List<IElementCommand> commands)
    {
        var hostedByStair = StairHostedRails.SelectAllForStairs(commands);
        var hostedByDslStair = StairHostedRails.ByDslStair(hostedByStair);
        return commands.Select(command => StairHostedRails.WithHostedRails(
            command, hostedByStair, hostedByDslStair)).ToList();
    }

    /// <summary>The exact command catalog for a source, keyed by its unique source name.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="model"/> was <c>null</c>.</exception>
    public static IReadOnlyDictionary<string, IElementCommand> CommandsBySourceName(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The catalog is stored per model instance in CommandsByDesign. The static lambda captures
        // nothing.
        return CommandsByDesign.GetValue(model, static design =>
            CommandsBySourceName(AllCommands(design)));
    }

    /// <summary>The exact command catalog of already-expanded designed work, keyed by source.</summary>
    public static IReadOnlyDictionary<string, IElementCommand> CommandsBySourceName(DesignCommands design)
    {
        ArgumentNullException.ThrowIfNull(design);
        return CommandsBySourceName(design.All);
    }

    /// <summary>Catalogs commands by source name; the first of an ordered sequence wins.</summary>
    internal static Dictionary<string, IElementCommand> CommandsBySourceName(
        IEnumerable<IElementCommand> all)
    {
        var catalog = new Dictionary<string, IElementCommand>(StringComparer.Ordinal);
        foreach (var command in all)
            catalog.TryAdd(command.SourceName, command);
        return catalog;
    }
}
