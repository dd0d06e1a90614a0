/*
 * Decides whether native Revit elements may be deleted automatically by comparing a hash-based
 * evidence profile of each root and its parts against an accepted checkpoint stored in the
 * document. The checkpoint is read lazily, once, into a lookup keyed by UniqueId. Each element's
 * freshness is then judged once and memoized, and the acceptance, adoption and deletion queries
 * all consult that memo before re-reading current evidence. Evidence recorded by
 * SettleDestructiveEvidence becomes a settled state that later matches also accept. Curtain walls
 * and roofs get a fallback match when only their root hash was accepted, provided every grid part,
 * cell, mullion and planned grid line checks out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Runs at most once per instance: the dictionary is assigned empty before reading, so a
    /// missing checkpoint or any failure leaves an empty lookup and later calls return immediately.
    /// A document-key mismatch, an unreadable checkpoint, or a NativeUniqueId repeated across
    /// inventory and pending deletions (ToDictionary throws) is recorded in _destructiveUnavailable
    /// instead of propagating, and freshness checks then treat every element as unfresh.
    /// </summary>
    private void ReadAcceptedDestructiveEvidence()
    {
        if (_acceptedDestructiveEntries is not null) return;
        _acceptedDestructiveEntries = new(StringComparer.Ordinal);
        try
        {
            var accepted = AcceptedCheckpointStorage.Read(_document);
            if (accepted is null) return;
            // Set before the document-key check, so a checkpoint belonging to another document
            // still counts as present even though its entries are discarded.
            _hasAcceptedDestructiveCheckpoint = true;
            if (accepted.DocumentKey != RevitAcceptedCheckpointCoordinator.RequiredNativeDocumentKey(_document))
                throw new InvalidOperationException("The accepted destructive evidence belongs to another native document.");
            _acceptedCheckpoint = accepted;
            _acceptedDestructiveProject = accepted.Snapshot.ProjectId;
            DestructiveEvidenceEntryVisits += accepted.Inventory.Count + accepted.PendingDeletions.Count;
            // Pending deletions share the lookup with the inventory, so a root awaiting deletion
            // is judged against its accepted evidence like any inventoried one.
            _acceptedDestructiveEntries = accepted.Inventory.Concat(accepted.PendingDeletions)
                .ToDictionary(entry => entry.NativeUniqueId, StringComparer.Ordinal);
            // Each accepted evidence is reported to Requalified, whose EvidenceFor may later
            // replace it in AcceptedEvidence.
            foreach (var entry in _acceptedDestructiveEntries.Values)
                Requalified?.Recorded(entry.NativeUniqueId, entry.DestructiveEvidenceJson);
        }
        catch (Exception ex)
        {
            _destructiveUnavailable = $"Accepted destructive evidence is unavailable ({ex.Message}).";
        }
    }

    private void CaptureAcceptedDestructiveFreshness(IEnumerable<Element> elements)
    {
        ReadAcceptedDestructiveEvidence();
        foreach (var element in elements)
        {
            // Only owned and supported accepted entries are captured here; other elements get
            // their freshness captured on their first query.
            if (_acceptedDestructiveEntries.TryGetValue(element.UniqueId, out var entry) && entry.Owned && entry.Supported)
                CaptureDestructiveFreshness(element);
        }
    }

    // Only an affirmative unmodified read can mean "not newly mine". Every ownership, container, or immutable-profile
    // uncertainty also disables automatic deletion.
    private void CaptureDestructiveFreshness(Element element)
    {
        // The first observation wins: once recorded, freshness is never recomputed, so it reflects
        // the element as first seen by this instance, and CarryDestructiveHold can pre-seed false
        // for a replacement.
        if (_destructiveFreshness.ContainsKey(element.UniqueId)) return;
        ReadAcceptedDestructiveEvidence();
        bool fresh = _destructiveUnavailable is null;
        // An element with an accepted entry is fresh only when its accepted evidence still matches
        // current evidence, exactly or through the curtain root-only rule; a glazed footprint roof
        // also needs its roof parts to qualify as RoofGlazingPartQualification.None.
        if (fresh && _acceptedDestructiveEntries.TryGetValue(element.UniqueId, out var acceptedEntry))
        {
            string? accepted = AcceptedEvidence(acceptedEntry), current = null;
            fresh = accepted is not null
                && (current = ReadDestructiveEvidence(element, out _)) is not null
                && (accepted == current || MatchesAcceptedCurtainRootOnlyEvidence(element, acceptedEntry, accepted, current))
                && (element is not FootPrintRoof roof || !RevitRoofGlazing.IsGlazing(roof.RoofType)
                    || _acceptedCheckpoint is not null
                        && QualifyRoofParts(roof, acceptedEntry, _acceptedCheckpoint.NativeVersions, false, current) == RoofGlazingPartQualification.None);
        }
        else if (fresh) fresh = OwnsCreated(element.Id.Value);
        _destructiveFreshness.Add(element.UniqueId, fresh);
    }

    internal string? DestructiveEvidenceForAcceptance(Element element, string projectId, bool requireEnlistedWrite = false)
    {
        // With requireEnlistedWrite, only elements that already have settled evidence can be
        // accepted.
        if (requireEnlistedWrite && !_destructiveSettled.ContainsKey(element.UniqueId)) return null;
        CaptureDestructiveFreshness(element);
        // A different accepted project disqualifies even a fresh element; a null accepted project
        // lets any projectId through.
        if (!_destructiveFreshness[element.UniqueId] || (_acceptedDestructiveProject is not null && _acceptedDestructiveProject != projectId))
        {
            // With Requalified present only its first-warning answer logs; without it every call
            // logs.
            if (Requalified?.WarnsFirst(element.UniqueId) ?? true)
                Log.Warning("Native element {ElementId} retains a destructive-write hold; its accepted native state was changed or unavailable before this operation", element.Id.Value);
            return null;
        }
        var evidence = ReadDestructiveEvidence(element, out string? reason);
        // Null evidence still flows on and is returned, so the caller gets null with only this
        // warning.
        if (evidence is null) Log.Warning("Native element {ElementId} cannot authorize automatic deletion: {Reason}", element.Id.Value, reason);
        // A root that was not created here must still match its accepted or settled evidence.
        if (evidence is not null && !OwnsCreated(element.Id.Value) && _acceptedDestructiveEntries.TryGetValue(element.UniqueId, out var accepted)
            && !MatchesDestructiveEvidence(element, accepted, AcceptedEvidence(accepted), evidence))
        {
            if (Requalified?.WarnsFirst(element.UniqueId) ?? true)
                Log.Warning("Native element {ElementId} changed after its destructive-write observation; its deletion evidence is not refreshed", element.Id.Value);
            return null;
        }
        return evidence;
    }

    // Without accepted evidence for this project or element, adoption captures the current evidence directly.
    internal string? DestructiveEvidenceForAdoption(Element element, string projectId)
    {
        ReadAcceptedDestructiveEvidence();
        // Falls back to the acceptance rules when the checkpoint is unavailable, belongs to
        // another project, or already lists this element; when unavailable, the element is unfresh
        // there and the result is null.
        if (_destructiveUnavailable is not null || _hasAcceptedDestructiveCheckpoint
            && (_acceptedDestructiveProject != projectId || _acceptedDestructiveEntries.ContainsKey(element.UniqueId)))
            return DestructiveEvidenceForAcceptance(element, projectId);

        // Reached only when no accepted checkpoint exists, or it belongs to this project without
        // an entry for this element.
        var evidence = ReadDestructiveEvidence(element, out string? reason);
        if (evidence is null) Log.Warning("Native element {ElementId} cannot establish adopted deletion evidence: {Reason}", element.Id.Value, reason);
        return evidence;
    }

    /// <summary>
    /// Returns null when deletion is allowed, otherwise the reason text of the first check that
    /// fails.
    /// </summary>
    internal string? DestructiveDeletionRefusal(Element element, string sourceName, string? projectId)
    {
        ReadAcceptedDestructiveEvidence();
        if (_destructiveUnavailable is not null) return _destructiveUnavailable;
        // entry is read below only when accepted is non-null, which requires TryGetValue to have
        // filled it.
        NativeCheckpointEntry entry = default!;
        // Accepted evidence applies only to this exact project, an owned entry and the same source
        // name; a null projectId never qualifies.
        string? accepted = projectId is not null && _acceptedDestructiveProject == projectId
            && _acceptedDestructiveEntries.TryGetValue(element.UniqueId, out entry) && entry.Owned
            && entry.SourceName == sourceName ? AcceptedEvidence(entry) : null;
        if (accepted is null) return "Deletion requires qualified accepted evidence for this exact native root and project.";
        CaptureDestructiveFreshness(element);
        if (!_destructiveFreshness[element.UniqueId])
            return "The native root changed before this operation; a later read or automatic write cannot authorize deleting it.";
        var current = ReadDestructiveEvidence(element, out string? reason);
        // reason is non-null whenever ReadDestructiveEvidence returns null.
        if (current is null) return reason!;
        if (!MatchesDestructiveEvidence(element, entry, accepted, current))
            return "Protected native root data differs from its accepted state; deletion requires review.";
        return null;
    }

    /// <summary>
    /// Requalified evidence for the root, when present, takes precedence over the JSON stored in
    /// the checkpoint.
    /// </summary>
    private string? AcceptedEvidence(NativeCheckpointEntry entry)
        => Requalified?.EvidenceFor(entry.NativeUniqueId) ?? entry.DestructiveEvidenceJson;

    /// <summary>
    /// current is non-null at both call sites, so an unsettled root, whose lookup yields null,
    /// never matches through the settled branch.
    /// </summary>
    private bool MatchesDestructiveEvidence(Element element, NativeCheckpointEntry accepted, string expected, string current)
        => current == expected
            || current == _destructiveSettled.GetValueOrDefault(element.UniqueId)
            || MatchesAcceptedCurtainRootOnlyEvidence(element, accepted, expected, current);

    // Record the current evidence of every surviving fresh destructive root in scope as its settled state.
    private void SettleDestructiveEvidence(IEnumerable<long> scope)
    {
        // Elements that are gone, never had freshness captured, are held, or whose evidence cannot
        // be read are skipped; ReadFullCached supplies the reads.
        foreach (long id in scope)
        {
            if (_document.GetElement(new ElementId(id)) is { } element && _destructiveFreshness.TryGetValue(element.UniqueId, out bool fresh) && fresh
                && ReadDestructiveEvidence(element, out _, ReadFullCached) is { } current)
                _destructiveSettled[element.UniqueId] = current;
        }
    }

    // A new dump version changes every element's serialized schemas and must deliberately revise this profile.
    private string? ReadDestructiveEvidence(Element element, out string? reason, Func<Element, string>? read = null)
    {
        // ReadFull is the default reader; SettleDestructiveEvidence passes ReadFullCached instead.
        read ??= ReadFull;
        try
        {
            var state = new Dictionary<string, string>(StringComparer.Ordinal) { [element.UniqueId] = Core.AcceptedCheckpoint.SourceHash(read(element)) };
            // Sorting part ids makes repeated reads add parts in the same order however
            // DestructiveParts yields them, so two serializations can be compared as strings.
            foreach (long id in RevitReplacementProtection.DestructiveParts(_document, element).Order())
            {
                // An unresolvable part throws, so the whole profile becomes unavailable rather
                // than silently omitting it; a repeated part UniqueId also throws from Add.
                var part = _document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException($"its part {id} is unavailable");
                state.Add(part.UniqueId, Core.AcceptedCheckpoint.SourceHash(DestructivePartState(part, read)));
            }
            reason = null;
            // For a root with one part the JSON holds the profile plus a state object with two
            // entries, root UniqueId to its hash and part UniqueId to its hash;
            // TryReadRootOnlyMatch relies on this shape.
            return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["profile"] = DestructiveProfileV1,
                ["state"] = state
            });
        }
        catch (Exception ex)
        {
            // Any failure, from the reader, hashing or part lookup, becomes this reason and a null
            // result.
            reason = $"The native root has no qualified destructive preservation profile ({ex.Message}).";
            return null;
        }
    }

    private void CarryDestructiveHold(string originalUid, Element replacement)
    {
        // A replacement inherits a hold when the original was recorded unfresh or never recorded;
        // only an original recorded fresh leaves the replacement to be judged on its own. Once
        // false is stored, CaptureDestructiveFreshness never re-evaluates the replacement.
        if (_destructiveFreshness.GetValueOrDefault(originalUid)) return;
        _destructiveFreshness[replacement.UniqueId] = false;
    }

    // A curtain root whose own signature is unchanged may still match when its grid-owned parts are exactly
    // their accepted native versions. Residue on any child still fails closed, and every grid cell must be
    // accounted for before a hold can survive.
    private bool MatchesAcceptedCurtainRootOnlyEvidence(Element element, NativeCheckpointEntry accepted, string? expectedJson, string? actualJson)
    {
        // Only curtain walls with a grid and roofs qualify, and only while an accepted checkpoint
        // and expected evidence exist.
        if (element is not (Wall { CurtainGrid: not null } or RoofBase) || _acceptedCheckpoint is null || expectedJson is null)
            return false;
        if (!TryReadRootOnlyMatch(element.UniqueId, expectedJson, actualJson)) return false;
        // Part ids that no longer resolve are dropped here rather than failing.
        var parts = RevitReplacementProtection.CurtainGridPartIds(element).Select(id => _document.GetElement(new ElementId(id)))
            .OfType<Element>().ToArray();
        if (parts.Length == 0) return false;
        // Created lazily and kept on the instance for later checks.
        _replacementProtection ??= new RevitReplacementProtection(_document);
        foreach (var part in parts)
        {
            // Only an exact unchanged native version, without any object-local override or human data,
            // qualifies this child.
            if (_acceptedCheckpoint.NativeVersions.TryGetValue(part.UniqueId, out var partVersion) && partVersion.HasValue)
            {
                // A part absent from NativeVersions or with a null version falls through to the
                // failure below.
                var observed = AcceptedCheckpointStorage.NativeVersion(part);
                if (observed == partVersion && !_replacementProtection.HasOverrides(part)
                    && RevitReplacementProtection.HumanDataOfAPart(part) is null) continue;
            }
            return false;
        }
        var grids = CurtainGridsOf(element);
        if (grids.Length == 0 || !AllGridCellsAccountedFor(grids, parts) || !AllExpectedMullionsPresent(element, grids)) return false;
        return MatchesAcceptedCurtainGridDesign(element, accepted.SourceName, parts);
    }

    /// <summary>
    /// Roofs other than FootPrintRoof and ExtrusionRoof, and walls without a grid, yield an empty
    /// array, which the caller treats as a failed match.
    /// </summary>
    private static CurtainGrid[] CurtainGridsOf(Element element) => element switch
    {
        Wall wall when wall.CurtainGrid is { } grid => [grid],
        FootPrintRoof roof => roof.CurtainGrids.Cast<CurtainGrid>().ToArray(),
        ExtrusionRoof roof => roof.CurtainGrids.Cast<CurtainGrid>().ToArray(),
        _ => []
    };

    // Every cell must be either one of the qualified panels or an owned, supported door whose native
    // version is unchanged since the accepted checkpoint.
    private bool AllGridCellsAccountedFor(CurtainGrid[] grids, Element[] parts)
    {
        var partIds = parts.Select(part => part.Id.Value).ToHashSet();
        foreach (var grid in grids)
        {
            foreach (ElementId cellId in grid.GetPanelIds())
            {
                var cell = _document.GetElement(cellId);
                // A panel cell passes only if it is one of the already-qualified parts, compared
                // by numeric id.
                if (cell is Panel)
                {
                    if (partIds.Contains(cell.Id.Value)) continue;
                    return false;
                }
                // A door cell needs its own owned, supported accepted entry and an unchanged
                // non-null native version; it need not be among the parts.
                if (cell is FamilyInstance door && RevitCurtainGridCells.IsDoor(door)
                    && _acceptedDestructiveEntries.TryGetValue(door.UniqueId, out var entry) && entry.Owned && entry.Supported
                    && _acceptedCheckpoint!.NativeVersions.TryGetValue(door.UniqueId, out var version) && version.HasValue
                    && AcceptedCheckpointStorage.NativeVersion(door) == version)
                    continue;
                // Any other cell, including an id that no longer resolves, fails the whole match.
                return false;
            }
        }
        return true;
    }

    // A host type without mullion slots must report no mullions. A wall without a sketch profile and with a
    // single grid must carry exactly the mullions its type's slots place on its grid lines.
    private bool AllExpectedMullionsPresent(Element element, CurtainGrid[] grids)
    {
        // A host whose type does not resolve to an ElementType fails.
        if (_document.GetElement(element.GetTypeId()) is not ElementType hostType) return false;
        bool north = HasMullionSlot(hostType, MullionSlot.North), south = HasMullionSlot(hostType, MullionSlot.South);
        bool east = HasMullionSlot(hostType, MullionSlot.East), west = HasMullionSlot(hostType, MullionSlot.West);
        bool bottom = HasMullionSlot(hostType, MullionSlot.Bottom), top = HasMullionSlot(hostType, MullionSlot.Top);
        // With no slot set, any mullion on any grid is unexpected.
        if (!(north || south || east || west || bottom || top))
            return grids.All(grid => grid.GetMullionIds().Count == 0);

        // Only a wall without a sketch profile is counted; roofs and sketched walls with slots
        // fail at the end.
        if (element is Wall curvedWall && RevitSketchRewrite.SketchOf(curvedWall) is null)
        {
            if (grids.Length != 1) return false;
            var grid = grids[0];
            var reverts = grid.GetUGridLineIds().Select(_document.GetElement).OfType<CurtainGridLine>().ToArray();
            var segments = grid.GetVGridLineIds().Select(_document.GetElement).OfType<CurtainGridLine>().ToArray();
            // Any U or V line with a removed segment fails before counting.
            if (reverts.Any(RevitReplacementProtection.HasRemovedSegment)
                || segments.Any(RevitReplacementProtection.HasRemovedSegment)) return false;
            int reverted = reverts.Sum(line => line.ExistingSegmentCurves.Size);
            int divided = segments.Sum(line => line.ExistingSegmentCurves.Size);
            // Example: with every slot set, two U lines (reverts) of three segments each and three
            // V lines (segments) of two each give 6 + 6 + 4 + 4 + 3 + 3 = 26; with only bottom and
            // top set it is 3 + 3 = 6.
            int expected = (north ? reverted : 0) + (west ? divided : 0)
                + (south ? segments.Length + 1 : 0) + (east ? segments.Length + 1 : 0)
                + (bottom ? reverts.Length + 1 : 0) + (top ? reverts.Length + 1 : 0);
            // Exact equality is required, so an extra or a missing mullion both fail.
            return grid.GetMullionIds().Count == expected;
        }

        return false;
    }

    private static bool HasMullionSlot(ElementType hostType, MullionSlot slot)
    {
        // A missing parameter, a non-ElementId storage type, or an invalid id means the slot is
        // empty.
        var parameter = hostType.get_Parameter(RevitMullionTypes.SlotParameters[slot]);
        return parameter?.StorageType == StorageType.ElementId
               && parameter.AsElementId() != ElementId.InvalidElementId;
    }

    // Both evidences must carry this profile. The accepted one holds only the root while the current one
    // also holds parts, and the root's hash must be equal in both.
    private static bool TryReadRootOnlyMatch(string rootUid, string expectedJson, string? actualJson)
    {
        try
        {
            // A null actual evidence makes Parse throw, which the catch turns into false, as do a
            // missing property or a non-string value.
            using var expected = System.Text.Json.JsonDocument.Parse(expectedJson);
            using var actual = System.Text.Json.JsonDocument.Parse(actualJson!);
            var left = expected.RootElement;
            var right = actual.RootElement;
            if (!string.Equals(left.GetProperty("profile").GetString(), DestructiveProfileV1, StringComparison.Ordinal)
                || !string.Equals(right.GetProperty("profile").GetString(), DestructiveProfileV1, StringComparison.Ordinal))
                return false;
            var leftStates = left.GetProperty("state");
            var rightStates = right.GetProperty("state");
            // Example: accepted state {root: h} against current {root: h, part: p} passes this
            // count check; a current state holding only the root fails it.
            if (leftStates.EnumerateObject().Count() != 1 || rightStates.EnumerateObject().Count() <= 1) return false;
            return leftStates.TryGetProperty(rootUid, out var leftRoot) && rightStates.TryGetProperty(rootUid, out var rightRoot)
                && string.Equals(leftRoot.GetString(), rightRoot.GetString(), StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }

    // A wall created by an accepted explicit-grid command must match that command's planned grid lines;
    // any other curtain root is checked against its native layout and default panel type.
    private bool MatchesAcceptedCurtainGridDesign(Element element, string sourceName, Element[] parts)
    {
        // Only walls look up an accepted curtain wall command, by source name.
        var command = element is Wall ? FindAcceptedCurtainWallCommand(sourceName) : null;
        if (element is not Wall wall || command is null
            || (!RevitAddin.Core.CurtainWallGeometry.UsesExplicitGrid(command)))
        {
            // Every part must belong to the native layout, and a wall's panels must share its default type.
            var layout = RevitReplacementProtection.CurtainLayoutPartIds(element).ToHashSet();
            // A part outside CurtainLayoutPartIds fails; roofs pass once this holds, while walls
            // also need uniform panel types.
            if (!parts.All(part => layout.Contains(part.Id.Value))) return false;
            return element is not Wall plannedWall || PanelsMatchDefaultType(plannedWall, parts);
        }

        // Explicit-grid walls require every mullion pinned, while grid lines must be unpinned and
        // unlocked with no removed segment.
        if (!PanelsMatchDefaultType(wall, parts)
            || parts.OfType<Mullion>().Any(mullion => !mullion.Pinned)) return false;
        var lines = parts.OfType<CurtainGridLine>().ToArray();
        if (lines.Any(line => line.Pinned || line.Lock || RevitReplacementProtection.HasRemovedSegment(line))) return false;
        // A curved wall is checked by comparing grid stations read from it with the command; a
        // null read fails.
        if (command.LocationCurveIsCurved) return RevitCurtainGridStations.Read(wall)?.Matches(command) == true;
        return StraightExplicitGridMatches(wall, command, lines);
    }

    private static bool PanelsMatchDefaultType(Wall wall, Element[] parts)
    {
        var panels = parts.OfType<Panel>().ToArray();
        // Any pinned panel fails.
        if (panels.Any(panel => panel.Pinned)) return false;
        var defaultType = RevitCurtainGridCells.DefaultPanelTypeId(wall.WallType);
        // With a valid default panel type every panel must have it; without one, panels may share
        // any single type. No panels pass either branch.
        return defaultType != ElementId.InvalidElementId
            ? panels.All(panel => panel.GetTypeId() == defaultType)
            : panels.Select(panel => panel.GetTypeId().Value).Distinct().Count() <= 1;
    }

    private static bool StraightExplicitGridMatches(Wall wall, RevitAddin.Core.CreateCurtainWallCommand command, CurtainGridLine[] lines)
    {
        var plan = RevitAddin.Core.CurtainGridPlan.Plan(command);
        // A plan rejection or a line count differing from the anchor count fails before any
        // geometry is read.
        if (plan.Rejection is not null || lines.Length != plan.Anchors.Count) return false;
        var location = RevitLocationLine.Read(wall);
        // Requires a straight location line and a known bottom elevation; points are built at that
        // elevation.
        if (location is not { Curvature: null } || RevitCurtainGridStations.BottomFeet(wall) is not { } levelFeet)
            return false;
        var start = new XYZ(location.Value.StartFeet.X, location.Value.StartFeet.Y, levelFeet);
        // along is the unit direction from start to end at the level height, so anchor distances
        // run horizontally along the wall.
        var along = (new XYZ(location.Value.EndFeet.X, location.Value.EndFeet.Y, levelFeet)
            - new XYZ(location.Value.StartFeet.X, location.Value.StartFeet.Y, levelFeet)).Normalize();
        // 1/304.8 ft is one millimetre, since a foot is 304.8 mm.
        const double tolerance = 1 / 304.8;
        var matched = new bool[lines.Length];
        foreach (var anchor in plan.Anchors)
        {
            // Example: an anchor at AlongMeters 1.5 and UpMeters 0 maps to start plus about 4.92
            // ft along the wall, at the bottom elevation.
            var point = start + along * RevitAddin.Core.RevitLengthUnits.ToFeet(anchor.AlongMeters)
                + XYZ.BasisZ * RevitAddin.Core.RevitLengthUnits.ToFeet(anchor.UpMeters);
            int index = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (matched[i]) continue;
                var curve = lines[i].FullCurve;
                // A line whose endpoints differ in height by more than the tolerance counts as
                // dividing the length; a level line does not.
                bool dividesLength = Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > tolerance;
                // Each anchor claims the first unclaimed line of the same kind within tolerance of
                // its point.
                if (dividesLength == anchor.DividesLength && curve.Distance(point) <= tolerance)
                {
                    index = i;
                    break;
                }
            }
            // With equal counts and one distinct line per anchor, passing every anchor means every
            // line is claimed.
            if (index < 0) return false;
            matched[index] = true;
        }
        return true;
    }
}
