using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// The walls a person added to the model after release that can be recovered into the checkpoint built
/// from the saved state.
///
/// Recovery is bounded: only an isolated straight wall with no design edit of its own, created in the
/// newest phase, standing on an unchanged stamped level with an unchanged wall type, and whose
/// preservation verifies, is recovered. Every other new element keeps its native rejection.
internal static class RevitSavedCheckpointAdditions
{
    /// <summary>
    /// Returns the walls new to the checkpoint that pass every recovery test, or an empty list.
    /// Elements are keyed by unique id, the same key the checkpoint's native versions use.
    /// </summary>
    internal static IReadOnlyList<SavedCheckpointAddition> Read(
        Document document, AcceptedCheckpoint checkpoint, IReadOnlyDictionary<string, Element> elements)
    {
        // When every element is already in the checkpoint, nothing can be an addition, so the
        // story, level and identity indexes are never built.
        if (!elements.Keys.Any(id => !checkpoint.NativeVersions.ContainsKey(id)))
            return Array.Empty<SavedCheckpointAddition>();

        // Stories without a uid are dropped, because a wall's level is matched to its story only
        // through the level stamp's uid.
        var stories = ForwardTranslator.LevelsToProvision(checkpoint.Snapshot)
            .Where(story => !string.IsNullOrEmpty(story.Uid))
            .ToDictionary(story => story.Uid, story => story, StringComparer.Ordinal);
        // Level names are matched without regard to case in the index handed to the reader.
        var levels = elements.Values.OfType<Level>().ToDictionary(level => level.Name, StringComparer.OrdinalIgnoreCase);
        var identities = IndexIdentities(elements.Values);
        var identified = identities.Identified;
        var walls = identities.Walls;

        // One preservation serves every wall in this read.
        var preservation = new RevitNativePreservation(document, false);
        var found = new List<SavedCheckpointAddition>();
        foreach (var (wall, ifc) in walls)
        {
            // An element the checkpoint already holds keeps its verdict.
            if (checkpoint.NativeVersions.ContainsKey(wall.UniqueId)) continue;
            // A GlobalId that is not uniquely this wall's is not recovered.
            if (!identified.TryGetValue(ifc, out var fingerprint) || fingerprint != wall.Id.Value) continue;
            // The wall-only tests run first. The story lookup and the preservation capture in
            // Recover run only for walls that pass them.
            if (!RevitWallRecoveryTopology.IsIsolatedStraight(wall) || !IsUnauthored(wall) || !IsInTheLatestPhase(document, wall)) continue;
            if (!TryStoryOf(document, checkpoint, wall, stories, out var story)) continue;
            // Recover returns null for a wall whose capture or reading fails, and that wall is
            // left out.
            var addition = Recover(document, preservation, wall, ifc, story, levels);
            if (addition is not null) found.Add(addition);
        }
        return found.AsReadOnly();
    }

    // Indexes the GlobalId of every identified, non-type element once, and collects the walls among them
    // together with their GlobalIds.
    private static (Dictionary<string, long> Identified, List<(Wall Wall, string GlobalId)> Walls) IndexIdentities(IEnumerable<Element> elements)
    {
        // Maps each GlobalId to the element id that holds it. The duplicated set tracks GlobalIds
        // seen on more than one element.
        var identified = new Dictionary<string, long>(StringComparer.Ordinal);
        var duplicated = new HashSet<string>(StringComparer.Ordinal);
        var walls = new List<(Wall Wall, string GlobalId)>();
        foreach (var element in elements)
        {
            // Element types take no part, so only instance GlobalIds count toward uniqueness.
            if (element is ElementType || !CarriesIdentity(element)) continue;
            var ifc = RevitIfcExporter.GlobalIdFor(element);
            IfcGuidIndex.AddUnique(identified, duplicated, ifc, element.Id.Value);
            // A wall is collected whether or not its GlobalId proves unique. Uniqueness is only
            // known once every element has been indexed, so Read checks it afterwards.
            if (element is Wall wall) walls.Add((wall, ifc));
        }
        return (identified, walls);
    }

    /// Whether the element carries an identity: every wall does, and any other element only where it holds
    /// a server GUID or an element identity stamp.
    private static bool CarriesIdentity(Element element) =>
        element is Wall
        || !string.IsNullOrEmpty(element.get_Parameter(RevitNativePreservation.ServerGuidParameter)?.AsString())
        || !string.IsNullOrEmpty(FennoRaElementIdentity.Read(element));

