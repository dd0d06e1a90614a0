using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using ColumnKind = RevitAddin.Core.ColumnKind;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Level = Autodesk.Revit.DB.Level;
using WallType = Autodesk.Revit.DB.WallType;
using CurtainGridLayout = RevitAddin.Core.CurtainGridLayout;
using CurtainGridLine = Autodesk.Revit.DB.CurtainGridLine;
using Line = Autodesk.Revit.DB.Line;
using WallKind = Autodesk.Revit.DB.WallKind;

namespace RevitAddin;

/// <summary>Reads one OBSERVED model element as a <see cref="ElementSpec"/>
/// — the reverse of one record. Pure: no
/// transaction, no writes. A shape the reader cannot yet carry returns
/// <c>null</c>, so the operator renders the element natively instead.</summary>
internal static class RevitReverseAddReader
{
    /// <summary>The storey fields a reading resolves from a LIVE Revit level
    /// NAME to the level's UID + AUTHORED name pair. Live UIDs are not
    /// round-trip stable, so every live path carries the
    /// stamp.</summary>
    private static readonly string[] LevelFields = ["level", "base_level", "top_level"];

    public static ElementSpec? TryRead(
        Document document,
        Element element,
        string ifcGlobalId,
        Func<long, string?>? resolveOwnedName = null,
        IReadOnlyDictionary<string, Level>? levelsByName = null,
        IInapplicableIntentSink? findings = null,
        ElevatorDesignFacts? elevators = null)
    {
        // The group gate lives inside the reader, so every caller gets it.
        if (IsInsideARevitGroup(element))
        {
            // Grouped elements are declined before any dispatch, so no reader below ever sees a
            // group member.
            return null;
        }

        // The flooring case must stay above the plain Floor case: a flooring carrier is also a
        // Floor, and the first matching arm wins. Swapped, every flooring carrier would read back
        // as an ordinary FloorInstance and lose its covering semantics.
        var spec = element switch
        {
            Level level => ReadLevel(level, ifcGlobalId),
            Wall wall => ReadWall(document, wall, ifcGlobalId),
            Room room => ReadRoom(document, room, ifcGlobalId),
            // FLOORING covering = the authored SOURCE (the
            // floor's compound structure) over its BOUNDARY.
            Floor floor when RevitFlooringCovering.IsCarrier(floor) => ReadFlooringCovering(document, floor, ifcGlobalId, findings),
            Floor floor => ReadSketchHost(document, floor, "FloorInstance", "Floor", BuiltInParameter.LEVEL_PARAM, FloorThicknessMeters(floor), ifcGlobalId),
            Ceiling ceiling => ReadSketchHost(document, ceiling, "CeilingInstance", "Ceiling", BuiltInParameter.LEVEL_PARAM, null, ifcGlobalId),
            RoofBase roof => ReadSketchHost(document, roof, "RoofInstance", "Roof", BuiltInParameter.ROOF_BASE_LEVEL_PARAM, null, ifcGlobalId),
            MEPCurve run => ReadMepCurve(document, run, resolveOwnedName, ifcGlobalId),
            FamilyInstance instance => ReadFamilyInstance(document, instance, resolveOwnedName, ifcGlobalId, findings, elevators ?? ElevatorDesignFacts.Empty),
            _ => null,
        };
        if (spec is null)
        {
            return null;
        }

        // Story stamps are added once, after dispatch, so every reading path gets them. Passing
        // levelsByName avoids walking the level collector on every call.
        spec = WithStoryRefs(spec, levelsByName ?? LevelsByName(document));
        // A reader that left the GlobalId empty gets one computed from the element, so every
        // returned spec carries a non-empty id.
        return string.IsNullOrEmpty(spec.IfcGlobalId) ? spec with { IfcGlobalId = RevitIfcExporter.GlobalIdFor(element) } : spec;
    }

    /// <summary>The level name→level map of one document, built once per
    /// readout so a reading does not walk the collector again. The first
    /// level of a name wins.</summary>
    public static IReadOnlyDictionary<string, Level> LevelsByName(Document document)
    {
        var levels = new Dictionary<string, Level>(StringComparer.Ordinal);
        foreach (var level in new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>())
        {
            // On duplicate level names the first one collected wins. Comparison is ordinal, so
            // names that differ only by case stay distinct.
            levels.TryAdd(level.Name, level);
        }

        return levels;
    }

    private static ElementSpec ReadLevel(Level level, string ifcGlobalId)
    {
        var fields = new Dictionary<string, object?>
        {
            ["elevation"] = RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            ["is_building_story"] = RevitLevelStoryFlag.Read(level) ?? true,
        };
        return new ElementSpec("Level", level.Name, ifcGlobalId, fields, level.Id.Value);
    }

    /// <summary>The level fields resolved from a live Revit level NAME to the
    /// level's <see cref="LevelIdentityStamp"/> (runtime UID + authored name)
    /// using the doc's level set. <see cref="LevelReferenceWire.AddToSpec"/>
    /// stamps them on every reading path; a name absent from the doc's level
    /// set emits NO stamp.</summary>
    private static ElementSpec WithStoryRefs(ElementSpec spec, IReadOnlyDictionary<string, Level> levelsByName)
    {
        var fields = new Dictionary<string, object?>(spec.Fields);
        foreach (var key in LevelFields)
        {
            // Only string values are resolved; an absent or non-string level field is left
            // untouched.
            if (!fields.TryGetValue(key, out var value) || value is not string name)
            {
                continue;
            }
            // A level name not in the map gets no stamp; the field keeps the plain name.
            if (levelsByName.TryGetValue(name, out var level))
            {
                // The identity may be unreadable, in which case a null Uid is passed through.
                LevelReferenceWire.AddToSpec(fields, key, name, FennoRaLevelIdentity.Read(level)?.Uid);
            }
        }

        return spec with { Fields = fields };
    }

