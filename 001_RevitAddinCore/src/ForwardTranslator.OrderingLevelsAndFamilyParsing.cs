using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The forward ("rebuild to Revit") half of the converter. Pure functions only —
/// no Revit API, no I/O — so it unit-tests without a database.
/// </summary>
public static partial class ForwardTranslator
{
    /// <summary>
    /// Ascending creation priority, for rebuild and repair alike.
    /// </summary>
    private static int TypeCreationPriority(IElementCommand command, bool forUpdate) =>
        command switch
        {
            // a box cannot take its floor as a host failing the level precheck
            CreateRoomCommand => 4,
            // and, cutting a wall, must follow every host wall that snapshot can
            // raise, the mullion and the closure banner alike
            CreateWallHostedCoveringCommand => 3,
            // without which the rebuild stops short at the pipe stage
            CreateRoutedPipeElbowCommand => 3,
            // a named host can be raised while the rebuild is still going
            _ when command.HostSourceName is not null => 2,
            CreateMepCurveCommand => 2,
            // replaced with fresh sketch lines instead: hosts that reference a line
            // of theirs, a line is not, and sorting them deletes them along with it
            _ when forUpdate && command.IsSketchedHost() => 1,
            CreateGridCommand when !forUpdate => -1,
            _ => 0,
        };

    /// <summary>
    /// Deletion order: the reverse of <see cref="PlanFor"/>, so a family instance
    /// goes before the family (or type) it loaded — Revit refuses to delete one it
    /// is in use by — and anything hosted other than by placement before its host.
    /// Reversing the whole rebuild chain keeps it that way: the hosted parent
    /// types are created before their hosts, so they are deleted after them.
    /// </summary>
    internal static IReadOnlyList<string> InDeleteOrder(
        IReadOnlyList<string> names,
        Func<string, IElementCommand?> boundCommand)
    {
        // OrderByDescending is stable, so names of equal priority keep their input order, and a
        // name with no bound command sorts as priority 0. For example, a room (4), a hosted
        // covering (3), an unbound name (0) and a grid (-1) are deleted in that order.
        var ordered = new List<string>();
        ordered.AddRange(names.OrderByDescending(name =>
        {
            var command = boundCommand(name);
            // forUpdate is false here, so a sketched host falls to 0 and a grid keeps -1, which
            // makes grids the last to go.
            return command is null ? 0 : TypeCreationPriority(command, forUpdate: false);
        }));
        return new SequentialAuthoring<string>(ordered);
    }

    /// <summary>
    /// Both level lists go through ReadLevel, and each read fills only one side, so a Level entity
    /// lands in at most one of them.
    /// </summary>
    public static IReadOnlyList<LevelSpec> LevelsToProvision(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var levels = new List<LevelSpec>();
        foreach (var entity in model.Entities)
        {
            if (ReadLevel(entity) is { Spec: { } spec })
                levels.Add(spec);
        }
        return levels;
    }

    public static IReadOnlyList<HeldOutLevel> LevelsHeldOut(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var held = new List<HeldOutLevel>();
        foreach (var entity in model.Entities)
        {
            if (ReadLevel(entity) is { HeldOut: { } unreadable })
                held.Add(unreadable);
        }
        return held;
    }

    /// <summary>
    /// Whether a level is a datum the import invented rather than a building
    /// story: one stated as no story and marked as invented by the import.
    /// </summary>
    public static bool IsImportInventedDatum(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Both flags are nullable, and a null in either reads as not invented.
        return level.IsBuildingStory == false && level.InventedByImport == true;
    }

