/*
 * Reads the state of Revit elements and turns it into ChangedField entries, each keyed by a server
 * key, for the reverse sync; it never writes to the model. ReadChanges resolves an element id
 * against the active document or the document provider. Project-level elements, layered host
 * types, railing types and levels go to readers that fan out to many bound keys. Any other element
 * needs a bound key from the BindingLedger, and ReadFieldsForElement then dispatches on its type.
 * The per-kind readers convert Revit's feet to metres, express z against a level, and consult the
 * binding's last accepted command through _lastWritten to qualify what they read. Shared state
 * includes the active-document override, a flag set only during ReadWithRevitsOwnValues, caches
 * used when reading one unchanging model, and glazing checkpoint evidence cached per document and
 * native version.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Level = Autodesk.Revit.DB.Level;
using WallType = Autodesk.Revit.DB.WallType;
using Serilog;
using Parameter = Autodesk.Revit.DB.Parameter;
using Line = Autodesk.Revit.DB.Line;
using Arc = Autodesk.Revit.DB.Arc;
using Grid = Autodesk.Revit.DB.Grid;
using WallKind = Autodesk.Revit.DB.WallKind;

namespace RevitAddin;

/// <summary>
/// Reads Revit-side changes in the server's DSL field vocabulary, gated by the
/// BindingLedger. It writes nothing back to the model.
/// </summary>
public sealed class RevitTrackedFieldReader : ITrackedFieldReader
{
    /// <summary>
    /// A floor's height above its level, in metres. A flooring covering reports its
    /// source base (the height minus the covering's thickness frame) instead of the raw offset.
    /// </summary>
    private static void AddHeightAboveLevel(List<ChangedField> sink, string key, string field, Floor floor,
        bool covering = false, long elementId = 0)
    {
        // Revit stores this offset in internal feet; it is converted to metres only when a field
        // is emitted.
        Parameter elevation = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
        // A missing or unset parameter emits no field at all, so the design keeps its own height
        // rather than being set to zero.
        if (elevation is null || !elevation.HasValue) return;
        double feet = elevation.AsDouble();
        if (covering)
        {
            // The covering's source base depends on its thickness, so an unknown thickness
            // suppresses the field entirely rather than posting the raw offset.
            double? thicknessMeters = RevitFlooringCovering.ThicknessMeters(floor);
            if (thicknessMeters is null) return;
            sink.Add(new ChangedField(key, field,
                FlooringCoveringFrame.SourceBase(ToMeters(feet), thicknessMeters.Value), elementId));
            return;
        }
        // A plain floor reports the raw offset in metres. It carries no element id because none
        // was passed for it.
        sink.Add(new ChangedField(key, field, ToMeters(feet), elementId));
    }

    /// <summary>
    /// The level a parameter refers to. An unset parameter, or one that does not
    /// name a level of this document, resolves to null.
    /// </summary>
    private static Level? LevelFromParam(Element element, BuiltInParameter param)
    {
        // The null-conditional yields a null id when the element has no such parameter, which is
        // then treated like an unset reference.
        ElementId? refId = element.get_Parameter(param)?.AsElementId();
        if (refId is null || refId == ElementId.InvalidElementId) return null;
        // The `as Level` cast turns a reference to any element that is not a level into null.
        return element.Document.GetElement(refId) as Level;
    }

    /// <summary>
    /// The level a host element is placed on, read from its native LevelId.
    /// </summary>
    private static Element? HostLevel(Element? host) => host?.Document.GetElement(host.LevelId);

    /// <summary>
    /// Emits a point placement whose z is relative to the given level. A curve-placed element
    /// contributes its start point (end index 0), and any other location kind emits nothing.
    /// </summary>
    private static void AddLevelRelativePoint(
        List<ChangedField> sink,
        string key,
        string field,
        Location location,
        Level? level)
    {
        // Without a level the world z cannot be made level-relative, so nothing is posted.
        if (level is null) return;
        var point = location switch
        {
            LocationPoint p => p.Point,
            LocationCurve { Curve: not null } c => c.Curve.GetEndPoint(0),
            _ => null,
        };
        if (point is null) return;
        // The world z is wrapped as WorldZ so that LevelZ.ToLevelRelative can subtract the level's
        // project elevation, also in metres.
        var levelZ = new WorldZ(ToMeters(point.Z));
        LevelRelativeZ z = LevelZ.ToLevelRelative(
            levelZ, ToMeters(RevitLevelElevation.ProjectFeet(level)));
        // X and Y stay in plan coordinates converted to metres; only z is re-based on the level.
        sink.Add(new(key, field, ReverseTranslator.LevelRelativeOriginValue(
            ToMeters(point.X), ToMeters(point.Y), z)));
    }

    /// <summary>
    /// Emits a point placement whose world z is passed through as the level-relative value without
    /// subtracting any level elevation. It is used for the Verbatim z frame and only for
    /// point-placed elements.
    /// </summary>
    private static void AddPointVerbatim(
        List<ChangedField> sink,
        string key,
        string field,
        Location location)
    {
        if (location is not LocationPoint lp) return;
        var point = lp.Point;
        sink.Add(new(key, field, ReverseTranslator.LevelRelativeOriginValue(
            ToMeters(point.X), ToMeters(point.Y),
            new LevelRelativeZ(ToMeters(point.Z)))));
    }

    /// <summary>
    /// Emits the point location's rotation about Z. Curve-placed or location-less elements emit no
    /// rotation.
    /// </summary>
    private static void AddRotationZ(
        List<ChangedField> sink,
        string key,
        string field,
        Location? location)
    {
        if (location is LocationPoint lp)
            sink.Add(new(key, field, ReverseTranslator.RotationZValue(lp.Rotation)));
    }

    /// <summary>
    /// The location line as a curve value in level-relative z. A curve without a
    /// resolvable level emits no field: a world-Z line would corrupt the level-relative
    /// DSL geometry.
    /// </summary>
    private void AddLevelRelativeLine(
        List<ChangedField> sink, string key, string field, Curve? curve, Level? level, long elementId)
    {
        if (curve is null) return;
        if (level is null)
        {
            _log.Information("[reverse] element {Id} has no resolvable level — emitting no {Field} override (a world-Z curve override would corrupt the level-relative DSL geometry)", elementId, field);
            return;
        }
        // The reader receives the level's project elevation in metres so that it can express the
        // curve's z relative to that level. It returns either a value or a curve kind with a
        // reason.
        CurveReadResult read = RevitLocationCurveReader.Read(
            curve, ToMeters(RevitLevelElevation.ProjectFeet(level)));
        // A curve the reader cannot express produces only a log entry, leaving the design's own
        // geometry in place.
        if (read.Value is not null)
            sink.Add(new ChangedField(key, field, read.Value));
        else
            _log.Information("[reverse] element {Id} has a {Kind} location curve — emitting no {Field} override: {Reason}", elementId, read.CurveKind, field, read.Reason);
    }

    /// <summary>A room separation line as a level-relative curve value, read against the separator's
    /// own level; only a line or an arc is emitted.</summary>
    private void AddRoomSeparatorLine(List<ChangedField> sink, string key, CurveElement curveElement)
    {
        // The separator's own LevelId is used here, not a level parameter; a missing or non-level
        // element stops the read.
        if (curveElement.Document.GetElement(curveElement.LevelId) is not Level level)
        {
            _log.Information("[reverse] room separation line (id {Id}) has no resolvable level — emitting no override (a world-Z line override would corrupt the level-relative DSL geometry)", curveElement.Id.Value);
            return;
        }
        CurveReadResult read = RevitLocationCurveReader.Read(
            curveElement.GeometryCurve, ToMeters(RevitLevelElevation.ProjectFeet(level)));
        // Only the Line and Arc outcomes with a value are posted, under the fixed field name
        // "line". Every other outcome is logged with the reader's reason.
        if (read.Outcome is CurveReadOutcome.Line or CurveReadOutcome.Arc && read.Value is { } value)
            sink.Add(new ChangedField(key, "line", value));
        else
            _log.Information("[reverse] room separation line (id {Id}) has {Kind} geometry — skipping (DSL RoomSeparator.line states a line or an arc): {Reason}", curveElement.Id.Value, read.CurveKind, read.Reason);
    }

    /// <summary>
    /// A wall's own top offset, emitted when the top constraint resolves it.
    /// </summary>
    private static void AddWallTopOffset(List<ChangedField> sink, string key, Wall wall)
    {
        // The top constraint level comes from WALL_HEIGHT_TYPE. It is null for an unconnected
        // wall.
        Level? topLevel = LevelFromParam(wall, BuiltInParameter.WALL_HEIGHT_TYPE);
        // A missing top-offset parameter counts as zero feet.
        double topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0;
        // An empty level name is normalised to null so the resolver treats the wall as having no
        // named top level.
        string? topLevelName = string.IsNullOrEmpty(topLevel?.Name) ? null : topLevel.Name;
        // The resolver decides whether the offset is meaningful for this constraint; a null result
        // means no top_offset field.
        var value = WallTopConstraint.ResolveTopOffset(topLevelName, ToMeters(topOffset));
        if (value is { } v) sink.Add(new(key, "top_offset", v));
    }

    /// <summary>
    /// Join state exists only for walls on a location curve. End index 0 maps to join_start and
    /// index 1 to join_end.
    /// </summary>
    private static void AddWallJoins(List<ChangedField> sink, string key, Wall wall)
    {
        if (wall.Location is not LocationCurve locationCurve) return;
        AddWallJoinAtEnd(sink, key, wall, locationCurve, 0, "join_start");
        AddWallJoinAtEnd(sink, key, wall, locationCurve, 1, "join_end");
    }

    /// <summary>
    /// One wall end's join state as an allowed flag plus join type. An allowed end
    /// with the default join emits nothing.
    /// </summary>
    private static void AddWallJoinAtEnd(List<ChangedField> sink, string key, Wall wall, LocationCurve locationCurve, int end, string field)
    {
        // Both the join-allowed flag and the join type are read per end, because one end can
        // differ from the other.
        bool allowed = WallUtils.IsWallJoinAllowedAtEnd(wall, end);
        int joinType = (int)locationCurve.get_JoinType(end);
        // Join type index 1 together with an allowed join is the default state and produces no
        // field. For example, a disallowed end with index 0 still emits {allowed: false,
        // join_type: mapped 0}.
        if (allowed && joinType == 1) return;
        // The mapping can return null for an index it does not know; the field is still posted
        // with a null join_type so the allowed flag is not lost.
        string? jointype = WallJoinMapping.FromRevitIndex(joinType);
        sink.Add(new(key, field,
            new Dictionary<string, object?> { ["allowed"] = allowed, ["join_type"] = jointype }));
    }

    /// <summary>A wall's family type (kind, thickness, function) as a type-association value, plus
    /// its layer structure when the live type yields one.</summary>
    private void AddWallType(List<ChangedField> sink, string key, Wall wall,
        bool restoredByUndoRedo)
    {
        // A wall without a WallType emits nothing. Otherwise the type's layer structure is read
        // (or taken from the cache) and passed on.
        if (wall.WallType is { } type)
            AddWallType(sink, key, wall, type, StructureOf(type), restoredByUndoRedo);
    }

    private void AddWallType(List<ChangedField> sink, string key, Wall wall,
        WallType type, LiveHostTypeStructure? live, bool restoredByUndoRedo)
    {
        // Only Basic walls report a thickness from the type width; curtain and stacked kinds pass
        // null.
        double? thickness = type.Kind != WallKind.Basic ? null : ToMeters(type.Width);
        // The Revit wall-function enum is passed as its integer value to the DSL mapping.
        string? function = WallFunctionResolution.ToDslFunction((int)type.Function);
        Dictionary<string, object?> value = WallTypeAssociation.Build(
            type.Name, type.Kind.ToString(), thickness, function, type.FamilyName);
        // The wall's element id travels with the family_type field.
        sink.Add(new(key, "family_type", value, wall.Id.Value));
        // The structure payload depends on the undo/redo flag and the last accepted design for
        // this key. When no live structure was read, no structure field is posted.
        Dictionary<string, object?>? structure = live?.PayloadFor(wall, restoredByUndoRedo,
            LastWrittenDesign(key));
        if (structure is not null)
            sink.Add(new(key, "family_type_structure", structure, wall.Id.Value));
    }

    /// <summary>A floor's, ceiling's or roof's own type and layer structure.</summary>
    private void AddHostType(List<ChangedField> sink, string key, HostObject host,
        bool restoredByUndoRedo)
    {
        // The type is looked up by GetTypeId and used only when it is a HostObjAttributes;
        // anything else emits no type fields.
        if (host.Document.GetElement(host.GetTypeId()) is HostObjAttributes type)
            AddHostType(sink, key, host, type, StructureOf(type), restoredByUndoRedo,
                HostTypesOf(host.Document));
    }

    private void AddHostType(List<ChangedField> sink, string key, HostObject host,
        HostObjAttributes type, LiveHostTypeStructure? live, bool restoredByUndoRedo,
        HostTypesByName types)
    {
        // The last accepted command is fetched once and shared by the roof glazing read, the
        // type-name association and the structure payload.
        ILayeredHostCommand? lastWritten = LastWrittenDesign(key);
        // Roofs read their sloped-glazing state before the type association is added, so glazing
        // fields come first in the sink.
        if (host is RoofBase roof)
            AddRoofGlazing(sink, key, roof, lastWritten as CreateRoofCommand);
        // The association can be null, for example when provenance cannot name the type. In that
        // case no family_type field is added.
        Dictionary<string, object?>? association = RevitHostTypeProvenance.TypeNameAssociation(
            host, type, live, lastWritten, types);
        if (association is not null)
            sink.Add(new(key, "family_type", association, host.Id.Value));
        Dictionary<string, object?>? structure = live?.PayloadFor(host, restoredByUndoRedo, lastWritten);
        if (structure is not null)
            sink.Add(new(key, "family_type_structure", structure, host.Id.Value));
    }

    /// <summary>
    /// A floor is a flooring covering when its accepted command carries a covering frame, or when
    /// the live floor is marked as a covering carrier. Either source is enough.
    /// </summary>
    private bool IsFlooringCovering(Floor floor, string key)
    {
        var accepted = LastWrittenDesign(key) as CreateFloorCommand;
        return accepted?.CoveringFrame is not null || RevitFlooringCovering.IsCarrier(floor);
    }

    /// <summary>
    /// Maps a server key to its binding identity, then to the last accepted command under that
    /// source name. It returns null if the key is unbound or the command is not a layered-host
    /// command.
    /// </summary>
    private ILayeredHostCommand? LastWrittenDesign(string key)
    {
        ElementBindingIdentity? identity = _ledger.IdentityForServerKey(key);
        return identity is null
            ? null
            : _lastWritten(identity.SourceName) as ILayeredHostCommand;
    }

    /// <summary>
    /// A changed layered type fans out to every bound host that uses it. The type's structure and
    /// the document's host-type index are computed once and reused for all hosts in the loop.
    /// </summary>
    private IReadOnlyList<ChangedField> ReadHostTypeDependents(
        Document doc, HostObjAttributes type, bool restoredByUndoRedo)
    {
        LiveHostTypeStructure? structure = StructureOf(type);
        HostTypesByName types = HostTypesOf(doc);
        var sink = new List<ChangedField>();
        int hostCount = 0;
        foreach (HostObject host in DependentsOf(doc, type))
        {
            // Hosts without a server key are skipped and are not counted in the log total.
            string? key = ResolveKey(doc, host.Id.Value);
            if (key is null) continue;
            hostCount++;
            // A partial cladding reports its material sequence, never the ordinary wall type.
            switch (host)
            {
                // The wall path applies only when the changed type is itself a WallType. Any other
                // pairing falls to the generic host path.
                case Wall wall when type is WallType wallType:
                    if (IsFennoRaPartialCovering(wall)) AddPatchWallType(sink, key, wall);
                    else AddWallType(sink, key, wall, wallType, structure, restoredByUndoRedo);
                    break;
                default:
                    AddHostType(sink, key, host, type, structure, restoredByUndoRedo, types);
                    // A flooring covering also re-posts its origin.z, because its source base
                    // subtracts the covering thickness, which a type change can alter.
                    if (host is Floor flooring && IsFlooringCovering(flooring, key))
                        AddHeightAboveLevel(sink, key, "origin.z", flooring, true, flooring.Id.Value);
                    break;
            }
        }
        // Nothing is logged when no bound host uses the type, even though an empty list is still
        // returned.
        if (hostCount > 0)
            _log.Information("[reverse] {Class} {Type} changed — fanned out {Fields} type override(s) to {Count} bound element(s)",
                type.GetType().Name, type.Name, sink.Count, hostCount);
        return sink;
    }

    /// <summary>The placed hosts of this document that use the given layered-host type.</summary>
    private static IEnumerable<HostObject> DependentsOf(Document doc, HostObjAttributes type)
    {
        // A type whose host kind is not recognised has no dependents to read.
        if (RevitHostTypeStructureReader.KindOf(type) is not { } kind) return [];
        // Placed hosts of that kind are filtered to those whose type id equals the changed type's
        // id.
        return RevitHostTypeStructureReader.PlacedHosts(doc, kind)
            .Where(host => host.GetTypeId() == type.Id);
    }

    /// <summary>
    /// A host's top-face boundary as one polygon. Only a single top face is read, a sketch
    /// with holes is refused, and of the face's loops only the outer one is emitted.
    /// </summary>
    private bool AddBoundary(List<ChangedField> sink, string key, string field, HostObject host,
        FlooringCoveringFrame? coveringFrame = null)
    {
        // Revit can refuse geometry reads with its ApplicationException; that case is logged and
        // reported as a failed read rather than thrown.
        try
        {
            var faces = HostObjectUtils.GetTopFaces(host);
            // Exactly one top face is required, and its reference must resolve to a Face. Zero or
            // several faces refuse the read.
            if (faces is null || faces.Count != 1 || host.GetGeometryObjectFromReference(faces[0]) is not Face face)
            {
                _log.Information("[reverse] boundary {Field} of element {Id} not read: its top is {Faces} face(s), not one",
                    field, host.Id.Value, faces?.Count ?? 0);
                return false;
            }
            Sketch? sketch = RevitSketchRewrite.SketchOf(host);
            // A sketch with more than one profile loop has a hole, which the single-polygon design
            // field cannot hold.
            if (sketch is not null && RevitSketchRewrite.ReadProfileLoops(sketch).Count > 1)
            {
                _log.Warning("[reverse] boundary {Field} of element {Id} not read: its sketch has a hole the design cannot hold",
                    field, host.Id.Value);
                return false;
            }

            // The edge loops are materialised into an array so the picked index can address the
            // same loop again afterwards.
            EdgeArray[] loops = [.. face.EdgeLoops.Cast<EdgeArray>()];
            // Each loop is tessellated into plan points and paired with its edge count, so
            // OuterBoundaryLoop.Pick can choose the outer loop. A null result means no loop forms
            // a usable polygon.
            int? outer = OuterBoundaryLoop.Pick([.. loops.Select(loop => new LoopOutline(
                [.. loop.Cast<Edge>().SelectMany(edge => edge.Tessellate()).Select(point =>
                    new PointXY(point.X, point.Y))], loop.Size))]);
            if (outer is null)
            {
                _log.Warning("[reverse] boundary {Field} of element {Id} not read: its outline is not a polygon",
                    field, host.Id.Value);
                return false;
            }
            // Hole loops are skipped entirely; only the outer loop becomes the polygon.
            var ring = loops[outer.Value].Cast<Edge>()
                .Select(edge => BoundaryPointValue(edge.AsCurveFollowingFace(face).GetEndPoint(0), coveringFrame))
                .ToList<object>();
            // The ring is open: one vertex per edge start, with the closing vertex implied.
            sink.Add(new(key, field, new Dictionary<string, object?> { ["vertices"] = ring }));
            // True tells the floor path that the boundary was posted, so it may mark a covering's
            // boundary as clean.
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            _log.Warning(exception, "[reverse] boundary {Field} of element {Id} not read: Revit refused the read",
                field, host.Id.Value);
            return false;
        }
    }

    /// <summary>One open polygon: each curve's start point, the closing vertex implied.</summary>
    private static void AddPolygon(List<ChangedField> sink, string key, string field, CurveArray? boundary)
    {
        // Fewer than three curves cannot form a polygon, so nothing is emitted.
        if (boundary is null || boundary.Size < 3) return;
        List<object?> ring = [];
        // Only each curve's start point is kept, so arcs in the profile become straight chords
        // between their ends.
        foreach (Curve c in boundary.Cast<Curve>()) ring.Add(PointValue(c.GetEndPoint(0)));
        if (ring.Count >= 3)
            sink.Add(new(key, field, new Dictionary<string, object?> { ["vertices"] = ring }));
    }

    /// <summary>
    /// All three coordinates are converted from feet to metres.
    /// </summary>
    private static Dictionary<string, object?> PointValue(XYZ p) =>
        new() { ["x"] = ToMeters(p.X), ["y"] = ToMeters(p.Y), ["z"] = ToMeters(p.Z) };

    private static Dictionary<string, object?> BoundaryPointValue(
        XYZ point, FlooringCoveringFrame? coveringFrame)
    {
        // Without a covering frame the boundary stays in world coordinates, including z.
        if (coveringFrame is not { } frame)
            return PointValue(point);
        // With a covering frame, plan X and Y are converted to metres and mapped into the frame's
        // local system, and z is fixed at 0.
        PointXY local = frame.ToLocal(new PointXY(ToMeters(point.X), ToMeters(point.Y)));
        return new Dictionary<string, object?>
        {
            ["x"] = local.X, ["y"] = local.Y, ["z"] = 0.0,
        };
    }

    /// <summary>
    /// A room's text parameters, its upper offset and the shared accessibility stamp.
    /// </summary>
    private static void ReadRoomFields(Room room, string key, List<ChangedField> sink)
    {
        // Each text parameter reads as null when the room lacks it. RoomChangedFields decides what
        // a null means for each field.
        string? name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
        string? number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
        string? floorFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR)?.AsString();
        string? comments = room.get_Parameter(BuiltInParameter.ROOM_COMMENTS)?.AsString();
        // An absent or valueless stamp is not evidence to erase the shared value.
        string? accessibility = room.LookupParameter("FennoRa_DwellingUnitAccessibility") is
            { HasValue: true } accessibilityParameter ? accessibilityParameter.AsString() ?? string.Empty : null;
        // A missing upper-offset parameter passes null instead of zero.
        Parameter? upperOffset = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
        double? upperOffsetMeters = upperOffset is null
            ? null
            : ToMeters(upperOffset.AsDouble());
        string? wallFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_WALL)?.AsString();
        string? ceilingFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING)?.AsString();
        string? baseFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_BASE)?.AsString();
        string? department = room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString();
        // All values are handed to RoomChangedFields together, which builds the room's field list
        // under this key.
        sink.AddRange(ReverseTranslator.RoomChangedFields(
            key, name, number, floorFinish, upperOffsetMeters, wallFinish, ceilingFinish, baseFinish,
            department, comments, accessibility));
    }

    /// <summary>
    /// Every length leaving this reader passes through RevitLengthUnits, which converts Revit's
    /// internal feet to metres.
    /// </summary>
    private static double ToMeters(double feet) => RevitLengthUnits.ToMeters(feet);

    /// <summary>
    /// The document provider is used only when no active document has been set for the current
    /// sync.
    /// </summary>
    private readonly Func<Document?> _doc;
    private Document? _activeDocument;
    /// <summary>
    /// The host-type index is cached only when reading one unchanging model; otherwise it is
    /// rebuilt on each use.
    /// </summary>
    private HostTypesByName? _hostTypes;
    /// <summary>
    /// Set only for the duration of ReadWithRevitsOwnValues. It relaxes the structural-usage
    /// baseline check and skips the glazing refusal.
    /// </summary>
    private bool _carriesRevitsOwnValues;
    /// <summary>
    /// These five glazing fields are reloaded together by ReadGlazingCheckpoint whenever the
    /// document or its native version changes.
    /// </summary>
    private Document? _glazingEvidenceDocument;
    private System.Guid? _glazingEvidenceVersion;
    private bool _glazingEvidenceRead;
    private AcceptedCheckpoint? _glazingCheckpoint;
    private RevitNativePreservation? _glazingPartPreservation;
    /// <summary>
    /// Keyed by type id value. Null results are cached as well, so an unreadable type is not read
    /// again.
    /// </summary>
    private readonly Dictionary<long, LiveHostTypeStructure?> _typeStructures = new();
    /// <summary>
    /// Maps a native unique id to its checkpoint entry. It stays empty when the checkpoint belongs
    /// to a different document key.
    /// </summary>
    private IReadOnlyDictionary<string, NativeCheckpointEntry> _glazingEntries =
        new Dictionary<string, NativeCheckpointEntry>();
    private readonly BindingLedger _ledger;
    private readonly ILogger _log;
    /// <summary>
    /// Maps a binding's source name to its last accepted command. Several other lookups default to
    /// derivations of it.
    /// </summary>
    private readonly Func<string, IElementCommand?> _lastWritten;
    private readonly Func<string, RailingPathFrame?> _railingPathFrame;
    private readonly Func<string, CreateRoofCommand?> _roofEdges;
    private readonly Func<string, WallOpeningReadbackFrame?> _wallOpeningFrame;
    private readonly Func<string, string?> _boundKind;
    /// <summary>The design's pinned flag for a binding, used when the element's own pin is not
    /// readable; <c>null</c> when the binding is unknown.</summary>
    private readonly Func<string, bool?> _designPin;
    private readonly IPhaseSyncState? _phaseSync;
    /// <summary>Receives the design intents that cannot be applied. Null when none are reported.</summary>
    private readonly IInapplicableIntentSink? _findings;
    private readonly ReverseReadBaseline? _readBaseline;
    /// <summary>
    /// The design's story identities and the level values this reader last posted.
    /// </summary>
    private readonly LevelIdentityLedger _levelIdentities;

    /// <param name="doc">The model whose changed elements are read.</param>
    /// <param name="ledger">Revit element id → server key, for bound elements.</param>
    /// <param name="log">Serilog ILogger, threaded.</param>
    public RevitTrackedFieldReader(
        Func<Document?> doc, BindingLedger ledger, ILogger log,
        Func<string, IElementCommand?>? lastWritten = null,
        LevelIdentityLedger? levelIdentities = null,
        Func<string, string?>? boundKind = null,
        Func<string, bool?>? designPin = null,
        IInapplicableIntentSink? findings = null,
        ReverseReadBaseline? readBaseline = null,
        Func<string, RailingPathFrame?>? railingPathFrame = null,
        IPhaseSyncState? phaseSync = null,
        Func<string, CreateRoofCommand?>? roofEdges = null,
        Func<string, WallOpeningReadbackFrame?>? wallOpeningFrame = null)
    {
        // The document provider, ledger and logger are required. Every other dependency has a
        // fallback.
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Without a command lookup every source name yields null, so all lookups derived from it
        // also yield null.
        _lastWritten = lastWritten ?? (_ => null);
        // The railing frame, roof edges and wall-opening frame default to values derived from the
        // same last-accepted command.
        _railingPathFrame = railingPathFrame ?? (name =>
            RailingReadback.PathFrame(_lastWritten(name) as CreateRailingCommand));
        _roofEdges = roofEdges ?? (name => _lastWritten(name) as CreateRoofCommand);
        _wallOpeningFrame = wallOpeningFrame ?? (name =>
            WallOpeningReadback.Frame(_lastWritten(name)));
        // By default the bound kind is the Kind of the last accepted command, or null when there
        // is none.
        _boundKind = boundKind ?? (sourceName => _lastWritten(sourceName)?.Kind);
        // The default design-pin lookup returns null, so an element whose own pin is unreadable
        // then posts no pinned field.
        _designPin = designPin ?? (_ => default);
        _phaseSync = phaseSync;
        _findings = findings;
        _readBaseline = readBaseline;
        // A fresh level-identity ledger is created when none is shared.
        _levelIdentities = levelIdentities ?? new();
    }

    /// <summary>The document the current sync reads from; when null, the document provider is used.</summary>
    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>A reader for one imported file's own bindings and commands. It shares the logger and
    /// level identities, reports no findings, and caches type reads because that model does not change.</summary>
    internal RevitTrackedFieldReader ForImportedBindings(
        Document document, BindingLedger ledger,
        IReadOnlyDictionary<string, IElementCommand> commands) =>
        new(() => document, ledger, _log, name => commands.GetValueOrDefault(name),
            _levelIdentities, findings: null) { ReadsOneUnchangingModel = true };

    /// <summary>
    /// Init-only, and set only through ForImportedBindings. It switches on the type-structure and
    /// host-type caches.
    /// </summary>
    private bool ReadsOneUnchangingModel { get; init; }

    /// <summary>
    /// In a live model the type is re-read on every call, because the user may have just edited its
    /// layers.
    /// </summary>
    private LiveHostTypeStructure? StructureOf(HostObjAttributes type)
    {
        if (!ReadsOneUnchangingModel) return RevitHostTypeStructureReader.ReadType(type);
        // TryGetValue followed by assignment stores the read result, including null, for later
        // calls.
        if (!_typeStructures.TryGetValue(type.Id.Value, out LiveHostTypeStructure? structure))
            _typeStructures[type.Id.Value] = structure = RevitHostTypeStructureReader.ReadType(type);
        return structure;
    }

    private HostTypesByName HostTypesOf(Document document) =>
        ReadsOneUnchangingModel
            ? _hostTypes ??= new HostTypesByName(document)
            : new HostTypesByName(document);

    /// <summary>
    /// Rebuilds the tracked-key set from the server's bindings and replaces the ledger's set. A
    /// null bindings argument throws.
    /// </summary>
    public void RefreshBindings(Bindings bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        HashSet<string> tracked = BindingLedger.TrackedKeysFrom(bindings);
        _ledger.SetTracked(tracked);
        _log.Information("[reverse] refreshed tracked-key set: {Tracked} server keys, {Recorded} create-time records",
            tracked.Count, _ledger.RecordedCount);
    }

    /// <summary>
    /// Posts a level's own field drift only after several identity gates. Each gate that fails
    /// returns an empty list and logs why.
    /// </summary>
    private IReadOnlyList<ChangedField> ReadLevelChanges(Level level)
    {
        // Levels that are neither maintained nor bound by stamp are ignored entirely.
        if (!FennoRaAdoptedLevel.IsMaintained(level) && !FennoRaLevelIdentity.IsBound(level))
            return [];
        LevelIdentityStamp? stamp = FennoRaLevelIdentity.Read(level);
        // A stamp that the level ledger has disowned belongs to another design's story.
        if (_levelIdentities.IsDisownedStamp(stamp?.Uid))
        {
            _log.Information("[reverse] level '{Name}' (ElementId={Id}) carries the stamp of a story the current design does not hold — another design's level, not read",
                level.Name, level.Id.Value);
            return [];
        }
        // When another element id already holds this stamp, this level is a copy and is not read
        // as the story itself.
        if (_levelIdentities.HolderOf(stamp?.Uid) is { } holder && holder != level.Id.Value)
        {
            _log.Information("[reverse] level '{Name}' (ElementId={Id}) is a copy of a story's level — not read; it reaches the design through its ADD",
                level.Name, level.Id.Value);
            return [];
        }
        LevelState? baseline = FennoRaLevelBaseline.Read(level);
        // The reverse key is derived from the stamp uid, the baseline name and the live name,
        // checked against the design's uids. A null key means the story is not in this design.
        string? reverseKey = LevelIdentity.ReverseKey(
            stamp?.Uid, baseline?.Name, level.Name, _levelIdentities.DesignUids);
        if (reverseKey is null)
        {
            _log.Information("[reverse] level '{Name}' (ElementId={Id}) carries the stamp of a story the current design does not carry — not read",
                level.Name, level.Id.Value);
            return [];
        }
        // The live state uses an empty uid when there is no stamp, and treats an unreadable
        // building-story flag as true.
        var live = new LevelState(
            level.Name,
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            stamp?.Uid ?? string.Empty,
            RevitLevelStoryFlag.Read(level) ?? true,
            LevelField.None, 0, false);
        long levelId = level.Id.Value;
        // Drift is computed against the stored baseline, the stamp's written story flag, and what
        // this reader last posted for the level.
        IReadOnlyList<ChangedField> changes = LevelDrift.OwnFieldChanges(
            levelId, reverseKey, live, baseline, stamp?.WrittenIsBuildingStory,
            _levelIdentities.LastPosted(levelId));
        // Only a posted name or story flag is recorded, with null for the one not posted, so later
        // reads compare against what was actually sent.
        bool postsName = changes.Any(change => change.Field == "name");
        bool postsStory = changes.Any(change => change.Field == "is_building_story");
        if (postsName || postsStory)
            _levelIdentities.RecordPosted(levelId,
                postsName ? live.Name : null,
                postsStory ? live.IsBuildingStory : null);
        return changes;
    }

    /// <summary>
    /// An imported mesh is matched by its level's UniqueId, a placeholder by its application id and
    /// level name. Other DirectShapes never match.
    /// </summary>
    private static bool UsesLevel(DirectShape shape, Level level) =>
        RevitImportedMeshReader.IsImported(shape)
            ? RevitImportedMeshReader.State(shape).LevelUniqueId == level.UniqueId
            : shape.ApplicationId == "FennoRa_ImportPlaceholder"
              && RevitImportPlaceholderReader.ReadState(shape).LevelName == level.Name;

    private void ReadDirectShape(DirectShape shape, string key, List<ChangedField> fields)
    {
        // Imported meshes are read against their last accepted import command; every other
        // DirectShape goes to the placeholder reader.
        if (RevitImportedMeshReader.IsImported(shape))
        {
            ElementBindingIdentity? identity = _ledger.IdentityForServerKey(key);
            var accepted = identity is null
                ? null
                : _lastWritten(identity.SourceName) as CreateImportedMeshCommand;
            RevitImportedMeshReader.Read(shape, key, fields, accepted);
            return;
        }
        RevitImportPlaceholderReader.Read(shape, key, fields);
    }

    /// <summary>
    /// Placeholders that follow a level are re-read only when the level itself posted changes.
    /// </summary>
    private IReadOnlyList<ChangedField> ReadLevelAndPlaceholderChanges(Level level)
    {
        List<ChangedField> fields = ReadLevelChanges(level).ToList();
        if (fields.Count == 0) return fields;
        foreach (long id in _ledger.OwnedElementIds())
        {
            // Each owned DirectShape on this level is read when its id resolves to a key. The null
            // fallback limits resolution to keys the ledger already holds.
            if (level.Document.GetElement(new ElementId(id)) is DirectShape shape
                && UsesLevel(shape, level)
                && _ledger.Resolve(id, _ => null) is { } key)
                ReadDirectShape(shape, key, fields);
        }
        return fields;
    }

    public IReadOnlyList<ChangedField> ReadChanges(long elementId) => ReadChanges(elementId, false);

    /// <summary>
    /// ReadOwnWrite and ReadAgainstLastWrite both run the ordinary read with the own-values flag
    /// raised.
    /// </summary>
    public IReadOnlyList<ChangedField> ReadOwnWrite(long elementId) => ReadWithRevitsOwnValues(elementId);

    public IReadOnlyList<ChangedField> ReadAgainstLastWrite(long elementId) => ReadWithRevitsOwnValues(elementId);

    private IReadOnlyList<ChangedField> ReadWithRevitsOwnValues(long elementId)
    {
        // The flag is set before the read and cleared in finally, so an exception cannot leave it
        // raised for later reads.
        _carriesRevitsOwnValues = true;
        try
        {
            return ReadChanges(elementId, false);
        }
        finally
        {
            _carriesRevitsOwnValues = false;
        }
    }

    public IReadOnlyList<ChangedField> ReadChanges(long elementId, bool restoredByUndoRedo)
    {
        // An active document set for the current sync takes precedence over the provider; a null
        // document or a missing element yields no fields.
        Document? doc = _activeDocument ?? _doc();
        if (doc is null) return [];
        Element? element = doc.GetElement(new ElementId(elementId));
        if (element is null) return [];

        // Project information, site location, base points and the active project location all
        // trigger a read of the project-wide fields under "Model[root]".
        if (element is ProjectInfo or SiteLocation or BasePoint
            || element.Id == doc.ActiveProjectLocation.Id)
        {
            string? documentKey = RevitDocumentKeys.KeyFor(doc, _log);
            // Phases count as in flight only when the document has a key and the read baseline
            // marks project_phases as pending.
            bool phasesInFlight = documentKey is not null
                && (_readBaseline?.IsInFlight(documentKey, "Model[root]", "project_phases") ?? false);
            // The predicate lets the project reader tell which fields the baseline has already
            // recorded for this document.
            IReadOnlyList<ChangedField> projectFields = ProjectInformationReverseRead.Fields(
                ProjectInformationCarriers.Carriers,
                RevitProjectInformation.ReadLive(doc),
                RevitProjectInformation.ReadStamp(doc),
                doc.ProjectInformation.Id.Value,
                RevitProjectInformation.FirstSight(doc),
                field => documentKey is not null
                    && (_readBaseline?.HasRecordedField(documentKey, "Model[root]", field) ?? false));
            IReadOnlyList<ChangedField> phaseFields = PhasePlan.PhaseListFieldsToPost(
                "Model[root]", _phaseSync?.DesignProjectPhases, PhaseNamesOf(doc),
                doc.ProjectInformation.Id.Value, phasesInFlight);
            // Project fields and phase-list fields are returned together as one list.
            return [.. projectFields, .. phaseFields];
        }
        // Type and level changes are routed before key resolution, because they fan out to other
        // elements rather than being bound themselves.
        if (element is HostObjAttributes hostType && RevitHostTypeStructureReader.IsLayeredHostType(hostType))
            return ReadHostTypeDependents(doc, hostType, restoredByUndoRedo);
        if (element is RailingType railingType)
            return ReadRailingTypeDependents(doc, railingType);
        if (element is Level level)
            return ReadLevelAndPlaceholderChanges(level);

        // An unbound element yields no fields.
        string? key = ResolveKey(doc, elementId);
        if (key is null) return [];
        var fields = new List<ChangedField>();
        ReadFieldsForElement(element, key, fields, restoredByUndoRedo);

        // The bound kind comes from the binding's last accepted command. Only when that is missing
        // is it inferred from the live element below.
        string? kind = _ledger.IdentityForElement(elementId) is { } identity
            ? _boundKind(identity.SourceName)
            : null;
        // The order matters: a partial-covering wall is matched as covering before the generic
        // wall case, and the curtain and stacked-member wall cases fall through to null.
        kind ??= element switch
        {
            Wall wall when IsFennoRaPartialCovering(wall) => "covering",
            Wall { IsStackedWallMember: false } wall when wall.WallType.Kind != WallKind.Curtain => "wall",
            FamilyInstance instance when IsFennoRaCovering(instance) => "covering",
            FamilyInstance instance when CategoryOf(instance) == BuiltInCategory.OST_Doors => "door",
            FamilyInstance instance when CategoryOf(instance) == BuiltInCategory.OST_Windows => "window",
            _ => null,
        };

        IElementCommand? accepted = _ledger.IdentityForElement(elementId) is { } bound
            ? _lastWritten(bound.SourceName)
            : null;
        RevitFireRating.ReadFields(element, key, kind, fields, accepted, _findings);
        // The source name falls back to the key when no identity is bound. Structural usage is
        // trusted when the read carries Revit's own values or the baseline has recorded that
        // field.
        RevitFramingUsage.ReadField(element, key, _ledger.IdentityForElement(elementId)?.SourceName ?? key,
            kind, accepted,
            () => _carriesRevitsOwnValues || BaselineHolds(doc, key, "structural_usage"),
            fields, _findings);
        // This runs last because it inspects, and may remove, glazing fields that the readers
        // above already added.
        RefuseUnrepresentedGlazingChanges(element, key, accepted, fields);
        return fields;
    }

    private bool BaselineHolds(Document doc, string key, string field)
    {
        // Both a read baseline and a document key are needed; either missing counts as not
        // recorded.
        if (_readBaseline is not null && RevitDocumentKeys.KeyFor(doc, _log) is { } documentKey)
            return _readBaseline.HasRecordedField(documentKey, key, field);
        return false;
    }

    /// <summary>
    /// The ledger receives a fallback that computes the IFC GlobalId for an element that still
    /// exists in the document, and null otherwise.
    /// </summary>
    private string? ResolveKey(Document doc, long elementId) =>
        _ledger.Resolve(elementId, id =>
            doc.GetElement(new ElementId(id)) is { } element
                ? RevitIfcExporter.GlobalIdFor(element)
                : null);

    public static bool? OwnPinOf(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A group member's pin is not its own, so null is returned and the caller falls back to
        // the design's pin.
        if (element.GroupId != ElementId.InvalidElementId) return null;
        return element.Pinned;
    }

    private void ReadPhases(Element element, string key, List<ChangedField> sink)
    {
        string? documentKey = RevitDocumentKeys.KeyFor(element.Document, _log);
        // _phaseSync is non-null here because ReadFieldsForElement checks it before calling. The
        // synced phases fall back to the phases stamped on the element.
        var phases = new PhaseSync(
            _phaseSync!.DesignPhasesFor(key),
            PhasesOf(element),
            _phaseSync.SyncedPhasesFor(documentKey, key) ?? FennoRaWrittenPhases.Read(element),
            PhaseNamesOf(element.Document));
        sink.AddRange(PhasePlan.ReverseFields(key, phases));
        // Only an in-sync verdict records the live phases as synced for this document and key.
        if (PhasePlan.Judge(phases) == PhaseVerdict.InSync)
            _phaseSync.RecordSyncedPhases(documentKey, key, phases.Live);
    }

    internal static IReadOnlyList<string> PhaseNamesOf(Document document) =>
        [.. document.Phases.Cast<Phase>().Select(phase => phase.Name)];

    /// <summary>
    /// A created or demolished phase id that does not resolve to a Phase gives a null name.
    /// </summary>
    internal static PhaseNames PhasesOf(Element element) =>
        new((element.Document.GetElement(element.CreatedPhaseId) as Phase)?.Name,
            (element.Document.GetElement(element.DemolishedPhaseId) as Phase)?.Name);

    private static double? FirstPositiveMeters(FamilySymbol symbol, SymbolDimension dimension) =>
        RevitFamilyParams.FirstPositiveExactMeters(symbol, dimension);

    internal static bool IsFennoRaCovering(FamilyInstance familyInstance)
    {
        // A covering carries a string host-id stamp; a missing, non-string or empty stamp means it
        // is not a covering.
        Parameter? hostId = familyInstance.LookupParameter("FennoRa_Covering_HostId");
        return hostId is not null
            && hostId.StorageType == StorageType.String
            && !string.IsNullOrEmpty(hostId.AsString());
    }

    /// <summary>
    /// A partial covering needs a non-blank string host id and a string face parameter, and then
    /// either a non-blank face or a patch version of at least 2. A missing version parameter makes
    /// that comparison false.
    /// </summary>
    private static bool IsFennoRaPartialCovering(Wall wall)
    {
        Parameter? hostId = wall.LookupParameter("FennoRa_Covering_HostId");
        if (hostId is null || hostId.StorageType != StorageType.String
            || string.IsNullOrWhiteSpace(hostId.AsString()))
            return false;
        Parameter? face = wall.LookupParameter("FennoRa_CoveringPatch_Face");
        if (face is null || face.StorageType != StorageType.String) return false;
        return !string.IsNullOrWhiteSpace(face.AsString())
            || wall.LookupParameter("FennoRa_CoveringPatch_Version")?.AsInteger() >= 2;
    }

    private void ReadPartialCoveringFields(Wall patchWall, string key, List<ChangedField> sink)
    {
        Document document = patchWall.Document;
        ElementBindingIdentity? identity = _ledger.IdentityForServerKey(key);
        // The host frame from the last accepted covering command, when present, guides the
        // measurement of the patch against its host.
        WallPatchHostFrame? hostFrame = identity is null
            ? null
            : (_lastWritten(identity.SourceName) as CreateWallHostedCoveringCommand)?.HostFrame;
        // When the patch cannot be measured on a straight host face, an error is logged and no
        // fields are emitted, so the live Revit geometry is kept.
        if (!RevitWallCladdingPatchGeometry.TryMeasure(patchWall, out Element? host, out WallCladdingPatchSpec? spec,
                null, null, null, null, hostFrame)
            || host is null || spec is null)
        {
            _log.Error("[reverse] partial cladding {Key} cannot be expressed on its declared straight host face; preserving live Revit geometry", key);
            return;
        }
        // host_id is posted only when the host itself is bound.
        string? hostKey = ResolveKey(document, host.Id.Value);
        if (hostKey is not null)
            sink.Add(new(key, "host_id", hostKey));
        // face is posted only when there is no column face, and outline is null when the patch has
        // no outline of its own.
        sink.Add(new(key, "wall_patch", new Dictionary<string, object?>
        {
            ["start_distance"] = spec.StartDistanceMeters,
            ["end_distance"] = spec.EndDistanceMeters,
            ["bottom_offset"] = spec.BottomOffsetMeters,
            ["top_offset"] = spec.TopOffsetMeters,
            ["normal_offset"] = spec.NormalOffsetMeters,
            ["face"] = spec.ColumnFace is null ? spec.Face : null,
            ["column_face"] = PatchColumnFaceWire(spec.ColumnFace),
            ["cut_opening_ids"] = spec.CutOpeningIds.ToArray(),
            ["outline"] = spec.Outline.Count == 0 ? null : PatchRingWire(spec.Outline),
            ["openings"] = spec.Openings.Select(ring => PatchRingWire(ring.Vertices)).ToArray(),
        }));
        // The patch's material-layer type is added after the geometry fields.
        AddPatchWallType(sink, key, patchWall);
    }

    private static object? PatchColumnFaceWire(CladdingFaceCurve? face)
    {
        // An arc face is rebuilt as a Revit Arc from its three points, converted to feet, so its
        // centre, radius, axes and end parameters can be read. The using statement disposes the
        // Arc.
        if (face?.PointOnArcMeters is { } pointOnArc)
        {
            using Arc arc = Arc.Create(Feet(face.StartMeters), Feet(face.EndMeters), Feet(pointOnArc));
            ReverseArcAxis? axis = ReverseArcAxis.FromRevitFrame(
                Point(arc.Center), arc.Radius, Point(arc.XDirection), Point(arc.YDirection),
                arc.GetEndParameter(0), arc.GetEndParameter(1), arc.Length, 0);
            return axis?.ToCurveFieldValue();
        }
        // Elliptical and arc faces both produce curve field values; a plain face becomes a
        // straight start/end segment in metres.
        if (face?.EllipseMeters is { } ellipse)
            return ellipse.ToCurveFieldValue();
        if (face is null)
            return null;
        return new Dictionary<string, object?>
        {
            ["start"] = new Dictionary<string, double>
            {
                ["x"] = face.StartMeters.X, ["y"] = face.StartMeters.Y, ["z"] = face.StartMeters.Z,
            },
            ["end"] = new Dictionary<string, double>
            {
                ["x"] = face.EndMeters.X, ["y"] = face.EndMeters.Y, ["z"] = face.EndMeters.Z,
            },
        };

        // Local helpers convert between the metre-based PointXYZ and Revit's feet-based XYZ.
        static XYZ Feet(PointXYZ point) => new(
            RevitLengthUnits.ToFeet(point.X), RevitLengthUnits.ToFeet(point.Y), RevitLengthUnits.ToFeet(point.Z));

        static PointXYZ Point(XYZ point) => new(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Patch rings are plan points; z is written as 0 for every vertex.
    /// </summary>
    private static Dictionary<string, object?> PatchRingWire(IReadOnlyList<PointXY> ring) =>
        new()
        {
            ["vertices"] = ring.Select(point => new Dictionary<string, double>
            {
                ["x"] = point.X, ["y"] = point.Y, ["z"] = 0.0,
            }).ToArray(),
        };

    private void AddPatchWallType(List<ChangedField> sink, string key, Wall patchWall)
    {
        CompoundStructure? structure = patchWall.WallType.GetCompoundStructure();
        // A type with no compound structure or no layers posts no family_type, and logs an error
        // instead.
        if (structure is null || structure.LayerCount == 0)
        {
            _log.Error("[reverse] partial cladding {Key} has no readable material layers", key);
            return;
        }
        var layers = new List<Dictionary<string, object?>>(structure.LayerCount);
        foreach (CompoundStructureLayer layer in structure.GetLayers())
        {
            // A layer whose material id does not resolve gives a null name. One unresolved layer
            // aborts the whole type, so no partial layer list is ever posted.
            string? material = patchWall.Document.GetElement(layer.MaterialId)?.Name;
            if (string.IsNullOrWhiteSpace(material))
            {
                _log.Error("[reverse] partial cladding {Key} has an unresolved layer material", key);
                return;
            }
            layers.Add(new Dictionary<string, object?>
            {
                ["material_name"] = material,
                ["thickness"] = ToMeters(layer.Width),
                ["function"] = MaterialLayerFunctionMapping.ToDslFunction((int)layer.Function),
            });
        }
        var value = new Dictionary<string, object?>
        {
            ["name"] = patchWall.WallType.Name,
            ["layers"] = layers,
        };
        // The family and type names are added as parts of the same association value.
        RevitTypeParts.Add(value, patchWall.WallType.FamilyName, patchWall.WallType.Name);
        sink.Add(new(key, "family_type", value, patchWall.Id.Value));
    }

    /// <summary>
    /// The default source tries the instance's reference-level parameter first, then the level from
    /// point placement.
    /// </summary>
    private static Level? ResolveReverseLevel(FamilyInstance familyInstance, ReverseLevelSource source) =>
        source switch
        {
            ReverseLevelSource.BaseLevelParam => LevelFromParam(familyInstance, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM),
            ReverseLevelSource.TopLevelParam => LevelFromParam(familyInstance, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM),
            ReverseLevelSource.InstanceLevel => InstanceLevel(familyInstance),
            _ => LevelFromParam(familyInstance, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)
                ?? InstanceLevel(familyInstance),
        };

    private static Level? InstanceLevel(FamilyInstance familyInstance) =>
        RevitPointPlacement.LevelOf(familyInstance);

    private void ReadCoveringFields(FamilyInstance familyInstance, string key, List<ChangedField> sink)
    {
        if (!IsFennoRaCovering(familyInstance)) return;
        // A covering's host_id is posted only when its host is a Wall with a server key.
        Document? document = _activeDocument ?? _doc();
        if (document is not null && familyInstance.Host is Wall host
            && ResolveKey(document, host.Id.Value) is { } hostKey)
            sink.Add(new(key, "host_id", hostKey));
    }

    private void ReadWallFoundationFields(WallFoundation wallFoundation, string key, List<ChangedField> sink)
    {
        Document? document = _activeDocument ?? _doc();
        string? wallKey = null;
        ElementId wallId = wallFoundation.WallId;
        // wall_id is posted only when the foundation names a wall and that wall is bound.
        if (document is not null && wallId != ElementId.InvalidElementId)
        {
            wallKey = ResolveKey(document, wallId.Value);
            if (wallKey is not null)
                sink.Add(new(key, "wall_id", wallKey));
        }
        string? typeName = null;
        double? width = null;
        double? depth = null;
        if (wallFoundation.Document.GetElement(wallFoundation.GetTypeId()) is WallFoundationType type)
        {
            typeName = type.Name;
            width = LengthParamMeters(type, BuiltInParameter.STRUCTURAL_FOUNDATION_WIDTH);
            depth = LengthParamMeters(type, BuiltInParameter.STRUCTURAL_FOUNDATION_THICKNESS);
            Dictionary<string, object?> association = FootingTypeAssociation.Build(typeName, type.FamilyName, width, depth);
            // Width and depth are posted only when positive; a null value compares false and is
            // skipped.
            if (width > 0)
                sink.Add(new(key, "width", width.Value));
            if (depth > 0)
                sink.Add(new(key, "depth", depth.Value));
            // family_type is posted whenever the foundation type resolves, even when width and
            // depth are not.
            sink.Add(new(key, "family_type", association));
        }
        _log.Debug("[reverse] wall foundation ElementId={Id} wall_id={Host} type={Type} width={Width} depth={Depth}",
            wallFoundation.Id.Value, wallKey ?? "(unresolved)", typeName ?? "(none)", width, depth);
    }

    private void ReadDoorFields(FamilyInstance door, string key, List<ChangedField> sink)
    {
        // The origin is posted first; the operation plan then decides the flip fields and the
        // operation and panel count used in the type.
        AddLevelRelativeOrigin(sink, key, door);
        DoorReverseReadPlan plan = ReadDoorOperation(door, out string nativeScope);
        if (plan.HandFlipped is { } handFlipped)
            sink.Add(new(key, "hand_flipped", handFlipped));
        if (plan.FacingFlipped is { } facingFlipped)
            sink.Add(new(key, "facing_flipped", facingFlipped));
        AddOpeningType(sink, key, door, plan.Operation, plan.PanelCount, kind: ReadDoorKind(door));
        sink.AddRange(ReverseTranslator.OpeningChangedFields(key, OpeningMark.Read(door)));
        // The door's level comes from its own LevelId, or from its host wall's level when that
        // fails.
        AddLevelRef(sink, key, "level", OpeningLevelOf(door));
        AddDoorExitRoleField(sink, key, door);
        LogDoorOperation(door, plan, nativeScope);
    }

    private static void AddDoorExitRoleField(List<ChangedField> sink, string key, FamilyInstance door)
    {
        string? exitRole = RevitOpeningCreator.ReadExitRole(door);
        if (exitRole is not null)
            sink.Add(new(key, "exit_role", exitRole));
    }

    internal IInapplicableIntentSink? Findings => _findings;

    private Curve? FramingDesignCurve(FamilyInstance familyInstance, Location location, string key)
    {
        // A non-curve placement has no design curve. Non-framing elements use their location curve
        // as it is.
        if (location is not LocationCurve locationCurve) return null;
        if (CategoryOf(familyInstance) != BuiltInCategory.OST_StructuralFraming)
            return locationCurve.Curve;
        string sourceName = _ledger.IdentityForElement(familyInstance.Id.Value)?.SourceName ?? key;
        // Framing is read along its design axis, and any centroid offset found is reported as a
        // finding under the binding's source name.
        Curve designCurve = RevitFramingAxis.DesignCurveOf(familyInstance, locationCurve.Curve,
            out FramingCentroidOffset offset);
        RevitFramingAxis.Report(offset, sourceName, _findings);
        return designCurve;
    }

    private void ReadMepCurveFields(MEPCurve run, string key, List<ChangedField> sink)
    {
        // A run kind the design does not model produces no fields, only a verbose log entry.
        if (RevitMepCurveCreator.KindOf(run) is not { } runKind)
        {
            _log.Verbose("[reverse] {Type} (id {Id}) is a run the design does not model — emitting no override",
                run.GetType().Name, run.Id.Value);
            return;
        }
        (MepCurveKind kind, ConnectorShape shape) = runKind;
        AddLevelRelativeLine(sink, key, "location_line", (run.Location as LocationCurve)?.Curve,
            run.ReferenceLevel, run.Id.Value);
        AddLevelRef(sink, key, "level", run.ReferenceLevel);
        foreach ((string field, object? value) in RevitMepCurveCreator.SpecFields(run, kind, shape))
            sink.Add(new(key, field, value));

        Document doc = run.Document;
        ElementBindingIdentity? identity = _ledger.IdentityForServerKey(key);
        var accepted = (identity is null ? null : _lastWritten(identity.SourceName)) as CreateMepCurveCommand;
        // A peer name counts only when the ledger resolves it to an element that still exists.
        // Such a peer is mapped to its server key.
        IEnumerable<string> peers = MepNetworkReadback.BuiltPeers(accepted, name =>
            !_ledger.TryResolveSourceName(name, out long id) || doc.GetElement(new ElementId(id)) is null
                ? null
                : ResolveKey(doc, id));
        // The persons system-type check runs only when an accepted command exists.
        bool persons = accepted is not null && RevitMepCurveCreator.SystemTypeIsPersons(doc, run, accepted);
        foreach ((string field, object? value) in RevitMepCurveCreator.NetworkFields(
                     run, id => ResolveKey(doc, id), peers, persons))
            sink.Add(new(key, field, value));
    }

    internal bool WallOpeningFrameNeedsRefresh(ReverseReadBaseline baseline, string documentIdentity, long elementId)
    {
        // A refresh is needed only when the element is bound and has an authored opening frame for
        // the baseline to compare.
        if (_ledger.IdentityForElement(elementId) is { } identity
            && _wallOpeningFrame(identity.SourceName) is { } frame)
            return baseline.WallOpeningFrameNeedsRefresh(documentIdentity, identity.ServerKey, elementId, frame);
        return false;
    }

    private void ReadOpeningFields(Opening opening, string key, List<ChangedField> sink)
    {
        if (opening.Host is Wall)
        {
            // A wall opening is read relative to an authored frame: first from the last command,
            // then from the baseline stamped on the opening.
            ElementBindingIdentity? identity = _ledger.IdentityForServerKey(key);
            WallOpeningReadbackFrame? frame = identity is null ? null : _wallOpeningFrame(identity.SourceName);
            if (frame is null && _readBaseline is not null
                && RevitDocumentKeys.KeyFor(opening.Document, _log) is { } documentKey)
                frame = _readBaseline.WallOpeningFrameForReadback(documentKey, key, opening.Id.Value,
                    FennoRaReverseReadBaselineStamp.Read(opening));
            // Only a rectangular boundary given by two corner points can be read against the
            // frame. Any other shape logs a warning and posts nothing.
            if (frame is { } authored && opening.IsRectBoundary && opening.BoundaryRect is { Count: 2 } rect)
            {
                XYZ first = rect[0];
                XYZ second = rect[1];
                sink.Add(WallOpeningReadback.Read(key,
                    new PointXYZ(first.X, first.Y, first.Z),
                    new PointXYZ(second.X, second.Y, second.Z),
                    authored, opening.Id.Value));
                return;
            }
            _log.Warning("[reverse] wall opening {Key} origin is unreadable: no trusted authored datum or rectangular boundary", key);
            return;
        }
        // Non-wall openings take their level from their own LevelId, or from the host's level, and
        // post the boundary as an open polygon.
        Element? level = opening.Document.GetElement(opening.LevelId) ?? HostLevel(opening.Host);
        AddPolygon(sink, key, "profile", opening.BoundaryCurves);
        AddLevelRef(sink, key, "level", level);
    }

    private void AddPlateOffsets(List<ChangedField> sink, string key, RoofBase roof)
    {
        // Plate offsets are read only for a bound roof whose accepted roof command is available,
        // because they are matched to that command's edges.
        if (_ledger.IdentityForServerKey(key) is not { } identity
            || _roofEdges(identity.SourceName) is not { } accepted)
            return;
        IReadOnlyList<RoofEdgePlateOffset>? offsets = RevitRoofCreator.ReadPlateOffsets(roof.Document, roof, accepted);
        if (offsets is not null)
            sink.Add(new(key, "plate_offset_from_base", RoofPlateOffsets.ReverseValue(offsets)));
    }

    private void AddSlopedEdges(List<ChangedField> sink, string key, RoofBase roof)
    {
        if (_ledger.IdentityForServerKey(key) is not { } identity
            || _roofEdges(identity.SourceName) is not { } accepted)
            return;
        // A null result from the roof reader posts no rise_run field, keeping the design's slopes.
        IReadOnlyList<RoofSlopedEdge>? edges = RevitRoofCreator.ReadSlopedEdges(roof.Document, roof, accepted);
        if (edges is not null)
            sink.Add(new(key, "rise_run", RoofSlopedEdges.ReverseValue(edges)));
    }

    private IReadOnlyList<ChangedField> ReadRailingTypeDependents(Document document, RailingType type)
    {
        var sink = new List<ChangedField>();
        // Only unhosted railings of exactly this type are re-read; hosted railings follow their
        // host instead.
        foreach (Railing railing in type.GetDependentElements(null)
                     .Select(id => document.GetElement(id))
                     .OfType<Railing>()
                     .Where(railing => !railing.HasHost && railing.GetTypeId() == type.Id))
        {
            string? key = ResolveKey(document, railing.Id.Value);
            if (key is not null)
                ReadRailingFields(railing, key, sink);
        }
        return sink;
    }

    private void ReadRailingFields(Railing railing, string key, List<ChangedField> sink)
    {
        if (railing.Document.GetElement(railing.GetTypeId()) is RailingType type)
            sink.Add(new(key, "family_type",
                RailingReadback.TypeAssociation(type.Name, type.FamilyName, type.Category?.Name ?? "")));
        // Height is posted only when it is finite and positive.
        if (RevitRailingGeometry.ReadHeightMeters(railing) is { } height && double.IsFinite(height) && height > 0)
            sink.Add(new(key, "height", height));
        Level? level = railing.Document.GetElement(railing.LevelId) as Level;
        AddLevelRef(sink, key, "base_level", level);
        Parameter? offset = railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET);
        // The offset is used only when it is a double with a value; otherwise null is passed.
        double? offsetMeters = offset is null || offset.StorageType != StorageType.Double || !offset.HasValue
            ? null
            : ToMeters(offset.AsDouble());
        double? levelMeters = level is not null
            ? ToMeters(RevitLevelElevation.ProjectFeet(level))
            : null;
        // base_offset needs the authored path frame, and the readback may still decline to give a
        // value.
        if (RailingFrameOf(key) is { } frame
            && RailingReadback.BaseOffsetMeters(frame, offsetMeters, levelMeters) is { } baseOffset)
            sink.Add(new(key, "base_offset", baseOffset));
    }

    private void ReadRailingPath(Railing railing, string key, List<ChangedField> sink)
    {
        Level? level = railing.Document.GetElement(railing.LevelId) as Level;
        // levelMeters falls back to 0 for arithmetic, while knownLevelMeters stays null so that
        // RelativePathZ can tell when the level is unknown.
        double levelMeters = level is null ? 0 : ToMeters(RevitLevelElevation.ProjectFeet(level));
        double? knownLevelMeters = level is not null ? levelMeters : null;
        if (RailingFrameOf(key) is not { } frame
            || RailingReadback.RelativePathZ(frame, knownLevelMeters) is not { } pathZ)
        {
            ReportUnsupportedRailingPath(key, "the authored path baseline is unavailable or climbs above the native flat sketch");
            return;
        }
        IReadOnlyList<RailingSegment>? segments = RevitRailingCreator.PathSegmentsOf(railing);
        IList<Curve> path = railing.GetPath();
        // An all-line path is posted from the native segment points. A single line becomes a
        // level-relative line; for example a level at 3.0 m with pathZ 0.9 gives endpoints at z
        // 3.9 against level 3.0.
        if (path.Count > 0 && path.All(curve => curve is Line) && segments is not null)
        {
            IReadOnlyList<PointXYZ> points = RailingPath.PointsOf(segments);
            // Several lines are posted as a point list whose z is the relative path height for
            // every point.
            Dictionary<string, object?> value = path.Count != 1
                ? new Dictionary<string, object?>
                {
                    ["points"] = points.Select(point => new Dictionary<string, object?>
                    {
                        ["x"] = ToMeters(point.X), ["y"] = ToMeters(point.Y), ["z"] = pathZ,
                    }).ToArray(),
                }
                : ReverseTranslator.LevelRelativeLineValue(
                    ToMeters(points[0].X), ToMeters(points[0].Y), levelMeters + pathZ,
                    ToMeters(points[^1].X), ToMeters(points[^1].Y), levelMeters + pathZ,
                    levelMeters);
            sink.Add(new(key, "path", value));
            return;
        }
        var arcs = new List<ReverseArcAxis>();
        foreach (Curve curve in path)
        {
            // Any curve that is not an arc, or an arc the axis reader refuses, keeps the whole
            // native path.
            if (curve is not Arc arc
                || RevitLocationCurveReader.ReadArcAxis(arc, levelMeters - pathZ) is not { } axis)
            {
                ReportUnsupportedRailingPath(key);
                return;
            }
            arcs.Add(axis);
        }
        // The arcs must combine into one curve value; otherwise the path is reported as
        // inexpressible.
        if (RailingReversePath.CombineArcs(arcs) is { } combined)
        {
            sink.Add(new(key, "path", combined.ToCurveFieldValue()));
            return;
        }
        ReportUnsupportedRailingPath(key);
    }

    private RailingPathFrame? RailingFrameOf(string key) =>
        _ledger.IdentityForServerKey(key) is { } identity
            ? _railingPathFrame(identity.SourceName)
            : null;

    private void ReportUnsupportedRailingPath(string key, string reason = "the native path mixes curves or circles")
    {
        _log.Warning("[reverse] railing {Name} path is kept: {Reason}", key, reason);
        // A railing path that is kept is reported as a high-severity inapplicable intent, with
        // guidance on the path shapes the design can hold.
        _findings?.Report(new InapplicableIntent(key, "path", "the human-edited native path",
            "kept in Revit; not expressible as one DSL path",
            reason + ". Keep the current design baseline and use one circular arc, co-circular arcs, or straight segments.",
            "high", null, null, null));
    }

    internal static DoorReverseReadPlan ReadDoorOperation(FamilyInstance door, out string nativeScope)
    {
        string? nativeText = null;
        string? readFailure = null;
        // Any exception while reading the native operation text is caught. The scope becomes
        // "threw" and the message is passed to the plan as a read failure.
        try
        {
            nativeText = NativeOperationText(door, out nativeScope);
        }
        catch (Exception exception)
        {
            nativeScope = "threw";
            readFailure = exception.Message;
        }
        // The plan weighs the native text, the stamped operation, the stamped panel count and the
        // flip abilities and states together.
        return DoorReverseRead.Plan(nativeText,
            door.LookupParameter("FennoRa_DoorOperation")?.AsString(),
            StampedPanelCount(door),
            door.CanFlipHand, door.HandFlipped, door.CanFlipFacing, door.FacingFlipped,
            readFailure);
    }

    internal static string? ReadDoorKind(FamilyInstance door) =>
        DoorKinds.StatedByLiveDoor(
            RevitFamilyParams.IfcPredefinedTypeText(door.Symbol, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE),
            RevitFamilyParams.IfcPredefinedTypeText(door, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE),
            door.Symbol?.FamilyName,
            door.Symbol?.Name);

    private static string? NativeOperationText(FamilyInstance door, out string nativeScope)
    {
        // The instance parameter is preferred over the type parameter, and either one counts only
        // when it stores a string.
        Parameter? instanceParameter = door.GetParameter(ParameterTypeId.DoorOperationType);
        Parameter? typeParameter = door.Symbol?.GetParameter(ParameterTypeId.DoorOperationType);
        if (instanceParameter is not null && instanceParameter.StorageType == StorageType.String)
        {
            nativeScope = "instance";
            return instanceParameter.AsString();
        }
        if (typeParameter is not null && typeParameter.StorageType == StorageType.String)
        {
            nativeScope = "type";
            return typeParameter.AsString();
        }
        // "absent" means neither parameter exists; "non-text" means at least one exists but
        // neither stores a string.
        nativeScope = instanceParameter is null && typeParameter is null ? "absent" : "non-text";
        return null;
    }

    private static int? StampedPanelCount(FamilyInstance door)
    {
        Parameter? panelCount = door.LookupParameter("FennoRa_DoorPanelCount");
        // The stamp counts only when it is an integer parameter with a value.
        if (panelCount is null || !panelCount.HasValue || panelCount.StorageType != StorageType.Integer)
            return null;
        return panelCount.AsInteger();
    }

    private void LogDoorOperation(FamilyInstance door, DoorReverseReadPlan plan, string nativeScope)
    {
        // A fault means no operation override is posted; the warning text says whether the
        // arrangement is recognised but unmodelled or not a valid token.
        if (plan.Fault != DoorOperationFault.None)
            _log.Warning("[reverse] door ElementId={Id} {Channel} states \"{Text}\" — {Explanation}. No operation override emitted; the design's own mechanism stands.",
                door.Id.Value, plan.Channel, plan.FaultText,
                plan.Fault == DoorOperationFault.Unmodeled
                    ? "a door arrangement FennoRa recognizes but has no field for (a swinging leaf beside a fixed panel, or a pair swinging opposite ways)"
                    : "not a door mechanism nor a valid IfcDoorTypeOperationEnum token; Revit's own IFC export would reject it too");
        if (plan.PanelCountConflict is { } conflict)
            _log.Warning("[reverse] door ElementId={Id} states two leaf counts that cannot both be true — {Conflict}. No panel_count override emitted; the design's own count stands until one channel is corrected.",
                door.Id.Value, conflict);
        if (plan.HandedOperationOnARigidFamily)
            _log.Warning("[reverse] door ElementId={Id} is a {Operation} door on a family that can flip neither hand nor facing — Revit cannot state this door's orientation, so the design's hand_flipped/facing_flipped are unrealized in the document. Re-type the door to a family with flip controls, or change the design's mechanism to match the family.",
                door.Id.Value, plan.Operation);
        _log.Verbose("[reverse] door ElementId={Id} operation={Operation} panel_count={PanelCount} channel={Channel} native_scope={Scope} hand_flipped={Hand} facing_flipped={Facing}",
            door.Id.Value, plan.Operation ?? "(none)", plan.PanelCount, plan.Channel, nativeScope,
            plan.HandFlipped, plan.FacingFlipped);
    }

    private void ReadWindowFields(FamilyInstance window, string key, List<ChangedField> sink)
    {
        // Roof-hosted windows use a plan placement instead of a sill-relative origin.
        if (window.Host is RoofBase)
        {
            ReadRoofHostedWindowFields(window, key, sink);
            return;
        }
        Parameter? sill = window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        // A missing sill parameter gives 0 for the origin calculation, but then no sill_height
        // field is posted.
        double sillMeters = sill is null ? 0 : ToMeters(sill.AsDouble());
        AddLevelRelativeOrigin(sink, key, window, sillMeters);
        if (sill is not null)
            sink.Add(new(key, "sill_height", sillMeters));
        // hand_flipped comes from a measurement that takes into account whether the family can
        // flip its hand at all.
        bool? handFlipped = OpeningFlipRead.Measured(window.CanFlipHand, window.HandFlipped);
        if (handFlipped is { } hand)
            sink.Add(new(key, "hand_flipped", hand));
        AddOpeningType(sink, key, window, windowLayout: StampedWindowLayout(window));
        sink.AddRange(ReverseTranslator.OpeningChangedFields(key, OpeningMark.Read(window)));
        AddLevelRef(sink, key, "level", OpeningLevelOf(window));
        Parameter? fallProtectionParameter = window.LookupParameter("FennoRa_WindowFallProtection");
        // A string fall-protection parameter always posts a field. When its text parses to
        // nothing, an explicit JSON null is posted so the design's value is cleared, not kept.
        if (fallProtectionParameter is not null && fallProtectionParameter.StorageType == StorageType.String)
        {
            string? fallProtection = OpeningStampRead.FallProtection(fallProtectionParameter.AsString());
            sink.Add(new(key, "fall_protection", fallProtection is not null
                ? fallProtection
                : (object)JsonSerializer.SerializeToElement<object?>(null)));
        }
        _log.Verbose("[reverse] window ElementId={Id} hand_flipped={Hand} (can_flip_hand={CanFlip})",
            window.Id.Value,
            handFlipped?.ToString() ?? "(not applicable: the family cannot flip its hand)",
            window.CanFlipHand);
    }

    private static void ReadRoofHostedWindowFields(FamilyInstance window, string key, List<ChangedField> sink)
    {
        if (window.Location is LocationPoint location)
        {
            XYZ hand = window.HandOrientation;
            // The placement is read from the plan point in metres and the hand orientation's X and
            // Y. The flipped state counts only when the family can flip its hand.
            foreach (KeyValuePair<string, object?> entry in RoofHostedWindowPlacement.ReverseFields(
                         ToMeters(location.Point.X), ToMeters(location.Point.Y), hand.X, hand.Y,
                         window.CanFlipHand && window.HandFlipped))
                sink.Add(new(key, entry.Key, entry.Value));
        }
        if (OpeningFlipRead.Measured(window.CanFlipHand, window.HandFlipped) is { } handFlipped)
            sink.Add(new(key, "hand_flipped", handFlipped));
        AddOpeningType(sink, key, window, windowLayout: StampedWindowLayout(window));
        sink.AddRange(ReverseTranslator.OpeningChangedFields(key, OpeningMark.Read(window)));
        AddLevelRef(sink, key, "level", OpeningLevelOf(window));
    }

    private static void AddLevelRelativeOrigin(List<ChangedField> sink, string key, FamilyInstance instance,
        double sillMeters = 0)
    {
        PointXYZ? point;
        // An instance that fills a curtain-grid cell of a wall takes its point from the cell;
        // others use their location point, and curve-placed instances post no origin.
        if (RevitCurtainGridCells.FillsACell(instance) && instance.Host is Wall host)
            point = RevitCurtainGridCells.DoorPointOf(instance.Document, instance, host);
        else
            point = instance.Location is LocationPoint location
                ? new PointXYZ(location.Point.X, location.Point.Y, location.Point.Z)
                : null;
        if (point is not { } origin || OpeningLevelOf(instance) is not { } level) return;
        // The point and the level elevation are converted to metres, and the sill height is passed
        // with them so the origin value can account for it.
        sink.Add(new(key, "origin", ReverseTranslator.OpeningOriginValue(
            ToMeters(origin.X), ToMeters(origin.Y), ToMeters(origin.Z),
            ToMeters(RevitLevelElevation.ProjectFeet(level)), sillMeters)));
    }

    internal static Level? OpeningLevelOf(FamilyInstance opening)
    {
        // An opening with no level of its own falls back to its host wall's level. Any other host
        // gives null.
        if (opening.Document.GetElement(opening.LevelId) is Level level) return level;
        if (opening.Host is not Wall host) return null;
        return opening.Document.GetElement(host.LevelId) as Level;
    }

    private static void AddOpeningType(List<ChangedField> sink, string key, FamilyInstance opening,
        string? operation = null, int? panelCount = null,
        (string Partitioning, IReadOnlyList<string> PanelOperations)? windowLayout = null,
        string? kind = null)
    {
        // An opening without a symbol posts no family_type.
        if (opening.Symbol is not { } symbol) return;
        Dictionary<string, object?> value = OpeningTypeAssociation.Build(
            RevitMintedTypeStamp.AuthoredTypeName(symbol),
            RevitFamilyParams.OpeningDimensionMeters(opening, SymbolDimension.Width),
            RevitFamilyParams.OpeningDimensionMeters(opening, SymbolDimension.Height),
            operation, panelCount, windowLayout, kind);
        sink.Add(new(key, "family_type", value));
    }

    private static (string Partitioning, IReadOnlyList<string> PanelOperations)? StampedWindowLayout(FamilyInstance window)
    {
        // A layout needs the partitioning stamp and all three panel-operation stamps as strings.
        // Any missing or non-string stamp returns null.
        Parameter? partitioning = window.LookupParameter("FennoRa_WindowPartitioning");
        if (partitioning is null || partitioning.StorageType != StorageType.String) return null;
        var operations = new List<string>();
        for (int panel = 0; panel < 3; panel++)
        {
            Parameter? operation = window.LookupParameter(OpeningStampRead.WindowPanelOperationParameter(panel));
            if (operation is null || operation.StorageType != StorageType.String) return null;
            operations.Add(operation.AsString());
        }
        return OpeningStampRead.WindowLayout(partitioning.AsString(), operations);
    }

    private static double? LengthParamMeters(Element element, BuiltInParameter id, int? decimals = null)
    {
        Parameter? parameter = element.get_Parameter(id);
        if (parameter is null || !parameter.HasValue || parameter.StorageType != StorageType.Double)
            return null;
        // When decimals is given, the raw feet are quantised to that many metre places; otherwise
        // they are converted as they are.
        return decimals is { } places
            ? RevitLengthUnits.QuantizeMeters(parameter.AsDouble(), places)
            : ToMeters(parameter.AsDouble());
    }

    internal static ReverseFamilyKind ReverseFamilyKindOf(BuiltInCategory category) =>
        category switch
        {
            BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns => ReverseFamilyKind.Column,
            BuiltInCategory.OST_StructuralFraming => ReverseFamilyKind.Framing,
            BuiltInCategory.OST_StructuralFoundation => ReverseFamilyKind.Foundation,
            BuiltInCategory.OST_SpecialityEquipment => ReverseFamilyKind.SpecialtyEquipment,
            BuiltInCategory.OST_Doors => ReverseFamilyKind.Door,
            BuiltInCategory.OST_Windows => ReverseFamilyKind.Window,
            _ => ReverseFamilyKind.Other,
        };

    internal static BuiltInCategory CategoryOf(Element element)
    {
        // Family instances use the curtain-grid-aware category. Other elements cast their category
        // id to BuiltInCategory, and anything without one is INVALID.
        if (element is FamilyInstance familyInstance)
            return RevitCurtainGridCells.CategoryOf(familyInstance) ?? BuiltInCategory.INVALID;
        return element.Category is { } category
            ? (BuiltInCategory)category.Id.Value
            : BuiltInCategory.INVALID;
    }

    private static void AddLevelRef(List<ChangedField> sink, string key, string field, Element? level)
    {
        // Unnamed levels, and elements that are not levels, post nothing. The reference carries
        // the level's stamp uid when it has one.
        if (level is not Level named || string.IsNullOrEmpty(named.Name)) return;
        sink.Add(new(key, field, LevelReferenceWire.OverrideValue(
            named.Name, FennoRaLevelIdentity.Read(named)?.Uid)));
    }

    private void ReadFieldsForElement(Element element, string key, List<ChangedField> sink, bool restoredByUndoRedo)
    {
        // Grids and stacked-wall members post no pin. Otherwise the element's own pin is used, or
        // the design's pin, and nothing is posted when both are null.
        if (element is not Grid && element is not Wall { IsStackedWallMember: true }
            && (OwnPinOf(element) ?? _designPin(key)) is { } pinned)
            sink.Add(new(key, "pinned", pinned));
        // Phases are read only when phase sync is configured and the element has phases; grids,
        // rooms and stacked-wall members are excluded.
        if (_phaseSync is not null && element.HasPhases() && element is not Grid && element is not Room
            && element is not Wall { IsStackedWallMember: true })
            ReadPhases(element, key, sink);

        switch (element)
        {
            case Wall wall:
            {
                if (IsFennoRaPartialCovering(wall))
                {
                    ReadPartialCoveringFields(wall, key, sink);
                    return;
                }
                // A stacked member stops after the pin and phase reads; its stack carries the wall
                // fields.
                if (wall.IsStackedWallMember) return;
                AddLevelRelativeLine(sink, key, "location_line", (wall.Location as LocationCurve)?.Curve,
                    wall.Document.GetElement(wall.LevelId) as Level, wall.Id.Value);
                AddWallType(sink, key, wall, restoredByUndoRedo);
                if (wall.WallType.Kind != WallKind.Curtain)
                    AddWallJoins(sink, key, wall);
                AddLevelRef(sink, key, "base_level", wall.Document.GetElement(wall.LevelId));
                Parameter? baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (baseOffset is not null && baseOffset.StorageType == StorageType.Double && baseOffset.HasValue)
                    sink.Add(new(key, "base_offset", ToMeters(baseOffset.AsDouble())));
                AddLevelRef(sink, key, "top_level", LevelFromParam(wall, BuiltInParameter.WALL_HEIGHT_TYPE));
                // With no top level, the unconnected height comes from WALL_USER_HEIGHT_PARAM, and
                // the resolver chooses the field name.
                if (LevelFromParam(wall, BuiltInParameter.WALL_HEIGHT_TYPE) is null
                    && WallTopConstraint.Resolve(null, ToMeters(
                        wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0)) is { } top)
                    sink.Add(new(key, top.Field, top.Value));
                AddWallTopOffset(sink, key, wall);
                // Curtain walls stop here, so they never post location_line_reference or flipped.
                if (wall.WallType.Kind == WallKind.Curtain) return;
                Parameter? locationLine = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                if (locationLine is not null && locationLine.StorageType == StorageType.Integer && locationLine.HasValue
                    && WallLocationLineMapping.FromRevitIndex(locationLine.AsInteger()) is { } reference)
                    sink.Add(new(key, "location_line_reference", reference));
                sink.Add(new(key, "flipped", wall.Flipped));
                return;
            }
            case Floor floor:
            {
                FlooringCoveringFrame? coveringFrame = (LastWrittenDesign(key) as CreateFloorCommand)?.CoveringFrame;
                bool covering = coveringFrame is not null || RevitFlooringCovering.IsCarrier(floor);
                // A plain floor, or a covering with an accepted frame, has its boundary read. A
                // covering without a frame reports a finding instead of guessing a local
                // placement.
                if (!covering || coveringFrame is not null)
                {
                    // Only a covering whose boundary was posted is marked clean in the findings.
                    if (AddBoundary(sink, key, "boundary", floor, coveringFrame) && covering)
                        _findings?.ReportClean(_ledger.IdentityForServerKey(key)?.SourceName ?? key, "boundary");
                }
                else
                {
                    _findings?.Report(new InapplicableIntent(
                        _ledger.IdentityForServerKey(key)?.SourceName ?? key,
                        "boundary",
                        "read the native FLOORING boundary",
                        "source placement is unavailable",
                        "Restore the accepted design before reading this floor finish; its local placement must not be guessed.",
                        "high", null, null, null));
                }
                AddLevelRef(sink, key, "level", floor.Document.GetElement(floor.LevelId));
                // The covering flag is passed so a covering reports its source base rather than
                // the raw offset.
                AddHeightAboveLevel(sink, key, "origin.z", floor, covering);
                AddHostType(sink, key, floor, restoredByUndoRedo);
                return;
            }
            case Toposolid toposolid:
                AddBoundary(sink, key, "boundary", toposolid);
                AddLevelRef(sink, key, "level", toposolid.Document.GetElement(toposolid.LevelId));
                AddHostType(sink, key, toposolid, restoredByUndoRedo);
                return;
            case Ceiling ceiling:
                AddBoundary(sink, key, "boundary", ceiling);
                AddLevelRef(sink, key, "level", ceiling.Document.GetElement(ceiling.LevelId));
                AddHostType(sink, key, ceiling, restoredByUndoRedo);
                // A readable height offset is posted and ends the read; an unreadable one logs a
                // warning through Serilog's global logger.
                if (RevitCeilingHeightOffsetReader.ReadMeters(ceiling) is { } heightAboveLevel)
                {
                    sink.Add(new(key, "height_above_level", heightAboveLevel));
                    return;
                }
                Serilog.Log.Logger.Warning("[reverse] ceiling {Name} ({Id}) height offset cannot be read",
                    ceiling.Name, ceiling.Id.Value);
                return;
            case RoofBase roof:
            {
                AddBoundary(sink, key, "boundary", roof);
                // The roof's level comes from ROOF_BASE_LEVEL_PARAM first, then from its LevelId.
                AddLevelRef(sink, key, "level",
                    LevelFromParam(roof, BuiltInParameter.ROOF_BASE_LEVEL_PARAM) ?? roof.Document.GetElement(roof.LevelId));
                AddHostType(sink, key, roof, restoredByUndoRedo);
                AddPlateOffsets(sink, key, roof);
                AddSlopedEdges(sink, key, roof);
                Parameter? roofOffset = roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
                if (roofOffset is not null && roofOffset.StorageType == StorageType.Double && roofOffset.HasValue)
                    sink.Add(new(key, "base_offset", ToMeters(roofOffset.AsDouble())));
                return;
            }
            // Hosted railings fall through to the default case and post no fields here.
            case Railing railing when !railing.HasHost:
                ReadRailingFields(railing, key, sink);
                ReadRailingPath(railing, key, sink);
                return;
            case Room room:
                ReadRoomFields(room, key, sink);
                // The room boundary is posted only when the boundary reader returns vertices.
                if (RevitRoomBoundary.Read(room) is { } boundary)
                    sink.Add(new(key, "boundary", new Dictionary<string, object?> { ["vertices"] = boundary }));
                return;
            case FamilyInstance familyInstance:
                ReadFamilyInstance(familyInstance, key, sink);
                return;
            case MEPCurve run:
                ReadMepCurveFields(run, key, sink);
                return;
            case DirectShape shape:
                ReadDirectShape(shape, key, sink);
                return;
            case Opening opening:
                ReadOpeningFields(opening, key, sink);
                return;
            case Grid grid:
                // A grid posts its line and its bottom and top elevations only when its axis reads
                // back.
                if (RevitGridCreator.TryReadGridAxis(grid, out GridAxisReadback axis))
                {
                    sink.Add(new(key, "line", axis.ToLineFieldValue()));
                    sink.Add(new(key, "bottom_elevation", axis.BottomElevationMeters));
                    sink.Add(new(key, "top_elevation", axis.TopElevationMeters));
                }
                return;
            // Only curve elements in the room-separation category are read as separators.
            case CurveElement curveElement when CategoryOf(curveElement) == BuiltInCategory.OST_RoomSeparationLines:
                AddRoomSeparatorLine(sink, key, curveElement);
                return;
            case WallFoundation wallFoundation:
                ReadWallFoundationFields(wallFoundation, key, sink);
                return;
            default:
                _log.Verbose("[reverse] {Type} (id {Id}) has no reverse field reader — emitting no override",
                    element.GetType().Name, element.Id.Value);
                return;
        }
    }

    /// <summary>
    /// A placement plan is chosen from the category, the covering stamp and the bound kind. Family
    /// and elevator bindings throw when their placement or level is unreadable.
    /// </summary>
    private void ReadFamilyInstance(FamilyInstance familyInstance, string key, List<ChangedField> sink)
    {
        BuiltInCategory category = CategoryOf(familyInstance);
        bool covering = IsFennoRaCovering(familyInstance);
        ReverseFamilyKind familyKind = ReverseFamilyKindOf(category);
        string? boundKind = _ledger.IdentityForElement(familyInstance.Id.Value) is { } identity
            ? _boundKind(identity.SourceName)
            : null;
        FamilyReverseFieldPlan plan = FamilyReversePlacement.Plan(familyKind, covering, boundKind);
        // A "family" binding may be placed by a curve instead of a point; such instances post no
        // rotation.
        bool placedByCurve = boundKind == "family"
            && familyInstance.Location is LocationCurve { Curve: not null };
        if ((boundKind == "elevator" && familyInstance.Location is not LocationPoint)
            || (boundKind == "family" && familyInstance.Location is not LocationPoint && !placedByCurve))
            throw new InvalidOperationException($"Logical {boundKind} '{key}' has no readable point placement.");
        // Doors and windows take the opening path and skip the generic placement, level references
        // and rotation.
        if (plan.ZFrame == ReverseZFrame.Opening)
        {
            if (familyKind == ReverseFamilyKind.Door)
                ReadDoorFields(familyInstance, key, sink);
            else
                ReadWindowFields(familyInstance, key, sink);
            return;
        }
        Location location = familyInstance.Location;
        // The first level reference in the plan supplies the level for the placement's z.
        Level? level = plan.LevelRefs.Count > 0
            ? ResolveReverseLevel(familyInstance, plan.LevelRefs[0].Source)
            : null;
        if ((boundKind == "family" || boundKind == "elevator") && level is null)
            throw new InvalidOperationException($"Logical {boundKind} '{key}' has no readable native level.");
        switch (plan.ZFrame)
        {
            case ReverseZFrame.Verbatim:
                AddPointVerbatim(sink, key, plan.PlacementField, location);
                break;
            case ReverseZFrame.LevelRelativeLine:
                AddLevelRelativeLine(sink, key, plan.PlacementField,
                    FramingDesignCurve(familyInstance, location, key), level, familyInstance.Id.Value);
                break;
            case ReverseZFrame.LevelRelativePoint:
                AddLevelRelativePoint(sink, key, plan.PlacementField, location, level);
                break;
        }
        foreach (ReverseLevelRef reference in plan.LevelRefs)
            AddLevelRef(sink, key, reference.Field, ResolveReverseLevel(familyInstance, reference.Source));
        // Family bindings must yield a plan rotation or the read throws; other kinds use the point
        // location's rotation.
        if (plan.EmitRotation && !placedByCurve)
        {
            if (boundKind == "family")
            {
                double rotation = RevitFamilyPlanRotation.Read(familyInstance)
                    ?? throw new InvalidOperationException($"Logical {boundKind} '{key}' has no readable plan rotation.");
                sink.Add(new(key, "rotation", ReverseTranslator.RotationZValue(rotation)));
            }
            else
            {
                AddRotationZ(sink, key, "rotation", location);
            }
        }
        if (boundKind == "family")
        {
            sink.Add(new(key, "mirrored", familyInstance.Mirrored));
            // A family not hosted by a wall or ceiling posts an empty host_id, clearing any host.
            // A wall or ceiling host that is unbound posts nothing.
            if (familyInstance.Host is not (Wall or Ceiling))
                sink.Add(new(key, "host_id", ""));
            else if (ResolveKey(familyInstance.Document, familyInstance.Host.Id.Value) is { } hostKey)
                sink.Add(new(key, "host_id", hostKey));
        }
        if (plan.EmitCoveringFields)
            ReadCoveringFields(familyInstance, key, sink);
        if (plan.EmitStructuralDimensions)
            ReadStructuralCrossSectionFields(familyInstance, key, sink);
    }

    private void ReadStructuralCrossSectionFields(FamilyInstance familyInstance, string key, List<ChangedField> sink)
    {
        // Cross-section fields need a symbol. I-section symbols minted by the add-in use their own
        // reader.
        if (familyInstance.Symbol is not { } symbol) return;
        bool minted = RevitMintedTypeStamp.IsMintedByFennoRa(symbol);
        if (minted && SymbolTypeMint.HasISection(symbol.Name))
        {
            ReadISectionFields(symbol, key, sink);
            return;
        }
        // Only the dimensions encoded in the symbol name are read back; the others pass null.
        MintedDimensions encoded = SymbolTypeMint.EncodedDimensions(symbol.Name);
        double? width = encoded.HasWidth ? FirstPositiveMeters(symbol, SymbolDimension.Width) : null;
        double? height = encoded.HasHeight ? FirstPositiveMeters(symbol, SymbolDimension.Height) : null;
        // For a minted symbol, a missing encoded dimension is logged as a warning, but the fields
        // are still built with null for it.
        if (minted)
        {
            if (encoded.HasWidth && width is null)
                _log.Warning("[reverse] structural symbol {Name} was minted with a width but no positive width reads back — the mint's own write-verify already proved one existed", symbol.Name);
            if (encoded.HasHeight && height is null)
                _log.Warning("[reverse] structural symbol {Name} was minted with a height but no positive height reads back — the mint's own write-verify already proved one existed", symbol.Name);
        }
        sink.AddRange(ReverseTranslator.StructuralCrossSectionFields(key, minted, width, height));
    }

    private void ReadISectionFields(FamilySymbol symbol, string key, List<ChangedField> sink)
    {
        // An unreadable I-section gives an empty list, logs a warning and adds nothing.
        IReadOnlyList<ChangedField> fields = RevitFamilyParams.ISectionOf(symbol)?.ReverseFields(key, true) ?? [];
        if (fields.Count == 0)
            _log.Warning("[reverse] I-section {Name} has unreadable dimensions or unsupported fillets; preserving native geometry", symbol.Name);
        sink.AddRange(fields);
    }

    private void AddRoofGlazing(List<ChangedField> sink, string key, RoofBase roof, CreateRoofCommand? accepted)
    {
        // Footprint roofs have their child elements indexed before glazing is read.
        if (roof is FootPrintRoof footprint)
            RevitRoofGlazing.IndexChildren(footprint);
        if (!RevitRoofGlazing.IsGlazing(roof.RoofType))
        {
            // A roof that is no longer glazing but was accepted with sloped glazing posts empty
            // grid overrides and a wire null for the glazing type, clearing both.
            if (accepted?.SlopedGlazing is not null)
            {
                sink.Add(new(key, "grid_overrides", Array.Empty<object>(), roof.Id.Value));
                sink.Add(new(key, "family_type_sloped_glazing", ReverseTranslator.WireNull, roof.Id.Value));
            }
            return;
        }
        // Without accepted glazing faces, the native grid cannot be placed on a canonical
        // roof-face frame and is kept.
        if (accepted is null || accepted.GlazingFaces.Count <= 0)
        {
            ReportUnsupportedRoofGrid(key, "The native glazing has no accepted canonical roof-face frame to qualify its axes and grid.");
            return;
        }
        SlopedGlazingRequest? request = RevitRoofGlazing.ReadForReverse(roof, accepted);
        if (request is null)
        {
            ReportUnsupportedRoofGrid(key, "The native roof has unsupported framing, spacing, panel or join settings.");
            return;
        }
        RoofGlazingGridRead grids = RevitRoofGlazing.ReadGrids(roof, accepted);
        if (grids.Refusal is not null)
        {
            ReportUnsupportedRoofGrid(key, grids.Refusal);
            return;
        }
        // Overrides are built from the matched grid stations against the accepted command, and the
        // roof is then marked clean for grid_overrides.
        sink.Add(new(key, "grid_overrides",
            RoofGlazingReadback.Overrides(grids.Matches.Select(match => match.Stations).ToArray(), accepted),
            roof.Id.Value));
        sink.Add(new(key, "family_type_sloped_glazing", request.ToDslValue(accepted.SlopedGlazing), roof.Id.Value));
        _findings?.ReportClean(key, "grid_overrides");
    }

    private void ReportUnsupportedRoofGrid(string key, string reason)
    {
        _log.Warning("[reverse] roof {Name} grid is kept: {Reason}", key, reason);
        // The kept roof grid is reported as a high-severity finding that needs review.
        _findings?.Report(new InapplicableIntent(key, "grid_overrides", "the native roof curtain grid",
            "native state kept; qualification requires review", reason, "high", null, null, null));
    }

    /// <summary>
    /// Counts the checkpoint entries loaded across all reloads of the glazing evidence.
    /// </summary>
    internal int GlazingEvidenceEntryVisits { get; private set; }

    private void RefuseUnrepresentedGlazingChanges(Element element, string key, IElementCommand? accepted,
        List<ChangedField> fields)
    {
        // The check applies only to a footprint roof with accepted sloped glazing whose glazing
        // type was just read and whose stations still match. It is skipped when carrying Revit's
        // own values.
        if (_carriesRevitsOwnValues
            || element is not FootPrintRoof roof
            || accepted is not CreateRoofCommand { SlopedGlazing: not null } acceptedRoof
            || !fields.Any(field => field.Field == "family_type_sloped_glazing")
            || !RoofGlazingStations.Matches(RevitRoofGlazing.ReadStations(roof, acceptedRoof), acceptedRoof))
            return;
        ReadGlazingCheckpoint(roof.Document);
        // The checkpoint entry must exist for the roof's unique id, be owned and supported, and
        // belong to this same key.
        if (_glazingCheckpoint is not { } checkpoint
            || !_glazingEntries.TryGetValue(roof.UniqueId, out var entry)
            || !entry.Owned || !entry.Supported || entry.ServerKey != key)
            return;
        // The represented glazing counts as changed when the read fields differ from the evidence
        // recorded in the checkpoint.
        bool representedChanged = !RoofGlazingReadback.SameGlazingRead(entry.ReadEvidenceJson, fields);
        RoofGlazingPartQualification qualification = _glazingPartPreservation!.QualifyRoofParts(
            roof, entry, checkpoint.NativeVersions, representedChanged, null);
        // Qualified parts keep all the fields. Otherwise a finding is reported, and grid_overrides
        // is always dropped.
        if (qualification == RoofGlazingPartQualification.Qualified) return;
        ReportUnsupportedRoofGrid(key, qualification == RoofGlazingPartQualification.Unqualified
            ? "Accepted evidence does not qualify every current curtain part and version. Native child geometry stays held for review."
            : "Native protected mullion geometry differs from its accepted state. Represented roof fields are read, while destructive rewriting stays held for review.");
        // The glazing type field is dropped too, but only when the represented glazing did not
        // change.
        fields.RemoveAll(field => field.Field == "grid_overrides"
            || !representedChanged && field.Field == "family_type_sloped_glazing");
    }

    private void ReadGlazingCheckpoint(Document document)
    {
        System.Guid? version = AcceptedCheckpointStorage.NativeVersion(document.ProjectInformation);
        // The evidence is reused while the same valid document and the same native version are
        // seen again.
        if (_glazingEvidenceRead
            && _glazingEvidenceDocument is { IsValidObject: true } previous
            && previous.Equals(document)
            && _glazingEvidenceVersion == version)
            return;
        _glazingEvidenceRead = true;
        _glazingEvidenceDocument = document;
        _glazingEvidenceVersion = version;
        _glazingCheckpoint = AcceptedCheckpointStorage.Read(document);
        _glazingPartPreservation = new RevitNativePreservation(document, false);
        // Entries are loaded only when the checkpoint's document key matches the one required for
        // this document; otherwise the map is emptied.
        _glazingEntries = _glazingCheckpoint?.DocumentKey == RevitAcceptedCheckpointCoordinator.RequiredNativeDocumentKey(document)
            ? _glazingCheckpoint!.Inventory.ToDictionary(entry => entry.NativeUniqueId, StringComparer.Ordinal)
            : new Dictionary<string, NativeCheckpointEntry>();
        GlazingEvidenceEntryVisits += _glazingEntries.Count;
    }
}