    /// <summary>
    /// True when the element sits inside a Revit group (model or detail). A group member inherits
    /// its group's transform, so a member adopted back would land DISPLACED from the location
    /// recorded from its LocationCurve. The reader declines the reading.
    /// </summary>
    private static bool IsInsideARevitGroup(Element element) =>
        element.GroupId is { } id && id != ElementId.InvalidElementId;

    /// <summary>Dispatches by FAMILY CATEGORY. An unrecognised instance carries
    /// nothing and the operator renders it natively — never a placeholder at a
    /// guessed location.</summary>
    private static ElementSpec? ReadFamilyInstance(Document document, FamilyInstance instance, Func<long, string?>? resolveOwnedName, string ifcGlobalId, IInapplicableIntentSink? findings, ElevatorDesignFacts elevators) =>
        RevitCurtainGridCells.CategoryOf(instance) switch
        {
            BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns => ReadColumn(document, instance, ifcGlobalId),
            BuiltInCategory.OST_StructuralFraming => ReadBeam(document, instance, ifcGlobalId, findings),
            BuiltInCategory.OST_Doors =>
                ReadOpening(
                    document,
                    instance,
                    "DoorInstance",
                    "Door",
                    resolveOwnedName,
                    ifcGlobalId,
                    false,
                    RevitTrackedFieldReader.ReadDoorOperation(instance, out _),
                    RevitTrackedFieldReader.ReadDoorKind(instance)),
            BuiltInCategory.OST_Windows => ReadOpening(document, instance, "WindowInstance", "Window", resolveOwnedName, ifcGlobalId, true, null),
            // Elevators ride specialty-equipment or generic-model families; ReadElevator decides.
            BuiltInCategory.OST_SpecialityEquipment or BuiltInCategory.OST_GenericModel => ReadElevator(instance, ifcGlobalId, elevators, findings),
            _ => null,
        };