    /// <summary>
    /// Reads a level the way every other reader reads an entity. A level with nothing
    /// to rebuild on — no name that makes an element id, no elevation that places it —
    /// comes back on the held-out side, so the rebuild cannot lose one quietly.
    /// </summary>
    private static LevelRead? ReadLevel(WireEntity entity)
    {
        if (entity.Type != "Level")
            return null;
        // A name that sanitizes to empty returns null here, so that entity appears in neither
        // LevelsToProvision nor LevelsHeldOut.
        var name = RevitName.FromDsl(entity.Name);
        if (name.IsEmpty)
            return null;
        var (data, dataError, _) = ReadEntityData(entity);
        // When there is a read error, it is reported in preference to the missing-elevation
        // message.
        if (data is not Level level || ElevationOf(level) is not { } elevation)
            return new LevelRead(null, new HeldOutLevel(name, entity.Name, dataError ?? "the level states no elevation"));
        // A missing IsBuildingStory reads as a story, and a missing uid reads as an empty string.
        return new LevelRead(new LevelSpec(name, elevation, level.IsBuildingStory ?? true, entity.Name, level.FennoRaElementUid ?? string.Empty, IsImportInventedDatum(level)), null);
    }

    /// <summary>
    /// Reads a family instance's Revit type name pair: the snapshot's
    /// <c>FamilyName</c> is the exporter's Revit Family Name, the native family
    /// NAME (<c>Family.Name</c>); the old <c>Family</c> slot carried the type
    /// name and repairs read it as such. Both route through <see cref="RevitName"/>
    /// symmetrically — empty stays empty so the Builder's family-keyed-name
    /// fallback applies (§3.6).
    /// </summary>
    internal static (RevitName Family, RevitName TypeName) ReadFamilyIdentity(string? family, string? typeName) =>
        (NonEmptyRevitName(family), NonEmptyRevitName(typeName));

    /// <summary>The Revit type NAME (<c>FamilySymbol.Name</c> /
    /// <c>WallType.Name</c>), sanitized through <see cref="RevitName"/> to the
    /// export-side counterpart of the creator's
    /// <c>RevitNameSanitizer.SanitizeTypeName</c>. The exporter always stamps
    /// <c>type_name</c>; its degraded empty (no element id resolvable) is the
    /// only routed-to-everything-else input here, falling back to the
    /// family-keyed element name as before.</summary>
    public static RevitName RevitTypeName(string name, string? typeName)
    {
        var type = NonEmptyRevitName(typeName);
        // A null or empty type name falls back to the element name.
        return type.IsEmpty ? RevitName.FromDsl(name) : type;
    }

    /// <summary>
    /// Null and "" both become Empty without passing through FromDsl.
    /// </summary>
    private static RevitName NonEmptyRevitName(string? value) =>
        value is { Length: > 0 } nonEmpty ? RevitName.FromDsl(nonEmpty) : RevitName.Empty;
    public static IReadOnlyList<(string Name, IElementCommand Command)> ElementsToUpdate(
        ModelSnapshot model,
        IReadOnlyDictionary<string, IElementCommand> appliedCommands) =>
        // one classification: file order, carrier bits included, then the two
        // corrections — full creation order, or a parent type ahead of the type that
        // inherits from it
        UpdatePlanFor(model, appliedCommands).Updates;

    /// <inheritdoc cref="UpdatePlanFor(DesignCommands, IReadOnlyDictionary{string, IElementCommand})"/>
    public static UpdatePlan UpdatePlanFor(
        ModelSnapshot model,
        IReadOnlyDictionary<string, IElementCommand> appliedCommands) =>
        UpdatePlanFor(Expand(model), appliedCommands);

