/*
 * Decides which ElementField meanings a write command carries. Authorized picks between the full
 * request, where every recognized property of the command counts, and a diff against the previous
 * write of the same concrete type. Fields serializes both commands to JSON and compares each
 * property by its raw text, then maps each changed property name to a field. A changed name it
 * cannot map makes the diff return null, and Changed then falls back to the full request. Routed
 * elbows, import placeholders and imported meshes bypass the property diff. The With methods widen
 * an already computed scope afterwards.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public static class NativeUpdateFields
{
    /// <summary>
    /// Named literals let NaN or Infinity values serialize instead of throwing. Both sides of a
    /// diff use these same options, so their raw texts stay comparable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// The field meanings still carrying Authored Intent for a mutation. A
    /// human-origin change is the complete update (S-4 sc0): every field the
    /// host changed is authoritative at once, so a wall's level and base are a
    /// pairing the host presents together and the application writes together,
    /// and an exact value-equal echo is structurally nothing to change (S-4
    /// sc7). Only a use case's own writes carry the argument-reproduction
    /// guarantee; their baseline is bounded to the single previous write.
    public static IReadOnlyList<ElementField> Authorized(
        UpdateContext context, IElementCommand target)
    {
        // A human-originated write always takes every field the target carries, whatever
        // LastWritten holds.
        if (context.Intent == WriteIntent.HumanOriginated)
            return Requested(target);
        // A diff is taken when the host does not show the last write, or when the last write has
        // the target's concrete type. If the host shows the last write and LastWritten is null or
        // of another type, the result is Requested. If the host does not show it and LastWritten
        // is null, Changed receives null and returns an empty scope for ordinary commands.
        if (!context.RevitShowsLastWrite || context.LastWritten?.GetType() == target.GetType())
            return Changed(context.LastWritten, target);
        return Requested(target);
    }

    public static IReadOnlyList<ElementField> Changed(IElementCommand? previous, IElementCommand target)
    {
        // A routed pipe elbow never carries any field, in either mode.
        if (target is CreateRoutedPipeElbowCommand)
            return [];
        if (target is CreateImportPlaceholderCommand || target is CreateImportedMeshCommand)
            return RebuiltWhole(previous, target);
        // A null from Fields means a changed property had no mapping, so the whole request is used
        // instead of guessing.
        return previous is null || previous.GetType() != target.GetType()
            ? []
            : Fields(previous, target) ?? Requested(target);
    }

    /// The Clear and Human-origin scopes: the element's own data supplies
    /// every authorized field (and any not recognized, which is then applied
    /// rather than guessed as unchanged).
    public static IReadOnlyList<ElementField> Requested(IElementCommand target)
        => Fields(null, target) ?? [];

    private static IReadOnlyList<ElementField>? Fields(
        IElementCommand? previous, IElementCommand target)
    {
        // Ramps and model text yield an empty scope from both Requested and Changed.
        if (target is CreateRampCommand || target is CreateModelTextCommand)
            return [];
        // With no previous command there is nothing to compare against, so every property of the
        // target counts as changed.
        var before = previous is null
            ? (JsonElement?)null
            : JsonSerializer.SerializeToElement(previous, previous.GetType(), Options);
        var after = JsonSerializer.SerializeToElement(target, target.GetType(), Options);
        var fields = new HashSet<ElementField>();
        // With no previous family command, the host and path are compared against null. The loop
        // can map the same fields again, but the set absorbs the duplicates.
        AddFamilyDerivedFields(previous, target, fields);
        foreach (var property in after.EnumerateObject())
        {
            if (IsUnchangedOrIgnored(before, property)) continue;
            // A special property is consumed even when it adds no field, so it never reaches the
            // general mapping.
            if (TryAddSpecialPropertyFields(previous, target, property, fields)) continue;
            var field = MapPropertyField(property.Name, previous, target);
            if (field is null)
            {
                // In full-request mode an unmapped property is skipped. In diff mode it aborts the
                // whole diff with null.
                if (previous is null) continue;
                return null;
            }
            fields.Add(field.Value);
        }
        // These rules run after the loop because they depend on the complete set of changed
        // fields.
        AddPostDiffFields(target, fields);
        return [.. fields];
    }

    private static void AddFamilyDerivedFields(
        IElementCommand? previous, IElementCommand target, HashSet<ElementField> fields)
    {
        if (target is not CreateFamilyCommand next) return;
        var old = previous as CreateFamilyCommand;
        if (old?.HostId != next.HostId) fields.Add(ElementField.Host);
        if (old?.PathStart != next.PathStart || old?.PathEnd != next.PathEnd)
            fields.Add(ElementField.Line);
    }

    private static bool IsUnchangedOrIgnored(JsonElement? before, JsonProperty property)
    {
        if (before is { } previous && previous.TryGetProperty(property.Name, out var old) &&
            old.GetRawText() == property.Value.GetRawText())
            return true;
        // PrimaryAnchor and SourceName never enter any scope, whether or not they changed.
        return property.Name is "PrimaryAnchor" or "SourceName";
    }

    private static bool TryAddSpecialPropertyFields(
        IElementCommand? previous, IElementCommand target,
        JsonProperty property, HashSet<ElementField> fields)
    {
        if (property.Name == "AssemblySource" && target is CreateWallCommand or CreateWallHostedCoveringCommand)
        {
            // A null AssemblySource is consumed without adding a field.
            if (property.Value.ValueKind != JsonValueKind.Null) fields.Add(ElementField.WallAssemblySource);
            return true;
        }
        if (property.Name is "EdgeSlopes" && target is CreateRoofCommand roof)
        {
            var old = previous as CreateRoofCommand;
            // The roof's edge slopes feed two separate comparisons. A change that keeps every
            // pitch but moves the plate offsets adds only PlateOffsets.
            if (old is null || !RoofPlateOffsets.PitchOf(old.EdgeSlopes).SequenceEqual(RoofPlateOffsets.PitchOf(roof.EdgeSlopes)))
                fields.Add(ElementField.EdgeSlopes);
            if (old is null || !RoofPlateOffsets.Same(RoofPlateOffsets.Of(old), RoofPlateOffsets.Of(roof)))
                fields.Add(ElementField.PlateOffsets);
            return true;
        }
        return false;
    }

    private static void AddPostDiffFields(IElementCommand target, HashSet<ElementField> fields)
    {
        // On a wall whose location line is not the default reference, a flip also moves the line,
        // so Line joins WallFlip.
        if (target is CreateWallCommand { LocationLineRef: var reference } &&
            reference != WallLocationLineMapping.DefaultReference && fields.Contains(ElementField.WallFlip))
            fields.Add(ElementField.Line);
        // A change to a covering's stamps also brings its line, offsets and unconnected height
        // into the scope.
        if (target is CreateWallHostedCoveringCommand && fields.Contains(ElementField.Stamps))
            fields.UnionWith([ElementField.Line, ElementField.BaseOffset, ElementField.TopOffset,
                ElementField.UnconnectedHeight]);
    }

    /// <summary>
    /// The first matching arm wins, and each when guard applies to its whole or-pattern. For
    /// example, StructuralUsage maps to StructuralUsage on beams and members but to Stamps
    /// otherwise, and TopElevationMeters maps to Extents on grids but to TopLevel otherwise.
    /// BottomElevationMeters outside a grid, or a FootingKind change that is not between pad and
    /// pile_cap, maps to null, which makes a diff fall back to the full request.
    /// </summary>
    private static ElementField? MapPropertyField(string propertyName, IElementCommand? previous, IElementCommand target) =>
        propertyName switch
        {
            nameof(CreateGridCommand.StartXMeters) or nameof(CreateGridCommand.StartYMeters) or
                nameof(CreateGridCommand.EndXMeters) or nameof(CreateGridCommand.EndYMeters) or
                "PointOnArcMeters" or "EllipseMeters" or
                nameof(CreateWallCommand.LocationLineRef) => ElementField.Line,
            nameof(CreateWallCommand.JoinAllowedStart) or nameof(CreateWallCommand.JoinTypeStart) or
                nameof(CreateWallCommand.JoinTypeEnd) or nameof(CreateWallCommand.JoinAllowedEnd)
                when target is CreateWallCommand => ElementField.Line,
            "BottomElevationMeters" when target is CreateGridCommand => ElementField.Extents,
            "TopElevationMeters" =>
                target is CreateGridCommand ? ElementField.Extents : ElementField.TopLevel,
            nameof(CreateGridCommand.IsU) when target is CreateGridCommand => ElementField.Line,
            nameof(CreateRoomCommand.BoundaryMeters) or "Boundary"
                => ElementField.Sketch,
            "OriginXMeters" or "OriginYMeters" or
                nameof(CreateFamilyCommand.LocationXMeters) or nameof(CreateFamilyCommand.LocationYMeters)
                => ElementField.Position,
            "OriginZMeters" or nameof(CreateFamilyCommand.LocationZMeters)
                => ElementField.Height,
            nameof(CreateFamilyCommand.RotationZRadians) => ElementField.Rotation,
            nameof(CreateFamilyCommand.HostId) when target is CreateFamilyCommand => ElementField.Host,
            "BaseLevelName" or "BaseLevelName"
                or "BaseElevationMeters" or "BaseElevationMeters"
                => ElementField.BaseLevel,
            "TopLevelName" or "TopLevelName"
                => ElementField.TopLevel,
            nameof(CreateRoofCommand.LevelName) or nameof(CreateRoofCommand.LevelElevationMeters)
                => ElementField.Level,
            "HeightMeters" => ElementField.UnconnectedHeight,
            "BaseOffsetMeters" or "BaseOffsetMeters"
                => ElementField.BaseOffset,
            "TopOffsetMeters" or "TopOffsetMeters"
                => ElementField.TopOffset,
            nameof(CreateWallCommand.WallKindName) or nameof(CreateWallCommand.StatedCore)
                or nameof(CreateWallCommand.ThicknessMeters) or nameof(CreateRoofCommand.TypeName)
                or nameof(CreateFloorCommand.TypeName)
                or nameof(CreateCeilingCommand.TypeName) or "Function"
                or nameof(CreateWallCommand.Layers)
                => ElementField.Type,
            "ElevationProfile"
                => ElementField.Sketch,
            nameof(CreateWallCommand.FireRatingHours)
                => ElementField.FireRating,
            nameof(CreateWallCommand.Flipped) when target is CreateWallCommand => ElementField.WallFlip,
            nameof(CreateBeamCommand.StructuralUsage) or nameof(CreateMemberCommand.StructuralUsage)
                when target is CreateBeamCommand or CreateMemberCommand => ElementField.StructuralUsage,
            "IsExternal" or "StructuralRole"
                or nameof(CreateBeamCommand.StructuralUsage)
                => ElementField.Stamps,
            nameof(CreateWallHostedCoveringCommand.PatchParameterText)
                or nameof(CreateWallHostedCoveringCommand.HostFrame)
                or nameof(CreateWallHostedCoveringCommand.Patch)
                when target is CreateWallHostedCoveringCommand => ElementField.Stamps,
            nameof(CreateWallHostedCoveringCommand.CoveringType) when target is CreateWallHostedCoveringCommand
                => ElementField.CoveringType,
            nameof(CreateFootingCommand.FootingKind) when target is CreateFootingCommand { FootingKind: "pad" or "pile_cap" } &&
                previous is CreateFootingCommand { FootingKind: "pad" or "pile_cap" } => ElementField.Stamps,
            nameof(CreateToposolidCommand.IsSubDivision) or nameof(CreateToposolidCommand.HostName)
                when target is CreateToposolidCommand => ElementField.Host,
            nameof(CreateToposolidCommand.SiteRole) when target is CreateToposolidCommand => ElementField.Stamps,
            nameof(CreateFamilyCommand.EvidenceStamps) when target is CreateFamilyCommand => ElementField.Stamps,
            nameof(CreateFamilyCommand.InstanceParameters) when target is CreateFamilyCommand => ElementField.InstanceParameters,
            nameof(CreateFamilyCommand.PathStart) or nameof(CreateFamilyCommand.PathEnd)
                when target is CreateFamilyCommand => ElementField.Line,
            nameof(CreateMepCurveCommand.SystemEvidence) when target is CreateMepCurveCommand => ElementField.Stamps,
            nameof(CreateToposolidCommand.ReliefMeters) when target is CreateToposolidCommand
                => ElementField.Sketch,
            nameof(CreateRoomCommand.Department) or nameof(CreateRoomCommand.WallFinish) or
                nameof(CreateRoomCommand.BaseFinish) or nameof(CreateRoomCommand.CeilingFinish) or
                nameof(CreateRoomCommand.FloorFinish) or nameof(CreateRoomCommand.Number) or
                nameof(CreateRoomCommand.Occupancy) or nameof(CreateRoomCommand.Name) or
                nameof(CreateRoomCommand.DwellingUnitAccessibility)
                when target is CreateRoomCommand => ElementField.AuthoredText,
            _ => null
        };

    private static IReadOnlyList<ElementField> RebuiltWhole(IElementCommand? previous, IElementCommand target)
    {
        // Identical serialized whole objects of the same type mean nothing is rebuilt.
        if (previous is not null && previous.GetType() == target.GetType() &&
            JsonSerializer.Serialize(previous, previous.GetType(), Options) ==
            JsonSerializer.Serialize(target, target.GetType(), Options))
            return [];
        // A placeholder that differs in any way always carries these three fields.
        if (target is CreateImportPlaceholderCommand) return [ElementField.Type, ElementField.Extents, ElementField.Stamps];
        // Only placeholders and imported meshes reach this point, so the cast holds. Kind is left
        // out only when the previous write was a mesh with the same IfcType; a null or non-mesh
        // previous write adds it.
        return previous is CreateImportedMeshCommand old && old.IfcType == ((CreateImportedMeshCommand)target).IfcType
            ? [ElementField.Type, ElementField.Extents]
            : [ElementField.Type, ElementField.Extents, ElementField.Kind];
    }

    /// Record-before-create (ADR-0026): the declared stand-in placement joins
    /// the scope of every non-clear write that defaulted a level, so the
    /// Managing Record names what was asked for — `fields` is both the agent's
    /// echoed intent and the session's baseline, so ignoring the stand-ins
    /// would weaken the next judged comparison (S-4 sc1).
    public static IReadOnlyList<ElementField> WithRecordedStandIns(
        IReadOnlyList<ElementField> fields,
        bool baseRecorded, bool topRecorded, bool levelRecorded)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // The set drops duplicates, so the returned order follows the set's enumeration rather
        // than the input order.
        var scope = new HashSet<ElementField>(fields);
        if (baseRecorded) scope.Add(ElementField.BaseLevel);
        if (topRecorded) scope.Add(ElementField.TopLevel);
        if (levelRecorded) scope.Add(ElementField.Level);
        return [.. scope];
    }

    /// E-3 r2/r4: an echo onto a room whose text the host did not carry
    /// before must read it as changed — a Name value an agent wrote is
    /// judged, not assumed to survive. The argument-reproduction guarantee
    /// (S-4 sc1) makes the echo's own text known.
    public static IReadOnlyList<ElementField> WithJudgedRoomText(
        IReadOnlyList<ElementField> fields, IElementCommand target, UpdateContext context)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Room text joins the scope only for a room target when the host shows the last write and
        // that last write is not a room, which includes a null one.
        if (target is not CreateRoomCommand || context.LastWritten is CreateRoomCommand ||
            !context.RevitShowsLastWrite)
            return fields;
        var scope = new List<ElementField>();
        // Union keeps the existing order and appends AuthoredText only when it is absent.
        scope.AddRange(fields.Union([ElementField.AuthoredText]));
        return scope;
    }

    /// E-5 r2 + ADR-0060: a Placement-declined write is still accepted; its
    /// placement-substantive authored fields (polygon, level, top elevation)
    /// enter the accepted Authored Record without appearing in effective
    /// evidence, and a later update readmits them for judgment.
    public static IReadOnlyList<ElementField> WithDeferredRoomPlacement(
        IReadOnlyList<ElementField> fields, bool unplaced)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // An unplaced room adds Sketch, Level and UnconnectedHeight. A placed room returns the
        // input list itself, unchanged.
        if (!unplaced) return fields;
        var scope = new List<ElementField>();
        scope.AddRange(fields.Union([ElementField.Sketch, ElementField.Level, ElementField.UnconnectedHeight]));
        return scope;
    }

}
