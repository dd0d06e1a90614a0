/*
 * Builds a JSON cold-recovery snapshot for a straight basic wall. It first rejects walls outside
 * that profile with a JSON diagnostic, then observes the wall and requires the observed scope to
 * be the wall alone. It then walks the dependency closure and serializes the protected states, the
 * document's phase ids and the end-join flags. Whole-read dependencies and per-element references
 * go through CachedRead keyed by element id, and the native reads are counted for logging. Other
 * members qualify roof glazing parts, compare states on standing views, capture sketches
 * dimensioned to moved elements, and run a write with one neighbor-widened retry.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

sealed partial class RevitNativePreservation
{
    /// <summary>
    /// True for openings and family instances, excluding curtain panels and mullions, whose host id
    /// from HostOf equals the root's id.
    /// </summary>
    static bool IsCutOrPlacedInsertOf(Element dependent, Element root) => dependent is Opening or FamilyInstance
        && dependent is not Panel and not Mullion && HostOf(dependent) == root.Id.Value;

    /// <summary>Reads an approved basic wall with an owned dependency closure and returns its authoritative closed native snapshot, or null when any part falls outside that boundary.</summary>
    internal string ReadRecoveryEvidence(Element element, ISet<string> readWhole = null) => ReadRecoveryEvidence(element, out _, readWhole);

    /// <summary>Reads recovery evidence and preserves an exact native boundary reason for wire diagnostics.</summary>
    internal string ReadRecoveryEvidence(Element element, out string reason, ISet<string> readWhole = null)
    {
        reason = null;
        // Names the current stage so the catch block can say where a failure happened; it is
        // updated before each stage.
        var phase = "wall context";
        try
        {
            // Rejects non-walls, grouped walls, walls in a design option, and walls that
            // RevitWallRecoveryTopology does not accept as recoverable straight walls.
            if (element is not Wall wall || wall.GroupId != ElementId.InvalidElementId || wall.DesignOption is not null || !RevitWallRecoveryTopology.IsRecoverableStraight(wall))
            {
                // For a Wall, the reason carries a JSON dump of the facts that can disqualify it
                // (kind, stacking, group, option, sketch, curve type, constraints, attachments,
                // inserts, cuts and joins). For any other element it carries only the runtime type
                // name.
                reason = "The wall is outside the straight basic wall cold recovery profile: " + (element is Wall straight
                    ? JsonSerializer.Serialize(new
                        {
                            kind = straight.WallType.Kind.ToString(),
                            stacked = straight.IsStackedWall,
                            stackedMember = straight.IsStackedWallMember,
                            group = straight.GroupId.Value,
                            design = straight.DesignOption?.UniqueId,
                            sketch = straight.SketchId.Value,
                            curve = (straight.Location as LocationCurve)?.Curve.GetType().Name,
                            topConstraint = straight.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId().Value,
                            crossSection = straight.get_Parameter(BuiltInParameter.WALL_CROSS_SECTION)?.AsInteger(),
                            bottomAttached = straight.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED)?.AsInteger(),
                            topAttached = straight.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger(),
                            inserts = straight.FindInserts(true, true, true, true).Count,
                            materials = straight.GetMaterialIds(true).Count,
                            parts = PartUtils.HasAssociatedParts(_document, straight.Id),
                            voids = InstanceVoidCutUtils.GetCuttingVoidInstances(straight).Count,
                            solids = SolidSolidCutUtils.GetCuttingSolids(straight).Count,
                            joined = JoinGeometryUtils.GetJoinedElements(_document, straight).Count,
                            beginJoins = (straight.Location as LocationCurve)?.get_ElementsAtJoin(0).Size,
                            endJoins = (straight.Location as LocationCurve)?.get_ElementsAtJoin(1).Size
                        })
                    : element.GetType().Name);
                return null;
            }
            // Everything from here on, including the closure read and serialization, is reported
            // under this stage name if it throws.
            phase = "native preservation observation";
            var observation = Observe(wall, [
                ElementField.Attributes,
                ElementField.Geometry,
                ElementField.Domain
            ]);
            // A scope of exactly one entry means the observation found only the wall itself. Any
            // additional dependent element disqualifies it, and its scope entries are listed in
            // the reason.
            if (observation.Scope.Count != 1)
            {
                reason = "The native wall has additional dependent elements: " + string.Join(",", observation.Scope) + ".";
                return null;
            }
            // Walks every dependency reachable from the wall's protected states until none remain;
            // readWhole is passed through unchanged.
            var states = ReadRecoveryClosure(observation.Original, readWhole);
            // Phase UniqueIds are gathered on the first read and reused on later calls of this
            // instance, because ??= skips the query once the field is set.
            _recoveryPhases ??= _document.Phases.Cast<Phase>().Select(phase => phase.UniqueId).ToArray();
            // The join flags are ordered by wall end: index 0 for the start and 1 for the end,
            // matching the end indexes passed to IsWallJoinAllowedAtEnd.
            return JsonSerializer.Serialize(new RecoveryObservation("basic-wall-height-pin-flip-v2",
                AcceptedCheckpointEvidence.ProtectedStates(states), _recoveryPhases,
                new[] { WallUtils.IsWallJoinAllowedAtEnd(wall, 0), WallUtils.IsWallJoinAllowedAtEnd(wall, 1) },
                RevitWallRecoveryTopology.JoinedAtEnds(wall)));
        }
        catch (Exception error)
        {
            // Any exception becomes a null result with a reason, for example "Cold recovery wall
            // context: <message>", so callers never see the throw.
            reason = "Cold recovery " + phase + ": " + error.Message;
            return null;
        }
    }

    /// <summary>Closes and reads declared native context once for an approved whole pass and logs how many native reads it took.</summary>
    internal string ReadRecoveryContext(IEnumerable<Element> nativeElements, IReadOnlySet<string> managedUniqueIds, out string reason, ISet<string> readWhole = null, PassPhaseTimes phases = null)
    {
        // The static counters are captured before the read so that the log reports only the native
        // reads made by this call.
        var typeReads = NativeTypeReadCount;
        var referenceReads = NativeRecoveryReferenceReadCount;
        var read = BeginRecoveryContext(nativeElements, managedUniqueIds, readWhole);
        // A single ReadSlice call is made with a predicate that always returns false. Json and
        // Reason are then taken from that completed read.
        read.ReadSlice(() => false, phases);
        reason = read.Reason;
        Log.Debug("[apply] recovery context: native type reads={TypeReads} reference reads={ReferenceReads} characters={Characters}",
            NativeTypeReadCount - typeReads, NativeRecoveryReferenceReadCount - referenceReads, read.Json?.Length ?? 0);
        return read.Json;
    }

    /// <summary>Reads the dependency closure of an approved native wall's protected states to completion.</summary>
    Dictionary<string, string> ReadRecoveryClosure(IReadOnlyList<ProtectedState> original, ISet<string> readWhole)
    {
        // ReadNext is called until it returns false. States then holds every state gathered along
        // the way.
        var read = new RecoveryClosureRead(this, original, readWhole);
        while (read.ReadNext()) { }
        return read.States;
    }

    /// <summary>
    /// Marks the element kinds that ReadRecoveryDependency serializes as a whole: wall and level
    /// types, levels, phases and materials.
    /// </summary>
    static bool IsReadWhole(Element element) => element
        is WallType or LevelType or Level or Phase or Autodesk.Revit.DB.Material;

    /// <summary>
    /// Each whole-read kind goes through CachedRead keyed by its element id. Any other element is
    /// reduced to its runtime type name and category id, so changes inside such elements do not
    /// alter this state.
    /// </summary>
    string ReadRecoveryDependency(Element element) => element switch
    {
        ElementType type and (WallType or LevelType) => TypeStateCached(type),
        Level level => CachedRead(level.Id.Value, false, () => Levels(level), "recovery-level"),
        Phase phase => CachedRead(element.Id.Value, false, () => RevitPhaseState.ReadDefinition(phase), "recovery-phase"),
        Autodesk.Revit.DB.Material material => CachedRead(element.Id.Value, false, () => ReadRecoveryMaterial(material), "recovery-material"),
        _ => JsonSerializer.Serialize(new { type = element.GetType().Name, category = element.Category?.Id.Value })
    };

    /// <summary>
    /// Parameters are ordered by id so the JSON is stable between reads. Asset and pattern ids of
    /// zero or less become null, while a positive id that no longer resolves throws.
    /// </summary>
    string ReadRecoveryMaterial(Autodesk.Revit.DB.Material material)
        => JsonSerializer.Serialize(new
        {
            material.Name,
            material.MaterialClass,
            material.MaterialCategory,
            color = new[] { material.Color.Red, material.Color.Green, material.Color.Blue },
            material.Transparency,
            material.Shininess,
            material.Smoothness,
            material.UseRenderAppearanceForShading,
            parameters = material.Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Id.Value).Select(parameter => (object)ParameterState(parameter, false)).ToArray(),
            storage = RevitNativeMetadataState.ReadStorage(material, new HashSet<System.Guid>(), false),
            assets = new[] { material.AppearanceAssetId, material.StructuralAssetId, material.ThermalAssetId, material.SurfaceForegroundPatternId, material.SurfaceBackgroundPatternId, material.CutForegroundPatternId, material.CutBackgroundPatternId }
                .Select(id => id.Value <= 0 ? null : RecoveryDocument.GetElement(id)?.UniqueId
                    ?? throw new InvalidOperationException("A material asset or pattern is missing.")).ToArray()
        });

    Document RecoveryDocument => _document;

    /// <summary>Starts closing and reading declared cold-recovery context without completing the read.</summary>
    internal RecoveryContextRead BeginRecoveryContext(IEnumerable<Element> elements, IReadOnlySet<string> managed, ISet<string> readWhole = null)
        => new RecoveryContextRead(this, elements, managed, readWhole);

    /// <summary>Tells whether the element carries the add-in's own schema storage other than the excluded schema; an unidentifiable schema is refused.</summary>
    internal static bool HasOwnedStorageOtherThan(Element element, Guid? excluded = null)
    {
        // Starts false and is OR-ed per schema, so a single matching schema is enough to return
        // true.
        var owned = false;
        foreach (var guid in element.GetEntitySchemaGuids())
        {
            // A schema GUID that Schema.Lookup cannot resolve throws instead of being skipped, so
            // an unidentifiable schema is refused.
            var schema = Schema.Lookup(guid)
                ?? throw new InvalidOperationException("A persisted native schema cannot be identified.");
            // A schema counts only if its GUID differs from excluded and its name has the add-in's
            // ordinal prefix. With excluded null, every GUID passes the first test.
            owned |= guid != excluded && schema.SchemaName.StartsWith("FennoRa", StringComparison.Ordinal);
        }
        return owned;
    }

    /// <summary>
    /// A static counter shared by all instances. ReadRecoveryReferencesFromNative raises it, and
    /// ReadRecoveryContext logs its change.
    /// </summary>
    internal static long NativeRecoveryReferenceReadCount { get; private set; }

    /// <summary>Reads one native dependency's contained material, type, level, and element parameter references through the read cache.</summary>
    RecoveryReferenceSet ReadRecoveryReferences(Element element) => JsonSerializer.Deserialize<RecoveryReferenceSet>(
        CachedRead(element.Id.Value, _acceptanceReadsFresh, () => JsonSerializer.Serialize(ReadRecoveryReferencesFromNative(element)),
        "recovery-references")) ?? throw new InvalidOperationException("Native recovery references are unavailable.");

    RecoveryReferenceSet ReadRecoveryReferencesFromNative(Element element)
    {
        // Counts each run of the native reference read, which happens whenever CachedRead invokes
        // its producer.
        NativeRecoveryReferenceReadCount++;
        var references = new List<long>();
        var categoryMaterialStates = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Parameter parameter in element.Parameters)
        {
            // A parameter tied to a global parameter makes the whole dependency unreadable for
            // recovery, so the method throws.
            if (parameter.CanBeAssociatedWithGlobalParameters() && parameter.GetAssociatedGlobalParameter() != ElementId.InvalidElementId)
                throw new InvalidOperationException($"Native dependency {element.Id.Value} has a global parameter association.");
            // Only parameters that store an element id and currently hold a value add a reference.
            if (parameter is not null && parameter.StorageType == StorageType.ElementId && parameter.HasValue)
                Add(parameter.AsElementId());
        }
        // The type and level ids are added like parameter references; Add drops invalid ones.
        Add(element.GetTypeId());
        Add(element.LevelId);
        // Materials skip the material dependency scan, so a material contributes only its
        // parameter, type and level references.
        IEnumerable<(string role, ElementId id)> materials = element is Autodesk.Revit.DB.Material ? System.Array.Empty<(string role, ElementId id)>()
            : RevitMaterialDependencies.Read(element);
        foreach (var material in materials)
        {
            // Category materials are keyed by role and category id; for example, category 42 gives
            // "category-material:42". A non-positive material id is recorded as "none", and a
            // positive id that no longer resolves throws.
            if (material.role == "category-material")
                categoryMaterialStates[$"{material.role}:{element.Category.Id.Value}"] = material.id.Value <= 0 ? "none"
                    : RecoveryDocument.GetElement(material.id)?.UniqueId
                        ?? throw new InvalidOperationException("A category material is missing.");
            Add(material.id);
        }
        return new RecoveryReferenceSet(references, categoryMaterialStates);

        // Keeps only positive ids, so an invalid id such as -1 or a zero id adds nothing.
        void Add(ElementId id) { if (id.Value > 0) references.Add(id.Value); }
    }

    /// <summary>Qualifies a footprint roof's curtain grid parts against the checkpoint's destructive evidence.</summary>
    internal RoofGlazingPartQualification QualifyRoofParts(FootPrintRoof roof, NativeCheckpointEntry entry, IReadOnlyDictionary<string, Guid?> versions, bool representedFieldsChanged, string currentEvidence = null)
    {
        // Ids that no longer resolve to an element are dropped by OfType. Each witness records the
        // UniqueId and whether the part is a mullion.
        var parts = RevitReplacementProtection.CurtainGridPartIds(roof)
            .Select(id => _document.GetElement(new ElementId(id))).OfType<Element>()
            .Select(part => new RoofGlazingPartWitness(part.UniqueId, part is Mullion))
            .ToArray();
        // When no current evidence is supplied, the destructive evidence is read fresh from the
        // roof and its failure reason is discarded.
        return RoofGlazingPartEvidence.Qualify(entry.DestructiveEvidenceJson,
            currentEvidence ?? ReadDestructiveEvidence(roof, out _), parts, versions, representedFieldsChanged);
    }

    /// <summary>Adds a roof-hosted mullion's placement signature to its state.</summary>
    static string WithRoofMullionShape(Element element, string state)
    {
        // Only mullions hosted by a roof gain the signature; every other element's state is
        // returned unchanged.
        if (element is not Mullion mullion || mullion.Host is not RoofBase)
            return state;
        // The state must be a JSON object; the signature is added under "roofMullionShape" and the
        // object is re-serialized.
        var shaped = JsonNode.Parse(state).AsObject();
        shaped["roofMullionShape"] = JsonSerializer.SerializeToNode(RevitRoofMullionGeometry.Signature(mullion));
        return shaped.ToJsonString();
    }

    /// <summary>Reads the protected states of a root's run center lines in ordinal order.</summary>
    string[] ReplacementRunCenterLineStates(Element root, IReadOnlyCollection<ElementField> fields) => RevitNativeObjectFacts.RunCenterLines(root)
        .Select(part => RunCenterLineState(part, Read(part, fields, new HashSet<Guid>())))
        .Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Wraps a run center line's protected state together with its name and workset number, so
    /// those two facts take part in comparisons.
    /// </summary>
    static string RunCenterLineState(Element part, string protectedState)
        => JsonSerializer.Serialize(new { part.Name, part.WorksetId.IntegerValue, protectedState });

    /// <summary>Reads a part's protected state, adding name and workset for a run center line.</summary>
    static string DestructivePartState(Element part, Func<Element, string> read)
    {
        // Run center lines are wrapped the same way as in ReplacementRunCenterLineStates; any
        // other part keeps its plain protected state.
        var protectedState = read(part);
        return RevitNativeObjectFacts.IsRunCenterLine(part) ? RunCenterLineState(part, protectedState) : protectedState;
    }

    IList<Element> SketchedHosts()
    {
        // The multiclass filter is disposed when the method returns, after the collector has
        // produced its list.
        using var sketched = new ElementMulticlassFilter(SketchedHostClasses);
        return new FilteredElementCollector(_document).WherePasses(sketched).ToElements();
    }

    /// <summary>Captures the candidate hosts that did not move but whose sketch carries a dimension referencing a moved element, scoped to their automatic sketch dimensions and their sketch.</summary>
    internal Observation[] CaptureSketchesDimensionedTo(IEnumerable<Element> candidates,
        Func<long, bool> moved, Action<string> reportFailure = null, Func<Element, ElementField[]> releases = null)
        => candidates.Where(host =>
            !moved(host.Id.Value) && RevitSketchRewrite.SketchOf(host) is { } sketch
            && sketch.GetDependentElements(new ElementClassFilter(typeof(Dimension)))
                .Select(_document.GetElement).OfType<Dimension>()
                .Any(dimension => dimension.References.Cast<Reference>().Any(reference => moved(reference.ElementId.Value))))
        .Select(host => Capture(host, releases?.Invoke(host) ?? [], reportFailure,
            derived: new HashSet<long>([.. RevitReplacementProtection.AutomaticSketchDimensionIds(host),
                RevitSketchRewrite.SketchOf(host).Id.Value])))
        .ToArray();

    /// <summary>Reduces both states to what the owner's standing views show, unless they are already equal.</summary>
    (string, string) OnStandingViews(string expected, string actual, Element owner) => expected == actual ? (expected, actual)
        : (KeepStandingViews(expected, owner), KeepStandingViews(actual, owner));

    bool SameOnStandingViews(string expected, string actual, Element owner, bool withinRoundOff = false)
    {
        // Equal inputs are compared unchanged. Otherwise both sides are first reduced to what the
        // owner's standing views show.
        var (judged, against) = OnStandingViews(expected, actual, owner);
        // A null on either side counts as different. This includes two null inputs, which are
        // equal and so left unreduced.
        return judged is not null && against is not null
            && (withinRoundOff ? NativeStateComparison.SameWithinRoundOff(judged, against)
                : NativeStateComparison.Same(judged, against));
    }

    /// <summary>
    /// A view counts as standing while its UniqueId still resolves to an element in the document.
    /// </summary>
    private bool ViewStands(string uid) => _document.GetElement(uid) is not null;

    /// <summary>
    /// True only when the UniqueId resolves to a View and the datum can be visible in it.
    /// </summary>
    private bool ShowsRailDatumRow(DatumPlane datum, string uid) => _document.GetElement(uid) is View view && datum.CanBeVisibleInView(view);

    /// <summary>
    /// UniqueIds that no longer resolve, or that resolve to non-views, are dropped.
    /// </summary>
    private View[] StandingViews(IEnumerable<string> uids)
        => uids.Select(_document.GetElement).OfType<View>().ToArray();

    /// <summary>Runs the atomic correction for an already-issued write and preserves its original error when no declared unbounded neighbor is implicated.</summary>
    internal T ExecuteKeepingRefusal<T>(
        string transactionName,
        Func<T> write,
        Func<T, bool> landed,
        Func<Exception, T> refused,
        Func<long, bool> owned = null)
    {
        // If the changed-state check fails, the write is never attempted, and the refusal carries
        // the check's failure text.
        if (!VerifyChanged(out var boundaryFailure))
            return refused(new InvalidOperationException(boundaryFailure));

        // The first attempt returns immediately when it has no failure.
        var attempt = Attempt(transactionName, write, landed);
        if (attempt.Failure is null) return attempt.Value;
        // Looks for neighbors that were touched but unobserved, deleted or declared. Ownership of
        // ids defaults to OwnsCreated when the caller passes none.
        var retry = ObserveUnobservedNeighbors(transactionName, attempt.Unobserved, attempt.Deleted, attempt.Declared, owned ?? OwnsCreated);
        // Null means no neighbor accounts for the failure, so the original error is refused
        // unchanged.
        if (retry is null) return refused(attempt.Failure);
        var retried = Attempt(transactionName, write, landed, retry);
        // Exactly one retry is made with the widened observation. If it fails too, both failures
        // are combined into one refusal.
        return retried.Failure is null ? retried.Value : refused(NativeEffectRefusal.AfterRetry(attempt.Failure, retried.Failure));
    }
}