    private static ElementSpec? ReadOpening(Document document, FamilyInstance opening, string kind, string defaultTypeName, Func<long, string?>? resolveOwnedName, string ifcGlobalId, bool withSill, DoorReverseReadPlan? door, string? doorKind = null)
    {
        // A window punched through a ROOF reverses as the roof-hosted form
        // rather than the wall form.
        if (withSill && opening.Host is RoofBase roofHost)
        {
            // Only windows take the roof-hosted form, because doors pass withSill = false. A roof
            // whose name cannot be resolved reaches the roof reader as null and is declined there.
            return ReadRoofHostedWindow(opening, kind, defaultTypeName, resolveOwnedName?.Invoke(roofHost.Id.Value), ifcGlobalId);
        }

        // Without a resolver every wall-hosted opening is declined, since the host name is
        // required and must be non-empty.
        if (opening.Host is not Wall wall
            || resolveOwnedName?.Invoke(wall.Id.Value) is not { Length: > 0 } hostName)
        {
            return null;
        }

        // A grid-placed opening's LocationPoint is (0,0,0) — the cell record holds where it is.
        PointXYZ? placement = RevitCurtainGridCells.FillsACell(opening)
            ? RevitCurtainGridCells.DoorPointOf(document, opening, wall)
            : opening.Location is LocationPoint { Point: var point } ? new PointXYZ(point.X, point.Y, point.Z) : null;
        if (placement is not { } p || RevitTrackedFieldReader.OpeningLevelOf(opening) is not { } level)
        {
            return null;
        }

        // Doors always get sill 0. A window with no sill parameter also reads as 0 and stays
        // adopted.
        var sill = withSill ? RevitCreatorSupport.Meters(opening.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0.0) : 0.0;
        // The origin is given against the level elevation and the sill, so it holds its place
        // relative to the storey rather than the project datum.
        var origin = ReverseTranslator.OpeningOriginValue(RevitCreatorSupport.Meters(p.X), RevitCreatorSupport.Meters(p.Y), RevitCreatorSupport.Meters(p.Z), RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)), sill);
        // The opening's type rides as the DSL's `family_type` head
        // {name, width, height}; it carries no identifier.
        var familyType = OpeningTypeAssociation.Build(
            opening.Symbol is { } symbol ? RevitMintedTypeStamp.AuthoredTypeName(symbol) : defaultTypeName,
            RevitFamilyParams.OpeningDimensionMeters(opening, SymbolDimension.Width),
            RevitFamilyParams.OpeningDimensionMeters(opening, SymbolDimension.Height),
            door?.Operation,
            door?.PanelCount,
            null,
            doorKind);
        var fields = new Dictionary<string, object?>
        {
            ["family_type"] = familyType,
            ["host_id"] = hostName,
            ["origin"] = origin,
            ["level"] = level.Name,
        };
        // sill_height is written only for windows; doors never carry the field.
        if (withSill)
        {
            fields["sill_height"] = sill;
        }

        if (OpeningMark.Read(opening) is { } openingMark)
        {
            fields["mark"] = openingMark;
        }

        return new ElementSpec(kind, opening.Name, ifcGlobalId, fields, opening.Id.Value);
    }

    private static ElementSpec? ReadRoofHostedWindow(FamilyInstance window, string kind, string defaultTypeName, string? roofName, string ifcGlobalId)
    {
        if (string.IsNullOrEmpty(roofName) || window.Location is not LocationPoint { Point: var point } || RevitTrackedFieldReader.OpeningLevelOf(window) is not { } level)
        {
            return null;
        }

        // Measured: the placement's HandOrientation IS the flip measurement
        // (unflipped ≈ +X); family_type is the typed-tail reference.
        var fields = RoofHostedWindowPlacement.ReverseFields(
            RevitCreatorSupport.Meters(point.X),
            RevitCreatorSupport.Meters(point.Y),
            window.HandOrientation.X,
            window.HandOrientation.Y,
            window.CanFlipHand && window.HandFlipped);
        // The roof-hosted family_type carries width and height only, with no door operation or
        // kind.
        fields["family_type"] = OpeningTypeAssociation.Build(
            window.Symbol is { } symbol ? RevitMintedTypeStamp.AuthoredTypeName(symbol) : defaultTypeName,
            RevitFamilyParams.OpeningDimensionMeters(window, SymbolDimension.Width),
            RevitFamilyParams.OpeningDimensionMeters(window, SymbolDimension.Height));
        fields["host_id"] = roofName;
        fields["level"] = level.Name;
        // hand_flipped is written only when a flip can be measured. Measured uses CanFlipHand, so
        // a non-flippable family gets no field.
        if (RevitAddin.Core.OpeningFlipRead.Measured(window.CanFlipHand, window.HandFlipped) is { } handFlipped)
        {
            fields["hand_flipped"] = handFlipped;
        }

        if (OpeningMark.Read(window) is { } openingMark)
        {
            fields["mark"] = openingMark;
        }

        return new ElementSpec(kind, window.Name, ifcGlobalId, fields, window.Id.Value);
    }

    /// <summary>A column reads back as column_add, carrying its levels,
    /// plan rotation and kind.</summary>
    private static ElementSpec? ReadColumn(Document document, FamilyInstance column, string ifcGlobalId)
    {
        if (column.Location is not LocationPoint { Point: var point })
        {
            return null;
        }

        var baseLevel = LevelElementFromParam(document, column, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
        var topName = LevelNameFromParam(document, column, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
        // A column needs both a base and a top level; either one missing declines it.
        if (baseLevel is null || topName is null)
        {
            return null;
        }

        var fields = new Dictionary<string, object?>
        {
            // Level-relative, not the project-absolute point.z.
            ["location"] = ReverseTranslator.LevelRelativeOriginValue(
                RevitCreatorSupport.Meters(point.X), RevitCreatorSupport.Meters(point.Y),
                new LevelRelativeZ(RevitCreatorSupport.Meters(point.Z))),
            ["base_level"] = baseLevel.Name,
            ["top_level"] = topName,
        };
        // The column's plan rotation rides as radians.
        if (RevitFamilyPlanRotation.Read(column) is { } tilt && tilt != 0)
        {
            // A zero rotation is left out, so an unrotated column carries no rotation field.
            fields["rotation"] = ReverseTranslator.RotationZValue(tilt);
        }

        // kind is always written. Anything outside the Columns category counts as structural.
        fields["kind"] = ColumnKindResolution.ToDslKind(ColumnKindOf(column));

        return new ElementSpec("ColumnInstance", column.Name, ifcGlobalId, fields, column.Id.Value);
    }

    /// <summary>Round-trip judgment §6 on the native Columns category —
    /// <see cref="ColumnKindResolution"/> names the judged verdict. Category_Id is the
    /// stable API for the two native categories.</summary>
    private static ColumnKind ColumnKindOf(FamilyInstance column) =>
        column.Category?.Id.Value == (long)BuiltInCategory.OST_Columns ? ColumnKind.Architectural : ColumnKind.Structural;

    /// <summary>
    /// Returns a refusal reason, or null on success, and fills familyType in place as it goes.
    /// </summary>
    private static string? ReadCurtainFraming(Document document, WallType wallType, Dictionary<string, object?> familyType)
    {
        // Adjust flags are written only when stored as integers; any non-zero value reads as true.
        AddAdjust(wallType, BuiltInParameter.CURTAINGRID_ADJUST_BORDER_VERT, "u_adjust_for_mullion_size", familyType);
        AddAdjust(wallType, BuiltInParameter.CURTAINGRID_ADJUST_BORDER_HORIZ, "v_adjust_for_mullion_size", familyType);
        var live = RevitMullionTypes.FramingOf(document, wallType);
        // Each mullion role reverses through CurtainFramingReverse; a refusal
        // declines the wall.
        foreach (var slot in CurtainMullionSlots.All)
        {
            // A slot missing from the live framing reverses with a null record, and
            // CurtainFramingReverse decides whether that refuses.
            var held = live.Slots.GetValueOrDefault(slot);
            // Only a Profile mullion has a profile loop to read; a border role
            // never sends one.
            var loop = held?.Shape == MullionShape.Profile ? ProfileLoopOf(document, held) : null;
            var reversed = CurtainFramingReverse.Slot(slot, held, loop);
            if (reversed.Refusal is { } refusal)
            {
                // The first refusing slot ends the read; later slots are never reversed or
                // written.
                return refusal;
            }

            familyType[CurtainMullionSlots.DslField(slot)] = reversed.Value;
        }

        // panel_type is left out when the type has empty panels, because the caller has already
        // written curtain_panel = "empty" for that case.
        if (live.Panel is { } panel && !RevitCurtainGridCells.HasEmptyPanels(document, wallType))
        {
            familyType["panel_type"] = CurtainFramingReverse.Panel(panel);
        }

        return null;
    }

    private static void AddAdjust(WallType wallType, BuiltInParameter which, string field, Dictionary<string, object?> familyType)
    {
        if (wallType.get_Parameter(which) is { StorageType: StorageType.Integer } bit)
        {
            familyType[field] = bit.AsInteger() != 0;
        }
    }

    /// <summary>The OUTER profile loop of the profile family the mullion type
    /// references. NULL when the family is not loaded or cannot be read.</summary>
    private static IReadOnlyList<PointXY>? ProfileLoopOf(Document document, MullionTypeRecord held)
    {
        if (RevitMullionProfileFamily.Loaded(document, held.ProfileFamilyName) is not { } profile)
        {
            return null;
        }

        // Only the two Revit Family API exceptions are caught and turned into null; any other
        // exception still propagates out of the reader.
        try
        {
            return RevitMullionProfileFamily.ReadLoop(document, profile);
        }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException
            or Autodesk.Revit.Exceptions.ArgumentException) // the Family API's native refusal
        {
            Serilog.Log.Logger.Warning("[reverse] profile family {Family} not read, its curtain wall is not adopted: {Reason}", profile.Name, e.Message);
            return null;
        }
    }

    /// <summary>A FLOORING covering reads back as ONE spec the target
    /// recreates in a single native call with its semantics intact. The SOURCE
    /// is read from the floor's own metadata, never invented; the BOUNDARY is
    /// the carrier floor's sketch; the origin z is derived from the carrier's
    /// offset and the source thickness.</summary>
    private static ElementSpec? ReadFlooringCovering(Document document, Floor floor, string ifcGlobalId, IInapplicableIntentSink? findings)
    {
        // A floor that fails the flooring or source check is reported as a high-severity finding
        // before it is declined. Its physical floor is left in the model.
        if (!RevitFlooringCovering.IsFlooring(floor) || !RevitSourceWallAssembly.TryReadSource(floor, out var source))
        {
            findings?.Report(new InapplicableIntent(floor.Name, "assembly_source", "read native FLOORING provenance", "unreadable or conflicting semantic metadata", "Repair the native covering metadata before adopting it; its physical floor is preserved.", "high"));
            return null;
        }

        // Both the source thickness and a set height offset are needed to derive the origin z;
        // either one missing declines the covering silently.
        if (RevitFlooringCovering.ThicknessMeters(floor) is not { } source_thickness
            || floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) is not { HasValue: true } offsetParam)
        {
            return null;
        }

        // The carrier floor's level rides LEVEL_PARAM; its offset above it
        // feeds the origin below.
        var carrier = ReadSketchHost(document, floor, "CoveringInstance", "Floor", BuiltInParameter.LEVEL_PARAM, source_thickness, ifcGlobalId);
        // A carrier without a level or a readable sketch declines the covering as well.
        if (carrier is null)
        {
            return null;
        }

        var fields = new Dictionary<string, object?>(carrier.Fields)
        {
            ["covering_type"] = "FLOORING",
            // The origin is the CARRIER VECTOR: a flooring carries NO
            // intent-offset param, so the reverse emits the parameter-free
            // origin derived from the carrier offset and source thickness.
            ["origin"] = new Dictionary<string, object?> { ["x"] = 0.0, ["y"] = 0.0, ["z"] = FlooringCoveringFrame.SourceBase(RevitCreatorSupport.Meters(offsetParam.AsDouble()), source_thickness) },
        };

        // The boundary is flattened to z = 0; the true elevation rides the
        // origin above.
        var boundary = (IReadOnlyList<IReadOnlyDictionary<string, object?>>)carrier.Fields["boundary"]!;
        fields["boundary"] = boundary.Select(point => new Dictionary<string, object?> { ["x"] = point["x"], ["y"] = point["y"], ["z"] = 0.0 }).ToArray();
        // TryReadSource can succeed with a null source, in which case assembly_source is simply
        // left out.
        if (source is not null)
        {
            fields["assembly_source"] = source;
        }
        return carrier with { Fields = fields };
    }

    /// <summary>True when any curtain grid line was hand-edited (some of its
    /// segments removed) — a manual grid has no parametric spelling.</summary>
    private static bool HasHandEditedGrid(Wall wall)
    {
        if (wall.CurtainGrid is not { } grid)
        {
            return false;
        }

        foreach (var id in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()))
        {
            // A removed segment makes ExistingSegmentCurves smaller than AllSegmentCurves. Ids
            // that are not CurtainGridLine elements are skipped.
            if (wall.Document.GetElement(id) is CurtainGridLine line && line.ExistingSegmentCurves.Size != line.AllSegmentCurves.Size)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An unmapped layout maps to null, which makes ReadGridDirection decline that direction and,
    /// with it, the wall.
    /// </summary>
    internal static CurtainSpacingLayout? FromRevitLayout(SpacingRuleLayout layout) => layout switch
    {
        SpacingRuleLayout.FixedDistance => CurtainSpacingLayout.Fixed,
        SpacingRuleLayout.MaximumSpacing => CurtainSpacingLayout.MaximumSpacing,
        SpacingRuleLayout.FixedNumber => CurtainSpacingLayout.FixedNumber,
        _ => null,
    };

    /// <summary>
    /// An unmapped alignment maps to null, which only drops the justification field; the wall is
    /// still adopted.
    /// </summary>
    internal static CurtainGridAlign? FromRevitAlign(CurtainGridAlignType align) => align switch
    {
        CurtainGridAlignType.Beginning => CurtainGridAlign.Start,
        CurtainGridAlignType.Center => CurtainGridAlign.Center,
        CurtainGridAlignType.End => CurtainGridAlign.End,
        _ => null,
    };

    /// <summary>A floor, roof or ceiling: ONE spec the target recreates in a single
    /// native call. The sketch carries the boundary.</summary>
    private static ElementSpec? ReadSketchHost(Document document, Element host, string kind, string defaultTypeName, BuiltInParameter levelParam, double? thicknessMeters, string ifcGlobalId)
    {
        if (LevelNameFromParam(document, host, levelParam) is not { } levelName
            || ReadSketchBoundary(document, host) is not { } boundary)
        {
            // The host has no sketch the reader can follow — never a zero-point floor.
            return null;
        }

        // When the type element is missing, the kind's default type name is used instead.
        var type = new Dictionary<string, object?> { ["name"] = document.GetElement(host.GetTypeId())?.Name ?? defaultTypeName };
        // Thickness is written only when supplied. Ceilings and roofs pass null, and a floor of
        // zero compound width yields null too.
        if (thicknessMeters is { } thickness)
        {
            type["thickness"] = thickness;
        }

        var fields = new Dictionary<string, object?>
        {
            ["level"] = levelName,
            ["boundary"] = boundary,
            ["family_type"] = type,
        };

        // Ceiling only: the height offset is the ceiling's authored input.
        if (host is Ceiling ceiling)
        {
            if (RevitCeilingHeightOffsetReader.ReadMeters(ceiling) is not { } offset)
            {
                // Never assert offset zero for a controller Revit cannot read.
                Serilog.Log.Logger.Warning(
                    "[reverse] ceiling {Name} ({Id}) NOT adopted: height offset cannot be read",
                    ceiling.Name,
                    ceiling.Id.Value);
                return null;
            }

            fields["height_offset"] = offset;
        }

        // The family type's compound structure, drawn; none when the
        // type has no structure.
        if (document.GetElement(host.GetTypeId()) is HostObjAttributes typeAttrs
            && RevitHostTypeStructureReader.ReadDrawn(typeAttrs) is { } structure)
        {
            fields["family_type_structure"] = structure;
        }

        return new ElementSpec(kind, host.Name, ifcGlobalId, fields, host.Id.Value);
    }

    /// <summary>
    /// No compound structure, or a width of 0 or less, yields null, and the thickness field is left
    /// out.
    /// </summary>
    private static double? FloorThicknessMeters(Floor floor) =>
        floor.FloorType?.GetCompoundStructure()?.GetWidth() is { } width && width > 0
            ? RevitCreatorSupport.Meters(width)
            : null;

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>>? ReadSketchBoundary(Document document, Element host)
    {
        // Only the first dependent sketch is used; a host with none is declined.
        var sketchId = host.GetDependentElements(new ElementClassFilter(typeof(Sketch))).FirstOrDefault() ?? ElementId.InvalidElementId;
        if (sketchId == ElementId.InvalidElementId || document.GetElement(sketchId) is not Sketch sketch)
        {
            return null;
        }

        // The OUTER loop is picked the way the builder picks it.
        var loops = sketch.Profile.Cast<CurveArray>().ToArray();
        // The outer loop is chosen from tessellated outlines, but vertices come from curve
        // endpoints of the chosen loop. Both index the same loops array, so the picked index stays
        // valid.
        if (OuterBoundaryLoop.Pick(loops.Select(loop => new LoopOutline(
                [.. loop.Cast<Curve>()
                       .SelectMany(curve => curve.Tessellate())
                       .Select(point => new PointXY(point.X, point.Y))],
                loop.Size)).ToArray()) is not { } outer)
        {
            return null;
        }

        List<PointXYZ> vertices = [];
        // Only each curve's start point becomes a vertex, so an arc adds just its start point. The
        // closing vertex is implicit; a rectangle of four lines yields four vertices, not five.
        foreach (Curve curve in loops[outer])
        {
            vertices.Add(MetersPoint(curve.GetEndPoint(0)));
        }

        return ReverseAddBoundary.FromVertices(vertices);
    }

    private static PointXYZ MetersPoint(XYZ p) =>
        new(RevitCreatorSupport.Meters(p.X), RevitCreatorSupport.Meters(p.Y), RevitCreatorSupport.Meters(p.Z));

    /// <summary>
    /// An invalid id, or an id that does not name a Level, gives null. Callers treat that as a
    /// decline.
    /// </summary>
    private static string? LevelName(Document document, ElementId levelId) =>
        levelId == ElementId.InvalidElementId ? null : document.GetElement(levelId) is Level level ? level.Name : null;

    private static string? LevelNameFromParam(Document document, Element element, BuiltInParameter param) =>
        LevelName(document, element.get_Parameter(param)?.AsElementId() ?? ElementId.InvalidElementId);

    /// <summary>The Level ELEMENT the param names — the per-host level HANDLE the
    /// beam reader needs to measure its vertical offset above the datum.</summary>
    private static Level? LevelElement(Document document, ElementId levelId) =>
        levelId == ElementId.InvalidElementId ? null : document.GetElement(levelId) as Level;

    private static Level? LevelElementFromParam(Document document, Element element, BuiltInParameter param) =>
        LevelElement(document, element.get_Parameter(param)?.AsElementId() ?? ElementId.InvalidElementId);

    private static ElementSpec? ReadBeam(Document document, FamilyInstance beam, string ifcGlobalId, IInapplicableIntentSink? findings)
    {
        if (beam.Location is not LocationCurve { Curve: var curve })
        {
            return null;
        }

        // The beam's own reference level; falls back to the element's LevelId.
        var level = LevelElementFromParam(document, beam, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)
            ?? LevelElement(document, beam.LevelId);
        if (level is null)
        {
            return null;
        }

        // The design axis is read off the framing's location curve,
        // with the centroid correction reported below.
        var design = RevitFramingAxis.DesignCurveOf(beam, curve, out var correction);
        // The design curve is read against the level elevation in meters, so location_line is
        // level-relative.
        var read = RevitLocationCurveReader.Read(design, RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level)));
        if (read.Value is not { } locationLine)
        {
            // Observed and PRESERVED: the reverse report names the decline.
            Serilog.Log.Logger.Information(
                "[reverse] beam {Name} ({Id}) NOT adopted: its location curve is a {Kind} — {Reason}",
                beam.Name,
                beam.Id.Value,
                read.CurveKind,
                read.Reason);
            return null;
        }

        // The centroid correction is reported only after the curve is accepted, so a declined beam
        // raises no framing finding.
        RevitFramingAxis.Report(correction, ReverseAddNaming.NameFor("BeamInstance", beam.Name, beam.Id.Value), findings);
        var fields = new Dictionary<string, object?>
        {
            ["location_line"] = locationLine,
            ["level"] = level.Name,
        };
        if (RevitFramingUsage.Read(beam) is { } usage)
        {
            fields["structural_usage"] = FramingUsage.Token(usage);
        }

        return new ElementSpec("BeamInstance", beam.Name, ifcGlobalId, fields, beam.Id.Value);
    }

    private static ElementSpec? ReadRoom(Document document, Room room, string ifcGlobalId)
    {
        if (LevelName(document, room.LevelId) is not { } levelName)
        {
            return null;
        }

        // A null room number is written as an empty string, so the field is always present.
        var fields = new Dictionary<string, object?>
        {
            ["level"] = levelName,
            ["number"] = room.Number ?? string.Empty,
        };
        // A room whose boundary cannot be read is still adopted, without a boundary field.
        if (RevitRoomBoundary.Read(room) is { } boundary)
        {
            fields["boundary"] = boundary;
        }

        return new ElementSpec("RoomSpace", room.Name, ifcGlobalId, fields, room.Id.Value);
    }

    private static ElementSpec? ReadWall(Document document, Wall wall, string ifcGlobalId)
    {
        if (wall.Location is not LocationCurve { Curve: var curve } || wall.WallType is not { } wallType || LevelElement(document, wall.LevelId) is not { } level)
        {
            return null;
        }

        var curveRead = RevitLocationCurveReader.Read(curve, RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level)));
        var locationLine = curveRead.Value;
        if (locationLine is null)
        {
            // Observed and PRESERVED: the reverse report names the decline.
            Serilog.Log.Logger.Information(
                "[reverse] wall {Name} ({Id}) NOT adopted: its location curve is a {Kind} — {Reason}",
                wall.Name,
                wall.Id.Value,
                curveRead.CurveKind,
                curveRead.Reason);
            return null;
        }

        // The curtain test comes after the curve read, so a curtain wall whose curve cannot be
        // read at all is declined by the generic message above.
        if (wallType.Kind == WallKind.Curtain)
        {
            // Revit steps a curtain grid along the chord of an arc, so
            // only an exactly read curve is adopted.
            if (curveRead.Outcome != CurveReadOutcome.Exact)
            {
                Serilog.Log.Logger.Information(
                    "[reverse] curtain wall {Name} ({Id}) NOT adopted: its location curve is a {Kind}, and Revit steps a curtain grid along the CHORD while the design measures it along the ARC (measured, probe #1058) — so the grid spacing read back off this bay describes a chord-stepped grid that the DSL would re-space along the arc, silently moving every mullion on the human's own wall. Observed and preserved, not misrepresented",
                    wall.Name,
                    wall.Id.Value,
                    curveRead.CurveKind);
                return null;
            }

            return ReadCurtainWall(document, wall, wallType, level, locationLine, ifcGlobalId);
        }

        // Width is given only for Basic walls; other kinds pass null.
        var basic = wallType.Kind == WallKind.Basic;
        var fields = new Dictionary<string, object?>
        {
            ["family_type"] = WallTypeAssociation.Build(
                wallType.Name,
                wallType.Kind.ToString(),
                basic ? RevitCreatorSupport.Meters(wallType.Width) : null,
                WallFunctionResolution.ToDslFunction((int)wallType.Function),
                ""),
            ["location_line"] = locationLine,
            ["base_level"] = level.Name,
            ["flipped"] = wall.Flipped,
        };
        if (RevitHostTypeStructureReader.ReadDrawn(wallType) is { } structure)
        {
            fields["family_type_structure"] = structure;
        }

        // A null top level means the wall is unconnected, and its height comes from the
        // user-height parameter instead.
        var topLevel = LevelNameFromParam(document, wall, BuiltInParameter.WALL_HEIGHT_TYPE);
        // A missing height parameter reads as 0; WallTopConstraint.Resolve then decides whether
        // the wall is declined.
        var unconnectedHeight = topLevel is null
            ? RevitCreatorSupport.Meters(wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0.0)
            : 0.0;
        if (WallTopConstraint.Resolve(topLevel, unconnectedHeight) is not { } top)
        {
            return null;
        }

        fields[top.Field] = top.Value;
        // The top offset is resolved against the top level, so it may be left out even when the
        // parameter is set.
        if (WallTopConstraint.ResolveTopOffset(topLevel, RevitCreatorSupport.Meters(wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0.0)) is { } topOffset)
        {
            fields["top_offset"] = topOffset;
        }

        return new ElementSpec("WallInstance", wall.Name, ifcGlobalId, fields, wall.Id.Value);
    }

    private static ElementSpec? ReadCurtainWall(Document document, Wall wall, WallType wallType, Level baseLevel, IReadOnlyDictionary<string, object?> locationLine, string ifcGlobalId)
    {
        // Unconnected curtain walls are declined: only a level-to-level curtain wall is carried.
        if (LevelNameFromParam(document, wall, BuiltInParameter.WALL_HEIGHT_TYPE) is not { } topLevel)
        {
            Serilog.Log.Logger.Information(
                "[reverse] curtain wall {Name} ({Id}) NOT adopted: no top level (Unconnected height)",
                wall.Name,
                wall.Id.Value);
            return null;
        }

        var u = ReadGridDirection(
            wall,
            wallType,
            BuiltInParameter.SPACING_LAYOUT_VERT,
            BuiltInParameter.SPACING_LENGTH_VERT,
            BuiltInParameter.SPACING_NUM_DIVISIONS_VERT,
            BuiltInParameter.SPACING_JUSTIFICATION_VERT,
            "u");
        var v = ReadGridDirection(
            wall,
            wallType,
            BuiltInParameter.SPACING_LAYOUT_HORIZ,
            BuiltInParameter.SPACING_LENGTH_HORIZ,
            BuiltInParameter.SPACING_NUM_DIVISIONS_HORIZ,
            BuiltInParameter.SPACING_JUSTIFICATION_HORIZ,
            "v");
        var edited = HasHandEditedGrid(wall);
        // Both grid directions must read, and no grid line may be hand-edited.
        if ((u is null || v is null) || edited)
        {
            Serilog.Log.Logger.Information(
                "[reverse] curtain wall {Name} ({Id}) NOT adopted: type={Type} u_grid={U} v_grid={V} hand_edited={Edited} (a manual/edited grid has no parametric DSL spelling — observed and preserved, not misrepresented)",
                wall.Name,
                wall.Id.Value,
                wallType.Name,
                u is not null,
                v is not null,
                edited);
            return null;
        }

        var familyType = new Dictionary<string, object?> { ["name"] = wallType.Name };
        if (RevitAddin.Core.WallFunctionResolution.ToDslFunction((int)wallType.Function) is { } fn)
        {
            familyType["function"] = fn;
        }

        if (RevitCurtainGridCells.HasEmptyPanels(document, wallType))
        {
            familyType["curtain_panel"] = "empty";
        }

        // Keys carry the u or v prefix, so merging both directions cannot collide.
        foreach (var (key, value) in u)
        {
            familyType[key] = value;
        }

        foreach (var (key, value) in v)
        {
            familyType[key] = value;
        }

        // Framing runs last because it writes straight into familyType. A refusal leaves partial
        // entries behind, but the whole dictionary is then dropped with the wall.
        if (ReadCurtainFraming(document, wallType, familyType) is { } framingRefusal)
        {
            Serilog.Log.Logger.Information(
                "[reverse] curtain wall {Name} ({Id}) NOT adopted: type={Type}: {Reason}",
                wall.Name,
                wall.Id.Value,
                wallType.Name,
                framingRefusal);
            return null;
        }

        var fields = new Dictionary<string, object?>
        {
            ["family_type"] = familyType,
            ["location_line"] = locationLine,
            ["base_level"] = baseLevel.Name,
            ["top_level"] = topLevel,
        };
        return new ElementSpec("CurtainWallInstance", wall.Name, ifcGlobalId, fields, wall.Id.Value);
    }

    private static Dictionary<string, object?>? ReadGridDirection(Wall wall, WallType wallType, BuiltInParameter layoutParam, BuiltInParameter lengthParam, BuiltInParameter numberParam, BuiltInParameter justificationParam, string direction)
    {
        // The layout comes from the type; an absent or unmapped layout declines this direction.
        if (wallType.get_Parameter(layoutParam) is not { } layoutParameter || FromRevitLayout((SpacingRuleLayout)layoutParameter.AsInteger()) is not { } layout)
        {
            return null;
        }

        var result = new Dictionary<string, object?>
        {
            [$"{direction}_layout"] = CurtainGridLayout.ToDslLayout(layout),
        };
        var distance = CurtainGridLayout.IsDistanceLayout(layout);
        // Spacing length is read from the wall TYPE, but the division count and justification are
        // read from the wall INSTANCE.
        var lengthParameter = distance ? wallType.get_Parameter(lengthParam) : wall.get_Parameter(numberParam);
        // Distance layouts give meters and count layouts give an integer, but the conditional
        // widens both to double, so 5 divisions is stored as 5.0. A missing parameter gives 0,
        // which the next check declines.
        var value = lengthParameter is null ? 0.0 : distance ? RevitCreatorSupport.Meters(lengthParameter.AsDouble()) : lengthParameter.AsInteger();
        if (value <= 0)
        {
            return null;
        }

        result[$"{direction}_value"] = value;
        if (wall.get_Parameter(justificationParam) is { } justificationParameter && FromRevitAlign((CurtainGridAlignType)justificationParameter.AsInteger()) is { } align)
        {
            result[$"{direction}_justification"] = CurtainGridLayout.ToDslAlign(align);
        }

        return result;
    }

    /// <summary>
    /// An elevator family instance reads back as elevator_add through
    /// <see cref="ElevatorReverseAdd"/>, only when <see cref="IsElevator"/> confirms it.
    /// </summary>
    private static ElementSpec? ReadElevator(FamilyInstance instance, string ifcGlobalId, ElevatorDesignFacts design, IInapplicableIntentSink? findings)
    {
        var symbol = instance.Symbol;
        // Identity is checked before location and level, so a non-elevator returns null without
        // reading either.
        if (!IsElevator(instance, design.NamesFamily)
            || instance.Location is not LocationPoint { Point: var point }
            || RevitPointPlacement.LevelOf(instance) is not { } level)
        {
            return null;
        }

        // A null category gives an empty category name rather than declining the elevator.
        var placed = new PlacedElevator(
            instance.Name,
            instance.Id.Value,
            ifcGlobalId,
            symbol.Family.Name,
            RevitMintedTypeStamp.AuthoredTypeName(symbol),
            instance.Category?.Name ?? string.Empty,
            level.Name,
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            new PointXYZ(
                RevitCreatorSupport.Meters(point.X),
                RevitCreatorSupport.Meters(point.Y),
                RevitCreatorSupport.Meters(point.Z)));

        return ElevatorReverseAdd.Spec(placed, design, findings);
    }

    /// <summary>
    /// Elevator identity: the family name plus the IFC export class and the IFC
    /// predefined type, stated on the instance or its family type.
    /// </summary>
    internal static bool IsElevator(FamilyInstance instance, Func<string, bool> namesElevatorFamily)
    {
        var symbol = instance.Symbol;
        // The instance value and the type value are both passed; Stated chooses between them.
        var exportAs = ElevatorReverseAdd.Stated(
            RevitFamilyParams.IfcPredefinedTypeText(instance, BuiltInParameter.IFC_EXPORT_ELEMENT_AS),
            RevitFamilyParams.IfcPredefinedTypeText(symbol, BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS));
        var predefinedType = ElevatorReverseAdd.Stated(
            RevitFamilyParams.IfcPredefinedTypeText(instance, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE),
            RevitFamilyParams.IfcPredefinedTypeText(symbol, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE));
        return ElevatorReverseAdd.IsElevator(namesElevatorFamily(symbol.Family.Name), exportAs, predefinedType);
    }

    private static ElementSpec? ReadMepCurve(Document document, MEPCurve run, Func<long, string?>? resolveOwnedName, string ifcGlobalId)
    {
        // Only straight Line runs with a known kind and a reference level are read; curved runs
        // are declined.
        if (RevitMepCurveCreator.KindOf(run) is not (var kind, var section)
            || run.ReferenceLevel is not { } level
            || run.Location is not LocationCurve { Curve: Line line })
        {
            return null;
        }

        var read = RevitLocationCurveReader.Read(line, RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level)));
        if (read.Value is not { } coords)
        {
            return null;
        }

        var fields = new Dictionary<string, object?>
        {
            ["location_line"] = coords,
            ["level"] = level.Name,
            ["shape"] = section.ToString().ToLowerInvariant(),
        };
        foreach (var (key, value) in RevitMepCurveCreator.SpecFields(run, kind, section))
        {
            fields[key] = value;
        }

        // A null resolver is replaced by one that always returns null. Network fields are merged
        // last and overwrite any earlier key with the same name.
        foreach (var (key, value) in RevitMepCurveCreator.NetworkFields(run, resolveOwnedName ?? (_ => null), Array.Empty<string>(), true))
        {
            fields[key] = value;
        }

        // The spec kind is the run kind's text followed by "Instance".
        return new ElementSpec($"{kind}Instance", run.Name, ifcGlobalId, fields, run.Id.Value);
    }
}