    /// <summary>
    /// Every element that can be rebuilt differently in place, next to the semantic
    /// work Revit was not shown: for a level, the floors our walls were sitting on.
    /// </summary>
    public static UpdatePlan UpdatePlanFor(
        DesignCommands design,
        IReadOnlyDictionary<string, IElementCommand> appliedCommands)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(appliedCommands);
        var corrections = design.RailsBuiltByStairs;
        var updates = new List<(string Name, IElementCommand Command)>();
        var levelChanged = new List<(string Name, IElementCommand Command)>();
        foreach (var command in design.All)
        {
            // A command with no applied counterpart has never been built, so it is creation work,
            // not an update.
            if (!appliedCommands.TryGetValue(command.SourceName, out var applied))
                continue;
            // §3.85: a declared flooring is a baked carrier whose geometry cannot
            // be rebuilt in place — an unchanged declared row must not dirty on
            // the always-empty build side — and a command dirty on its own side
            // is just as carrier-bound, unless it describes one
            if (!FlooringCoveringSupport.MayWrite(command) || !FlooringCoveringSupport.MayWrite(applied))
                continue;
            // Only equal commands reach the level-reference check. An unequal command becomes an
            // update, or is dropped if it is a stair-built rail; it is never reported as a level
            // change.
            if (!command.Equals(applied))
            {
                // the rails were never the user's: reporting them forced a full
                // rebuild over nothing the model changed
                if (!corrections.Contains(command.SourceName))
                    updates.Add((command.SourceName, command));
            }
            else if (!LevelRefs.Identical(command, applied))
                // data equal, reference unresolved on our side: the parameters
                // do not say where the element is, comparing them would miss
                // exactly this
                levelChanged.Add((command.SourceName, command));
        }
        // OrderBy is stable, so updates of equal priority stay in file order. With forUpdate true,
        // a sketched host ranks 1 and a grid ranks 0 rather than -1.
        return new UpdatePlan(
            // type first, or an updated child still inherits the OLD parent type
            updates.Select(update => (update,
                    priority: TypeCreationPriority(update.Command, forUpdate: true)))
                .OrderBy(row => row.priority)
                .Select(row => row.update).ToList(),
            levelChanged);
    }

    /// <summary>
    /// Model elements that are no longer in the IR. An exact published-job input
    /// still deletes its strongly bound host-baked callout; otherwise that
    /// callout remains honestly unprocessed until upgrade supplies the exact
    /// authority.
    /// </summary>
    /// <param name="boundNames">Semantic names currently bound to a Revit element.</param>
    public static IReadOnlyList<string> ElementsToDelete(ModelSnapshot model, ISet<string> boundNames) =>
        ElementsToDelete(model, Expand(model), boundNames);

    /// <inheritdoc cref="ElementsToDelete(ModelSnapshot, ISet{string})"/>
    public static IReadOnlyList<string> ElementsToDelete(
        ModelSnapshot model, DesignCommands design, ISet<string> boundNames)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(boundNames);

        // A bound name is deleted only when all three conditions hold. For example, a grid line
        // whose parent grid parsed to nothing this read is absent from Present, yet it is kept
        // because its parent is in FanOutsYieldingNothing.
        var declared = RemovalDeclarations.AuthorizedBindings(model, boundNames);
        // Exact named-volume descendants remain receipt/unprocessed ownership and
        // are never synthetic delete authority merely because no body was built.
        return boundNames
            .Where(name =>
                declared.Contains(name) &&
                !design.Present.Contains(name) &&
                !IsFanOutPartOf(name, design.FanOutsYieldingNothing)) // emptied, not gone
            .ToList();
    }

    private static (HashSet<string> Names, HashSet<string> Stated) Presence(ModelSnapshot model)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var stated = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entity in model.Entities)
        {
            var sourceName = entity.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourceName))
                continue;

            if (entity.Type is "Grid" or "Stair")
            {
                // A null expansion falls through, and the entity is then handled like any other.
                var expanded = ExpandEntity(entity);
                if (expanded is not null)
                {
                    names.UnionWith(expanded.Select(command => command.SourceName));
                    // a fan-out that expands to something, or to nothing while
                    // stating no element, is answered for by its parts alone;
                    // otherwise it names itself as stated
                    if (expanded.Count != 0 || StatesNoElement(ReadEntityData(entity).Data))
                        continue;
                    stated.Add(sourceName);
                }
            }

            // a pointer that resolves to nothing is still answered for: the
            // delete pass must name the element exactly as the paint and the
            // rebuild do, or auto-delete strands the very rows it promises to
            // clean up
            names.Add(sourceName);

            // and one the build cannot express still provisions its level
            if (TryParse(entity) is null)
                stated.Add(sourceName);
        }
        return (names, stated);
    }

    /// <summary>
    /// A fan-out part — a stair conductor or rail, grid line or sub-grid — of a
    /// comprehension parent whose parser emitted NOTHING this read: the whole
    /// fan-out is absent, not gone vertex by vertex, so deleting it here is what
    /// "imports fail fast into a safe retry state" quietly became.
    /// </summary>
    private static bool IsFanOutPartOf(string bindingKey, IReadOnlySet<string> fanOutNames)
    {
        // A key with no fan-out parent is never protected by this check.
        var parent = FanOutKey.ParentOf(bindingKey);
        return parent is not null && fanOutNames.Contains(parent);
    }

    // ------------------------------------------------------------------
    // Per-entity parse. These read the wire's `data` blob with case-insensitive
    // JsonElement access. Each returns null for a shape the exporter declares as an
    // unlabelled match (note the "these are inferred from geometry, not labelled" wire
    // notes), so a vertical-projection arc or a compound curve is skipped, not guessed
    // at.
    //
    // THE FORWARD IS STRICTER THAN THE READERS. Every optional field here that the
    // serializer omitted reads as null and the parser falls back to the point as drawn.
    // For a Level that fallback was the BUG: an omitted elevation placed the level at the
    // LEVEL ORIGIN, which is -10 metres from where it was. So the two mandatory fields
    // return null instead.
    //
    // And the rest stay null rather than defaulted, for what a default would cost.
    // `Thickness.Value` and `Width`/`Height` are used as divisors. ApplySchema has fixed
    // the "0 = missing" token rule for NUMERICS precisely because `numeric(x) == 0` used
    // to take the fallback and land on 50 mm where the wall was drawn on the centreline;
    // a null `thickness` defaulted here kept THAT alive. The rebuild creates the element
    // before anything edits it back to size, so a defaulted 0.05 failed the type outright
    // where an exclusion held it out and the rest of the model went through.
    //
    // Nodes decode through the source-model algebra. A degenerate node annotation
    // is not vertex authority: ordinary reconstruction is unchanged, while only
    // an exact complete annotation-only comprehension re-expansion that is
    // byte-identical to its receipted manifest can preserve the witnessed carrier
    // instead of being mistaken for geometry absence.
    //
    // Mandatory HOST fields are handled one level lower, though — Floor is the case. The
    // Building Builder DELETES the level a floor sits on and creates it again at the
    // IR's elevation, destroying the floor. A floor it goes on to skip is then a COPY of
    // a structural floor gone from the model. So a missing `level` still returns null,
    // while a missing `boundary` or `thickness` gets past the parser and fails the type.
    // ------------------------------------------------------------------
    public static IElementCommand? TryParse(WireEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var read = ReadEntityData(entity);
        return TryParseEntity(entity, read.Data);
    }

    public static CreateFamilyCommand? TryParseFamily(string name, FamilyInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Placeholders and IFC meshes are not parsed here. A family with no FamilyType cannot name
        // a type and is skipped.
        if (ImportPlaceholderContract.HasMarker(data) || HasImportedMesh(data) || data.FamilyType is not { } symbol)
            return null;

        var (family, typeName) = ReadFamilyIdentity(symbol.Family, symbol.TypeName);
        var revitName = RevitTypeName(symbol.Name, symbol.TypeName);
        if (!TryReadPathEndpoints(data.Path, out var pathStart, out var pathEnd)
            || revitName.IsEmpty
            || !TryReadFamilyAnchor(data.Location, pathStart, out var location))
        {
            return null;
        }

        // With a path, both drawing-bound slots stay null and LibraryPlacementBoundsOf also
        // returns null.
        var hasPath = pathStart.HasValue;
        return new CreateFamilyCommand(
            name,
            revitName,
            location.X, location.Y, location.Z,
            ElevationOf(data.Level) ?? 0,
            data.Rotation?.Z?.Value ?? 0,
            LevelRefOf(data.Level),
            data.Mirrored ?? false,
            family,
            symbol.Name ?? "",
            TypeNameAuthored: !typeName.IsEmpty,
            WidthMeters: symbol.Width?.Value ?? 0,
            DepthMeters: symbol.Depth?.Value ?? 0,
            HeightMeters: symbol.Height?.Value ?? 0,
            DslCategory: symbol.Category?.Name ?? "",
            Authority: HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance),
            LibraryPlacementBounds: LibraryPlacementBoundsOf(data, symbol, hasPath),
            EvidenceStamps: EvidencePsetStamps.For(symbol.Category?.Name ?? "", data.PropertySets),
            PhysicalBounds: hasPath ? null : symbol.BodyBounds,
            DrawingPlanBounds: hasPath ? null : DrawingBoundsOf(data, symbol),
            HostId: string.IsNullOrEmpty(data.HostId) ? null : data.HostId,
            InstanceParameters: InstanceParameterIntent.Parse(data.InstanceParameters),
            PathStart: pathStart,
            PathEnd: pathEnd);
    }

    private static bool TryReadPathEndpoints(
        Line? path,
        out PointXYZ? pathStart,
        out PointXYZ? pathEnd)
    {
        pathStart = null;
        pathEnd = null;
        // An absent path is success with both ends null. Only a path that is present but unusable
        // fails the family.
        if (path is null)
            return true;
        if (!TryParseFamilyPath(path, out var start, out var end))
            return false;

        pathStart = start;
        pathEnd = end;
        return true;
    }

    private static bool TryReadFamilyAnchor(
        PlacementPoint? location,
        PointXYZ? pathStart,
        out PointXYZ anchor)
    {
        // An explicit location wins over the path start, and a missing Z reads as 0.
        if (location is not null)
        {
            anchor = new PointXYZ(location.X, location.Y, location.Z ?? 0);
            return true;
        }
        if (pathStart is { } start)
        {
            anchor = start;
            return true;
        }

        anchor = default;
        return false;
    }

    /// <summary>
    /// A design box is produced only for a picked-library type with no host, no path and no body
    /// bounds of its own. Every other case leaves it null.
    /// </summary>
    private static Wire.FamilyPlanBounds? LibraryPlacementBoundsOf(
        FamilyInstance data,
        FamilyType symbol,
        bool hasPath) =>
        data.FamilyTypeProvenance is not TypeProvenance.PickedLibrary
            || !string.IsNullOrEmpty(data.HostId)
            || hasPath
            || symbol.BodyBounds is not null
                ? null
                : FamilyPlanBounds.DesignBox(symbol);

    // a path AND an anchor: a curve-hosted family has no usable location.
    // y is its own coordinate: anchoring both axes to the start's y silently
    // restarted the line on a horizontal heading
    private static bool TryParseFamilyPath(Line path, out PointXYZ start, out PointXYZ end)
    {
        start = new PointXYZ(path.Start.X, path.Start.Y, path.Start.Z ?? 0);
        end = new PointXYZ(path.End.X, path.End.Y, path.End.Z ?? 0);
        // Any non-finite coordinate rejects the path, as does a length of 0.0001 or less. For
        // example, (1, 2, 0) to (1, 2, 0.00005) is 0.00005 long and is rejected.
        if (!double.IsFinite(start.X) || !double.IsFinite(start.Y) || !double.IsFinite(start.Z)
            || !double.IsFinite(end.X) || !double.IsFinite(end.Y) || !double.IsFinite(end.Z))
        {
            return false;
        }
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz) > 0.0001;
    }

    // Current-build proof shared with remedial preservation. A legacy complete
    // annotation-only node cannot select a drawing or origin carrier over body
    // bounds; feature-line content remains sufficient for its drawing route.
    private static Wire.FamilyPlanBounds? DrawingBoundsOf(FamilyInstance data, FamilyType symbol) =>
        data.FamilyTypeProvenance is TypeProvenance.StatedDrawing
            && Path.GetExtension(data.FamilyTypeSource)?.ToLowerInvariant() is ".dwg" or ".dxf"
                ? symbol.PlanBounds
                : null;

    /// <summary>
    /// A flooring covering is a NATIVE floor only on first creation: a rebuild
    /// must never mint a second floor for one that exists (§3.85). It is one
    /// only without an authored host opening, though — official coverings wrap
    /// every opening and stay bodies (pinned); a host's patch material is no
    /// valid floor scope either (§3.83's fail-fast).
    /// </summary>
    private static bool IsHostlessFlooring(CoveringInstance covering) =>
        string.Equals(covering.CoveringType, "FLOORING", StringComparison.OrdinalIgnoreCase)
        && string.IsNullOrEmpty(covering.HostId)
        && covering.WallPatch is null;

    private static bool HasUnsupportedFlooringBody(CoveringInstance covering) =>
        covering.Mesh?.Faces is { Count: > 0 };

    private static CreateFloorCommand? FlooringFromCovering(string name, CoveringInstance data)
    {
        // A covering with mesh faces, any definition error or an unreadable boundary ring is not
        // authored as a native floor.
        if (HasUnsupportedFlooringBody(data)
            || FlooringDefinitionError(data) is not null
            || !TryReadBoundaryRing(data.Boundary, out var local))
        {
            return null;
        }

        var layers = ParseMaterialLayers(data.FamilyType?.Structure);
        // The explicit thickness wins over the layer sum. For example, layers of 0.010 and 0.005
        // with no explicit thickness give 0.015. FlooringDefinitionError has already required the
        // result to be positive and, when layers are present, to agree with their sum.
        var thicknessMeters = data.FamilyType?.Thickness?.Value ?? layers.Sum(layer => layer.ThicknessMeters);
        // A missing origin places the frame at 0, 0.
        var frame = new FlooringCoveringFrame(
            new PointXY(data.Origin?.X ?? 0, data.Origin?.Y ?? 0),
            SourceWallAssemblySpec.Of(data.AssemblySource));
        return new CreateFloorCommand(
            name,
            local.Select(frame.ToWorld).ToList(),
            ElevationOf(data.Level) ?? 0,
            thicknessMeters,
            structuralRole: "",
            layers: layers,
            LevelRefOf(data.Level),
            FlooringCoveringFrame.NativeTop(StoryRelativeBaseZ(data.Origin, null), thicknessMeters),
            ParseStatedShellCounts(data.FamilyType?.Structure),
            RevitTypeName(data.FamilyType?.Name, data.FamilyType?.TypeName),
            data.FireRatingHours) { CoveringFrame = frame };
    }

    /// <summary>
    /// Every reason a hostless FLOORING cannot be authored as a native floor
    /// (§3.85: the IFC type resolution, thickness precedence and wrong-World-Z
    /// rules). An in-Revit route's frontier names it.
    /// </summary>
    private static string? FlooringDefinitionError(CoveringInstance data)
    {
        // The checks run in this order and the first failing one is the reported reason. A
        // flooring that has both a CoveringFamily entry and no type therefore reports the
        // CoveringFamily message.
        if (data.PropertySets?.ContainsKey("FennoRa_CoveringFamily") == true)
        {
            return "FLOORING retains unresolved CoveringFamily identity; repair or " +
                "reimport that carrier before native authoring, preserving its " +
                "current geometry.";
        }
        if (data.FamilyType is null)
        {
            return "FLOORING has no authored type; provide a supported " +
                "FloorType with explicit positive thickness or a positive " +
                "material layer build-up";
        }
        if (!string.Equals(data.FamilyType.Category?.Name, "Floors", StringComparison.OrdinalIgnoreCase))
        {
            return "FLOORING has no supported floor type; provide a supported " +
                "FloorType with explicit positive thickness or a positive material " +
                "layer build-up in the Floors category, without inferring it " +
                "from generic imported geometry";
        }
        if (data.AssemblySource?.IfcExportClass is { } sourceClass &&
            sourceClass != WallAssemblySourceIfcExportClass.IfcCovering)
        {
            return "FLOORING source evidence requires a different IFC class; " +
                "preserve the source and resolve its semantic class before native authoring.";
        }
        var layers = ParseMaterialLayers(data.FamilyType.Structure);
        var layerThickness = layers.Sum(layer => layer.ThicknessMeters);
        var resolvedThickness = data.FamilyType.Thickness?.Value ?? layerThickness;
        // A zero-thickness layer passes; only a negative or non-finite one fails.
        if (!double.IsFinite(resolvedThickness) || resolvedThickness <= 0 ||
            layers.Any(layer => !double.IsFinite(layer.ThicknessMeters) || layer.ThicknessMeters < 0))
        {
            return "FLOORING has no unambiguous positive thickness; provide " +
                "a supported FloorType with explicit positive thickness or a " +
                "positive material layer build-up";
        }
        // For example, an explicit 0.020 against layers summing to 0.015 differs by 0.005 and is
        // refused. With no layers, the explicit value stands alone.
        if (layers.Count > 0 && Math.Abs(layerThickness - resolvedThickness) > 1e-9)
        {
            return "FLOORING thickness disagrees with its material layers; provide " +
                "a supported FloorType with explicit positive thickness or a " +
                "positive material layer build-up";
        }

        return null;
    }

    public static CreatePileCommand? TryParsePile(string name, PileInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A pile needs both a location and a section derived from its profile; a missing length
        // becomes 0.
        if (data.Location is not { } loc || ProfileBoundingSection.FromProfile(data.Profile) is not { } section)
            return null;
        var (family, typeName) = ReadFamilyIdentity(data.FamilyType?.Family, data.FamilyType?.TypeName);
        return new CreatePileCommand(
            name,
            loc.X, loc.Y, loc.Z ?? 0,
            ElevationOf(data.Level) ?? 0,
            LengthMeters: data.Length?.Value ?? 0,
            Section: section,
            Family: family,
            TypeName: typeName,
            LevelName: LevelRefOf(data.Level),
            CapSourceName: data.CapId ?? string.Empty,
            DslTypeName: data.FamilyType?.Name ?? "",
            DslCategory: data.FamilyType?.Category?.Name ?? "",
            Authority: HostTypeResolution.AuthorityOf(data.FamilyTypeProvenance));
    }

    public static IReadOnlyList<CreateGridCommand> TryParseGrid(string name, Grid data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var grids = new List<CreateGridCommand>();
        // Null Axes yields no commands. An axis that is null or lacks either endpoint is skipped
        // without any held-out record.
        foreach (var axis in data.Axes ?? Array.Empty<GridAxis>())
        {
            if (axis?.Line is not { Start: { } a, End: { } b })
                continue;
            var tag = RevitName.FromDsl(axis.Tag);
            // Each axis is keyed from the grid name and its sanitized tag, so two axes with the
            // same tag are given identical key inputs.
            grids.Add(new CreateGridCommand(
                FanOutKey.Of(name, tag.Value),
                tag,
                a.X, a.Y, b.X, b.Y,
                GridAxisMapping.IsU(a.X, a.Y, b.X, b.Y),
                axis.BottomElevation?.Value,
                axis.TopElevation?.Value));
        }
        return grids;
    }

    /// <summary>
    /// A family is routed away from the ordinary family parse only when it has an IFC type and mesh
    /// content on the instance or its type.
    /// </summary>
    private static bool HasImportedMesh(FamilyInstance data) =>
        data.IfcType is not null && (HasMesh(data.Mesh) || HasMesh(data.FamilyType?.Mesh));

    private static CreateImportedMeshCommand? TryParseImportedMesh(string name, FamilyInstance data)
    {
        if (!ImportedMeshContract.IsIfcClass(data.IfcType) || data.Location is not { } location)
            return null;
        var (rx, ry, rz) = RotationRadians(data.Rotation);
        var level = ElevationOf(data.Level) ?? 0;
        // Every placement value must be finite, and a missing Z or level elevation counts as 0.
        if (!new[] { location.X, location.Y, location.Z ?? 0, level, rx, ry, rz }.All(double.IsFinite))
        {
            return null;
        }
        // The instance mesh is preferred when it has content, otherwise the type's mesh is used. A
        // FormatException while reading it rejects the element rather than propagating.
        if (!TryReadPlaceholderMesh(
            isMesh: true,
            HasMesh(data.Mesh) ? data.Mesh : data.FamilyType?.Mesh,
            out var mesh))
        {
            return null;
        }

        return new CreateImportedMeshCommand(
            name, data.IfcType!, mesh,
            location.X, location.Y, location.Z ?? 0, level,
            rx, ry, rz,
            JsonSerializer.Serialize(data.PropertySets ?? new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>()),
            LevelRefOf(data.Level));
    }

    private static CreateImportPlaceholderCommand? TryParseImportPlaceholder(string name, FamilyInstance data)
    {
        // The caller must already know this is a placeholder. PropertySets is dereferenced without
        // a check, and the indexer throws if the FennoRa_ImportPlaceholder entry is absent.
        var propertySets = data.PropertySets!;
        var placeholder = propertySets["FennoRa_ImportPlaceholder"];
        var isMesh = ImportPlaceholderContract.IsMesh(placeholder);
        // The placeholder must declare either mesh or box. An empty or missing IfcType passes, but
        // a non-empty one must be a recognised IFC class.
        if ((!isMesh && !ImportPlaceholderContract.IsBox(placeholder)) ||
            data.FamilyType is not { } symbol || data.Location is not { } location ||
            data.IfcType is { Length: > 0 } typedElement && !ImportedMeshContract.IsIfcClass(typedElement))
        {
            return null;
        }
        var width = MetersOrZero(symbol.Width);
        var depth = MetersOrZero(symbol.Depth);
        var height = MetersOrZero(symbol.Height);
        var (rx, ry, rz) = RotationRadians(data.Rotation);
        var level = ElevationOf(data.Level) ?? 0;
        // A box needs every dimension strictly positive and may carry no mesh, while a mesh
        // placeholder allows zero dimensions. A missing dimension reads as 0, so it always fails a
        // box.
        if (!new[] { width, depth, height }.All(value =>
                double.IsFinite(value) && (isMesh ? value >= 0 : value > 0)) ||
            !new[] { location.X, location.Y, location.Z ?? 0, level, rx, ry, rz }.All(double.IsFinite) ||
            (!isMesh && (HasMesh(data.Mesh) || HasMesh(symbol.Mesh)) ||
             !TryReadPlaceholderMesh(
                 isMesh, HasMesh(data.Mesh) ? data.Mesh : symbol.Mesh, out var mesh)))
        {
            return null;
        }

        return new CreateImportPlaceholderCommand(
            name, width, depth, height,
            location.X, location.Y, location.Z ?? 0, level, rx, ry, rz,
            JsonSerializer.Serialize(propertySets),
            LevelRefOf(data.Level), mesh,
            ImportPlaceholderMaterial.From(data.MaterialRef))
        {
            IfcType = string.IsNullOrEmpty(data.IfcType) ? null : data.IfcType,
            SourceCategory = symbol.Category?.Name,
        };
    }

    private static double MetersOrZero(RevitAddin.Core.Wire.Length? length) => length?.Value ?? 0;

    private static (double Rx, double Ry, double Rz) RotationRadians(RevitAddin.Core.Wire.Rotation? rotation) =>
        (rotation?.X?.Value ?? 0, rotation?.Y?.Value ?? 0, rotation?.Z?.Value ?? 0);

    private static bool TryReadPlaceholderMesh(bool isMesh, RevitAddin.Core.Wire.Mesh? source, out ImportPlaceholderMesh? mesh)
    {
        mesh = null;
        // A non-mesh placeholder succeeds with a null mesh.
        if (!isMesh)
            return true;
        try
        {
            mesh = ImportPlaceholderMesh.Read(source);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only an explicit empty list counts as empty. A null Verts or Faces list counts as content,
    /// so a mesh with Verts null and Faces empty reports true.
    /// </summary>
    private static bool HasMesh(RevitAddin.Core.Wire.Mesh? mesh) =>
        mesh is not null && (mesh.Verts is not { Count: 0 } || mesh.Faces is not { Count: 0 });

    public static CreateMepCurveCommand? TryParseDuct(string name, DuctInstance data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A missing Shape is passed on as the enum's default value.
        return TryParseMepCurve(
            name, MepCurveKind.Duct, data.LocationLine, data.Level,
            data.Shape.GetValueOrDefault(), data.Diameter, data.Width, data.Height,
            data.InsulationThickness, data.LiningThickness, data.FamilyType);
    }
}
