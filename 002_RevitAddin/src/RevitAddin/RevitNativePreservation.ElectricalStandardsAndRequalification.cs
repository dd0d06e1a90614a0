/*
 * Records newly created levels, snapshots electrical standards before a library load and adopts
 * what the load added, and builds and requalifies masked destructive readings. It also reads the
 * states of multistory stairs, painted faces and plan views that observations freeze and verify.
 * The methods share the tracking sets `_latest`, `_scope`, `_added`, `_modified` and the current
 * `_step`. `ReadElectricalStandards` must run before the load so that `PermitLoadClassifications`
 * has a baseline to diff against afterwards. Destructive readings are JSON with a profile name and
 * a map from UniqueId to a hash of each member's reading.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using RevitAddin.Core;
using Serilog;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitApiException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Accepts a level only when a preservation step is active and the document's write audit saw
    /// this exact id added; otherwise it throws before touching any tracking set.
    /// </summary>
    internal void RecordCreatedLevel(Level level)
    {
        // The audit may be null, and `!= true` treats that null the same as "not added", so the
        // guard still throws.
        var audit = RevitDocumentWriteGuard.CurrentAudit(_document);
        if (_step == null || audit?.WasAdded(level.Id.Value) != true)
            throw new InvalidOperationException("A new level requires observed creation in the current preservation step.");

        var id = level.Id.Value;
        // The level's frozen full reading becomes its latest accepted state, and its UniqueId is
        // kept under its numeric id in `_created`.
        _latest[id] = Freeze(level, ReadFullCached);
        _created[id] = level.UniqueId;
        _scope.Add(id);
        _added.Add(id);
        _step.Added.Add(id);
    }

    /// <summary>
    /// Snapshots the electrical standards before a library load, so that
    /// `PermitLoadClassifications` can tell afterwards which rows the load added.
    /// </summary>
    internal ElectricalStandards ReadElectricalStandards()
    {
        var templates = new Dictionary<long, PanelScheduleTemplateReading>();
        foreach (var template in PanelTemplates())
        {
            try
            {
                // A template whose reading fails is left out of the map, so
                // `PermitLoadClassifications` never finds its old state and never accepts a change
                // to it.
                templates[template.Id.Value] = RevitPanelScheduleTemplateState.Read(template);
            }
            catch (RevitApiException exception)
            {
                Log.Warning(
                    "[family-libraries] panel schedule template {Id} could not be read before a library load; a change to it refuses the pass: {Reason}",
                    template.Id.Value, exception.Message);
            }
        }

        return new ElectricalStandards(
            IdsOf(typeof(ElectricalLoadClassification)),
            IdsOf(typeof(ElectricalDemandFactorDefinition)),
            templates);
    }

    /// <summary>
    /// Accepts the load classifications and demand factors a library load added as this
    /// step's own additions, and every panel schedule template whose change the added
    /// classifications alone explain as an edit of this step.
    /// </summary>
    internal void PermitLoadClassifications(ElectricalStandards before)
    {
        ArgumentNullException.ThrowIfNull(before);

        // New classifications are the current ids minus the baseline; for example, baseline {10,
        // 11} and now {10, 11, 12} gives {12}.
        var added = new HashSet<long>(
            from row in IdsOf(typeof(ElectricalLoadClassification))
            where !before.Classifications.Contains(row)
            select row);
        // With no new classification nothing is adopted, not even new demand factors, and
        // templates are left unexamined.
        if (added.Count == 0) return;

        // New demand factor definitions are adopted alongside the new classifications.
        var adopted = added.Concat(
            from row in IdsOf(typeof(ElectricalDemandFactorDefinition))
            where !before.DemandFactors.Contains(row)
            select row).ToArray();
        _scope.UnionWith(adopted);
        _added.UnionWith(adopted);
        // With no active step, the additions still enter the preservation-wide scope and added
        // sets.
        _step?.Added.UnionWith(adopted);

        foreach (var template in PanelTemplates())
        {
            var id = template.Id.Value;
            var now = RevitPanelScheduleTemplateState.Read(template);
            // A template missing from the baseline, or whose change is not explained by the added
            // classifications alone, is skipped and left to normal checking.
            if (!before.Templates.TryGetValue(id, out var old)
                || !PanelScheduleLoadClassifications.ChangedOnlyByTheLoad(old, now, added))
                continue;
            // A template already recorded with a state other than the one read before the
            // load keeps that recording.
            if (_latest.TryGetValue(id, out var standing) && standing.State != old.State) continue;
            // Records the post-load template state as accepted; the reader recasts the element and
            // takes its `State`, so later reads compare like with like.
            _latest[id] = new ProtectedState(id, template.UniqueId, static element =>
                RevitPanelScheduleTemplateState.Read((PanelScheduleTemplate)element).State,
                now.State, null, null, false);
            _scope.Add(id);
            _modified.Add(id);
            _step?.Modified.Add(id);
        }
    }

    /// <summary>
    /// Collects the numeric ids of all elements of one Revit class into a set for membership tests
    /// against the baseline.
    /// </summary>
    private HashSet<long> IdsOf(Type revitClass)
    {
        using var collector = new FilteredElementCollector(_document);
        return new HashSet<long>(collector.OfClass(revitClass).ToElementIds().Select(id => id.Value));
    }

    /// <summary>
    /// `ToArray` materializes the templates before the `using` disposes the collector.
    /// </summary>
    private PanelScheduleTemplate[] PanelTemplates()
    {
        using var collector = new FilteredElementCollector(_document);
        return collector.OfClass(typeof(PanelScheduleTemplate))
            .Cast<PanelScheduleTemplate>()
            .ToArray();
    }

    /// <summary>
    /// The reading a declared destructive replacement can be held to while its result is not
    /// yet measurable — the fields an insert keeps, the masked host state — or null when there
    /// is no such reading to run behind (see <see cref="RequalifyDestructiveEvidence"/>).
    /// </summary>
    internal string ReadMaskedDestructiveEvidence(Element element)
    {
        // Picks a masked reading by element kind. A hosted family instance gets its
        // insert-placement fields, and a wall with destructive parts gets its full reading minus
        // sketched geometry. Anything else yields null.
        try
        {
            (string, Func<Element, string>)? baseline = element switch
            {
                FamilyInstance => HostOf(element) is { } ? ("insert-placement-masked-v1",
                    (Element part) => Read(part, InsertPlacement, null, null, null)) : null,
                Wall when RevitReplacementProtection.DestructiveParts(_document, element).Any() =>
                    ("host-insert-cuts-masked-v1", WithoutCutGeometry),
                _ => null,
            };
            if (baseline is null) return null;
            var (profile, read) = baseline.Value;
            // The element's own hash goes in first, keyed by UniqueId with ordinal comparison.
            var members = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [element.UniqueId] = AcceptedCheckpoint.SourceHash(read(element)),
            };
            // Parts are visited in ascending id order, and each is read through
            // `DestructivePartState` with the same reader as the element.
            foreach (var id in RevitReplacementProtection.DestructiveParts(_document, element).Order())
            {
                // A part that no longer resolves throws, which the catch below turns into a null
                // reading.
                var part = _document.GetElement(new ElementId(id))
                    ?? throw new InvalidOperationException($"its part {id} is unavailable");
                members.Add(part.UniqueId, AcceptedCheckpoint.SourceHash(DestructivePartState(part, read)));
            }
            // Produces `{"profile": ..., "state": {UniqueId: hash, ...}}`; the profile name tells
            // later comparisons which masking was applied.
            return JsonSerializer.Serialize(
                new Dictionary<string, object> { ["profile"] = profile, ["state"] = members });
        }
        catch (Exception failure) when (failure is InvalidOperationException or RevitApiException)
        {
            // Unreadable elements are logged only at debug level and treated as having no masked
            // reading.
            Log.Debug("Native element {ElementId} has no masked destructive reading: {Reason}",
                element.Id.Value, failure.Message);
            return null;
        }
    }

    /// <summary>
    /// A wall's full reading without its sketched geometry.
    /// </summary>
    private string WithoutCutGeometry(Element wall)
    {
        // Parses the wall's full JSON reading as an object and drops its `sketched` member, so cut
        // geometry from inserts does not affect the hash.
        var node = JsonNode.Parse(ReadFull(wall)).AsObject();
        node.Remove("sketched");
        return node.ToJsonString();
    }

    /// <summary>
    /// Restates a preserved element's own accepted destructive reading as
    /// granted by owed re-derivations (see DestructiveRequalification), or
    /// null when the accepted entry does not grant them or no destructive
    /// reading can be taken now.
    /// </summary>
    internal string RequalifyDestructiveEvidence(Element element,
        DestructiveRequalification owed, string currentRecovery, string currentMasked,
        out string replacing)
    {
        // `replacing` stays null on every path that returns null.
        replacing = null;
        // Called before the condition below, which reads `_destructiveUnavailable` and
        // `_acceptedDestructiveEntries`.
        ReadAcceptedDestructiveEvidence();
        // Requalifies only when all of these hold: destructive evidence is available, an accepted
        // entry exists for this UniqueId, it is owned and supported, `Accepts` passes, and a fresh
        // destructive reading can be taken now.
        if (_destructiveUnavailable == null
            && _acceptedDestructiveEntries.TryGetValue(element.UniqueId, out var entry)
            && entry.Owned && entry.Supported
            && Accepts(entry, owed, currentRecovery, currentMasked)
            && ReadDestructiveEvidence(element, out _) is { } proven)
        {
            // Hands back the previously accepted evidence so the caller can swap it for the new
            // proven reading.
            replacing = entry.DestructiveEvidenceJson;
            _destructiveFreshness[element.UniqueId] = true;
            return proven;
        }
        return null;
    }

    /// <summary>
    /// Because `?:` binds looser than `||`, a re-derived requalification is judged only by the host
    /// check against the masked reading. Otherwise an absorbed edit passes against either the
    /// recovery evidence or the masked evidence.
    /// </summary>
    private static bool Accepts(NativeCheckpointEntry entry, DestructiveRequalification owed,
        string currentRecovery, string currentMasked)
        => owed.ReDerived
            ? AbsorbedEditEvidence.AcceptsReDerivedHost(
                entry.DestructiveEvidenceJson, entry.MaskedDestructiveEvidenceJson, currentMasked)
            : AbsorbedEditEvidence.AcceptsAbsorbedEdit(
                entry.DestructiveEvidenceJson, entry.RecoveryEvidenceJson, currentRecovery, owed.Fields)
            || AbsorbedEditEvidence.AcceptsAbsorbedEdit(
                entry.DestructiveEvidenceJson, entry.MaskedDestructiveEvidenceJson, currentMasked, owed.Fields);

    /// <summary>
    /// Extends a metadata observation with a dependency walk from each root except data storage,
    /// project info and element types. The walked elements join the scope, verification, freezing
    /// and original states.
    /// </summary>
    private Observation WithMetadataDependencies(Observation metadata, Element[] roots)
    {
        var rootIds = roots.Select(element => element.Id.Value).ToHashSet();
        var trees = roots.Where(element =>
            element is not Autodesk.Revit.DB.ExtensibleStorage.DataStorage and not ProjectInfo
                and not ElementType).Select(element => Walk(element, [], null, rootIds)).ToArray();
        // A spec the seed walk reached as a parameter's type is already its own root above; left
        // over here it would have too little attached (no type) to pass the scope's own checks.
        foreach (var tree in trees) foreach (var id in tree.Types.Keys.Where(rootIds.Contains).ToArray()) tree.Types.Remove(id);
        // `DistinctBy` keeps the first state per id, so the metadata observation's own frozen and
        // original states win over those the walk produced.
        return new Observation(metadata.Scope.Concat(trees.SelectMany(tree => tree.Visited)).ToHashSet(),
            () => metadata.Verify() && trees.All(tree => VerifyObserved(tree)),
            () => [.. metadata.Freeze().Concat(trees.SelectMany(tree => FreezeObserved(tree))).DistinctBy(state => state.Id)],
            [.. metadata.Original.Concat(trees.SelectMany(ProtectedStates)).DistinctBy(state => state.Id)],
            trees.SelectMany(tree => tree.Bookkeeping).ToHashSet(), null);
    }

    /// <summary>
    /// Returns null for anything but a multistory stairs group; otherwise builds an anonymous state
    /// of its standard type, connected levels, actual tread depth and member stairs.
    /// </summary>
    private static object MultistoryStairsState(Element element)
    {
        if (element is not MultistoryStairs group) return null;
        var document = group.Document;
        // An id that no longer resolves yields a null UniqueId rather than throwing.
        string UniqueIdOf(ElementId id) => document.GetElement(id)?.UniqueId;
        string[] UniqueIdsOf(IEnumerable<ElementId> ids) => ids.Select(UniqueIdOf).ToArray();
        // Members are sorted by UniqueId with ordinal comparison, so the serialized state does not
        // depend on the order the API returns them.
        return new
        {
            type = UniqueIdOf(group.StandardStairsId),
            levels = UniqueIdsOf(group.GetAllConnectedLevels()),
            actualTreadDepth = group.ActualTreadDepth,
            members = group.GetAllStairsIds()
                .Select(id => document.GetElement(id) as Stairs)
                .Select(stairs => new
                {
                    stairs = stairs.UniqueId,
                    pinned = stairs.Pinned,
                    levels = UniqueIdsOf(group.GetStairsPlacementLevels(stairs)),
                })
                .OrderBy(member => member.stairs, StringComparer.Ordinal)
                .ToArray(),
        };
    }

    private static PaintedFace[] PaintState(Element element)
    {
        // `GetMaterialIds(true)` returns paint materials, so an element with none has no paint
        // state at all.
        var materials = element.GetMaterialIds(true).Select(id => id.Value).ToArray();
        if (materials.Length == 0) return null;
        List<PaintedFace> faces;
        try { faces = PaintedFaces(element); }
        catch (RevitApiException failure) { throw new InvalidOperationException("The element's paint cannot be read: " + failure.Message, failure); }
        return PaintedFaceState.Proven(faces, materials);
    }

    private static List<PaintedFace> PaintedFaces(Element element)
    {
        var document = element.Document;
        List<PaintedFace> painted;
        // The local function writes into `painted`, which is assigned at the line after the
        // geometry read, before any face is visited.
        void Read(Face face)
        {
            if (!document.IsPainted(element.Id, face)) return;
            // A painted face without a reference cannot be recorded by a stable representation, so
            // the whole paint reading fails.
            var reference = face.Reference ?? throw new InvalidOperationException("A painted face has no stable reference.");
            painted.Add(new PaintedFace(
                reference.ConvertToStableRepresentation(document),
                document.GetPaintedMaterial(element.Id, face).Value));
        }
        // `ComputeReferences` is what gives geometry faces their references.
        using var options = new Options { ComputeReferences = true };
        using var geometry = element.get_Geometry(options)
            ?? throw new InvalidOperationException("A painted element has no geometry to read its paint from.");
        painted = [];
        foreach (var face in Solids(geometry).SelectMany(solid =>
            solid.Faces.Cast<Face>()))
        {
            Read(face);
            // Split regions are visited as well, because they carry their own paint.
            if (face.HasRegions)
                foreach (Face region in face.GetRegions()) Read(region);
        }
        return painted;
    }

    /// <summary>
    /// Flattens geometry into solids, recursing into instance geometry and dropping curves, meshes
    /// and other objects.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement geometry) =>
        geometry.SelectMany<GeometryObject, Solid>(item => item switch
        {
            Solid solid => [solid],
            GeometryInstance instance => Solids(instance.GetInstanceGeometry()),
            _ => [],
        });

    /// <summary>
    /// The plan's view range, plane by plane: its level, its offset, whether it follows the
    /// level above or below, and the resulting elevation when the level is a concrete one.
    /// </summary>
    private RevitAddin.Core.PlanRangePlane[] RangePlanes(ViewPlan plan)
    {
        // Yields one entry per `PlanViewPlane` value. Each entry holds the plane's level id, its
        // offset, whether it follows the level above or below, and an absolute elevation only for
        // a real level; for example, elevation 10 with offset 4 gives 14.
        var range = plan.GetViewRange();
        return Enum.GetValues<PlanViewPlane>().Select(plane =>
        {
            var level = range.GetLevelId(plane);
            var offset = range.GetOffset(plane);
            var relation = level == PlanViewRange.LevelAbove ? PlanRangeAwaits.Above
                : level == PlanViewRange.LevelBelow ? PlanRangeAwaits.Below : PlanRangeAwaits.Concrete;
            return new RevitAddin.Core.PlanRangePlane(plane.ToString(), level.Value, offset, relation,
                _document.GetElement(level) is Level concrete ? concrete.Elevation + offset : null);
        }).ToArray();
    }

    /// <summary>
    /// A plan observed whole: it stays as found when its view range is kept relative to the
    /// levels it follows and its state, read against the original range, is unchanged.
    /// </summary>
    private RevitNativePreservation.Observation ProtectedWhole(ViewPlan plan)
    {
        // The range is captured once, when the observation is made. Verification then checks the
        // plan is still the same view, its range still follows the same levels, and its state read
        // against the captured range is unchanged.
        var before = RangePlanes(plan);
        // Freezing reads the plan against its current range, unlike verification.
        var state = Freeze(plan, current => PlanViewState((ViewPlan)current, RangePlanes((ViewPlan)current)));
        return new RevitNativePreservation.Observation(new HashSet<long> { state.Id },
            () => _document.GetElement(new ElementId(state.Id)) is ViewPlan again && again.UniqueId == state.Uid
                && PlanViewRangeFollow.Kept(before, RangePlanes(again), again.GenLevel?.Id.Value ?? ElementId.InvalidElementId.Value,
                    id => _document.GetElement(new ElementId(id)) is Level level ? level.Elevation : null)
                && SameOnStandingViews(state.State, PlanViewState(again, before), again, false),
            () => [Freeze(_document.GetElement(new ElementId(state.Id)), state.Read)],
            [state], null, null);
    }

    private string PlanViewState(ViewPlan plan, IEnumerable<RevitAddin.Core.PlanRangePlane> viewRange)
    {
        // The plan's own identity reading is taken with no extra fields.
        var cut = Read(plan, [], null, null, null);
        var level = plan.GenLevel?.UniqueId;
        // The plan's authored graphics can only be read while graphics overrides are allowed.
        if (!plan.AreGraphicsOverridesAllowed())
            throw new InvalidOperationException("The plan allows no graphics overrides, so its Visibility/Graphics cannot be read.");
        // Planes keep only the name, level id and offset; the computed elevation is left out, so
        // moving a level alone does not change the state.
        return JsonSerializer.Serialize(new
        {
            identity = cut, level,
            graphics = AuthoredViewGraphics(plan),
            planes = viewRange.Select(plane => new { plane.Plane, plane.Level, plane.Offset }),
        });
    }
}