    /// Whether the wall carries no design edit of its own: it is unpinned, ungrouped, in no design option,
    /// holds no extensible storage, keeps its offsets and partition unset, and allows joins at both ends.
    private static bool IsUnauthored(Wall wall) =>
        !wall.Pinned
        && wall.GroupId == ElementId.InvalidElementId
        && wall.DesignOption is null
        && wall.GetEntitySchemaGuids().Count == 0
        && wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() == 0d
        && wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() == 0d
        && wall.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsInteger() == 0
        && WallUtils.IsWallJoinAllowedAtEnd(wall, 0)
        && WallUtils.IsWallJoinAllowedAtEnd(wall, 1);

    // A wall created in an earlier phase, or demolished in any, is not one a person added.
    private static bool IsInTheLatestPhase(Document document, Wall wall) =>
        wall.CreatedPhaseId == (RevitCreatorSupport.NewestPhaseOf(document)?.Id ?? ElementId.InvalidElementId)
        && wall.DemolishedPhaseId == ElementId.InvalidElementId;

    /// <summary>
    /// Finds the stored story of the wall's level. The tolerance is 1e-8 on both the level
    /// elevation in meters and the axis end heights in feet.
    /// </summary>
    private static bool TryStoryOf(
        Document document, AcceptedCheckpoint checkpoint, Wall wall,
        IReadOnlyDictionary<string, LevelSpec> stories, out LevelSpec story)
    {
        // TryGetValue may already have set story before a later test fails, so callers must ignore
        // story whenever this returns false.
        story = default;
        // The wall must be a straight line on a stamped level whose uid names a stored story, at that
        // story's elevation, with both ends on the level.
        if (wall.Location is not LocationCurve { Curve: Autodesk.Revit.DB.Line axis } placement
            || document.GetElement(wall.LevelId) is not Level host
            || FennoRaLevelIdentity.Read(host) is not { } stamp
            || !stories.TryGetValue(stamp.Uid, out story)
            || Math.Abs(RevitLevelElevation.ProjectMeters(host) - story.ElevationMeters) > 1e-8
            || Math.Abs(axis.GetEndPoint(0).Z - RevitLevelElevation.ProjectFeet(host)) > 1e-8
            || Math.Abs(axis.GetEndPoint(1).Z - RevitLevelElevation.ProjectFeet(host)) > 1e-8)
            return false;

        // The level and the wall type must be unchanged against the saved state.
        return Unchanged(checkpoint, host) && Unchanged(checkpoint, wall.WallType);
    }

    // One preservation capture of the wall must cover the wall alone and verify before the wall is read.
    private static SavedCheckpointAddition? Recover(
        Document document, RevitNativePreservation preservation, Wall wall, string ifc, LevelSpec story,
        IReadOnlyDictionary<string, Level> levels)
    {
        var observation = preservation.Capture(wall, []);
        // A capture whose scope is not exactly the wall alone, or that does not verify, rejects
        // the wall.
        if (observation.Scope.Count != 1 || !observation.Verify()) return null;

        // A reading without a family type is not recovered.
        var reading = RevitReverseAddReader.TryRead(document, wall, ifc, null, levels, null, null);
        // Only a reading with a family type can be recovered.
        if (reading is null || !reading.Fields.ContainsKey("family_type_structure")) return null;

        // The base level is the stored story rather than the model's own level element.
        var fields = new Dictionary<string, object?>(reading.Fields) { ["base_level"] = story.DslName };
        // The fields are copied, so the reader's own reading keeps its base level. The name
        // carries the GlobalId, as in "Recovered wall [" + GlobalId + "]".
        return new(wall.UniqueId, reading with { Name = "Recovered wall [" + ifc + "]", Fields = fields });
    }

    /// A level or wall type the saved model does not hold is a design edit, whatever Revit calls it now.
    private static bool Unchanged(AcceptedCheckpoint checkpoint, Element element) =>
        checkpoint.NativeVersions.TryGetValue(element.UniqueId, out var version) && version.HasValue
            && version == AcceptedCheckpointStorage.NativeVersion(element);
}
