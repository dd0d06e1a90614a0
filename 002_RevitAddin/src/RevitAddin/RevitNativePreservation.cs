/*
 * Tracks which native Revit elements a write operation creates, retypes, changes or deletes, and
 * keeps frozen state snapshots of new elements so they can be compared later. Each Record method
 * adds ids to `_scope` and to one of `_added`, `_modified` or `_deleted`, and mirrors them into
 * `_step` when a step is open. `RecordCreated` and `RecordRetypedTo` need the pass-entry type
 * census `TypesAtEntry`, and `RecordCreatedView` needs an open step. `CaptureReplacement` reads an
 * original element's state up front and returns a predicate that re-reads the replacement and
 * compares the two JSON states. Qualification failures are stored in `_qualificationFailure`
 * before the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    private static readonly IReadOnlySet<long> NoRailingParts = new HashSet<long>();
    private readonly Dictionary<long, long> _cellSwaps = [];
    private long _observations;
    private Document _document;
    private readonly CreationEntryCensus? _creationAtEntry;
    /// <summary>
    /// Frozen state per element id. An entry is removed whenever the id is recorded as changed,
    /// deleted or a newly added type, so no stale snapshot remains for it.
    /// </summary>
    private readonly PersistentDictionary<long, ProtectedState> _latest;
    /// <summary>
    /// Optional effects of the current step. When it is set, every recorded addition, modification
    /// or deletion also goes into its sets.
    /// </summary>
    private StepEffects? _step;
    /// <summary>
    /// `_scope` gathers every id that any Record method touches, and the three sets below classify
    /// those ids.
    /// </summary>
    private readonly PersistentSet<long> _scope;
    private readonly PersistentSet<long> _added;
    private readonly PersistentSet<long> _modified;
    private readonly PersistentSet<long> _deleted;
    /// <summary>
    /// Maps a created element's id to the UniqueId it had when recorded, so `OwnsCreated` can
    /// reject an id that now resolves to a different element.
    /// </summary>
    private readonly PersistentDictionary<long, string> _created;
    private readonly PersistentDictionary<long, (string Uid, string State)> _activated;
    private readonly PersistentDictionary<long, (string Uid, string State, Func<ElementType, string> Read)> _layerWrites;
    private View[]? _views;
    private string[]? _viewUids;
    /// <summary>
    /// Set to a message just before a qualification exception is thrown, so the reason outlives the
    /// exception.
    /// </summary>
    private string? _qualificationFailure;
    private readonly PersistentDictionary<string, bool> _destructiveFreshness;
    private readonly PersistentDictionary<string, string> _destructiveSettled;
    private Dictionary<string, NativeCheckpointEntry>? _acceptedDestructiveEntries;
    private AcceptedCheckpoint? _acceptedCheckpoint;
    private RevitReplacementProtection? _replacementProtection;
    private string? _acceptedDestructiveProject;
    private bool _hasAcceptedDestructiveCheckpoint;
    private string? _destructiveUnavailable;
    private const string DestructiveProfileV1 = "native-root-destructive-sha256-v1";
    private const int ChangedElementsNamed = 6;
    private NativeDrawingRequest? _drawingRequest;
    private static readonly HashSet<long> DrawingPlacementParameters = new()
    {
        (long)BuiltInParameter.VIEWPORT_ATTACHED_DETAIL_GROUP, (long)BuiltInParameter.FILLED_REGION_IS_MASKING,
        (long)BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, (long)BuiltInParameter.GENERIC_TYPE,
        (long)BuiltInParameter.GROUP_PLACE_ON_WORKPLANE, (long)BuiltInParameter.DATUM_TEXT
    };
    private static readonly HashSet<long> ElevationMarkerPlacementParameters = new()
    {
        (long)BuiltInParameter.ELEV_ELEV_TO_DELETE, (long)BuiltInParameter.ELEV_NAVIGATE_TO_DEL_VIEW,
        (long)BuiltInParameter.ELEV_NUM_VIEWS_AVAILABLE, (long)BuiltInParameter.ELEV_TO_BE_TEMPLATE_VIEW,
        (long)BuiltInParameter.ID_PARAM
    };
    private bool _admitsExportViews;
    private static readonly ElementField[] ReshapedByItsLevels =
    [
        ElementField.Type, ElementField.HeightBehavior, ElementField.VerticalOffset, ElementField.Category, ElementField.Level, ElementField.TopLevel,
        ElementField.BaseOffset, ElementField.TopOffset
    ];
    private static readonly ElementField[] InsertPlacement =
    [
        ElementField.Type, ElementField.Category, ElementField.Level, ElementField.SupportingLevel, ElementField.Xyz, ElementField.FacingOrientation,
        ElementField.HandOrientation, ElementField.Parameters
    ];

    private readonly Dictionary<long, string> _recoveryDependencies;
    private string[]? _recoveryPhases;

    internal static readonly Type[] SketchedHostClasses = [typeof(Floor), typeof(Ceiling), typeof(RoofBase), typeof(TopographySurface)];

    private static readonly IReadOnlySet<long> NoIds = new HashSet<long>();

    private readonly List<string> _unobservedNeighborRetries;

    private NativeStateVerification? _verification;
    private RevitNativeEffectAudit? _verificationRoot;
    private bool _acceptanceReadsFresh;

    private Category[]? _graphicsCategories;

    private const double BesideToleranceFeet = 0.01;

    /// <summary>
    /// Returns the accepted checkpoint entry only when destructive evidence is available, a project
    /// id is given and equals the accepted project, and an entry exists for the element's UniqueId
    /// that is owned, supported and from the same source name; in every other case it returns null.
    /// The null-forgiving dictionary access is reached only after the availability and project
    /// checks have passed.
    /// </summary>
    internal NativeCheckpointEntry? AcceptedReadEntry(Element element, string sourceName, string? projectId)
    {
        ReadAcceptedDestructiveEvidence();
        return _destructiveUnavailable is null && projectId is not null && _acceptedDestructiveProject == projectId &&
            _acceptedDestructiveEntries!.TryGetValue(element.UniqueId, out var checkpoint) && checkpoint.Owned && checkpoint.Supported &&
            checkpoint.SourceName == sourceName ? checkpoint : null;
    }

    /// <summary>
    /// Turns the parameter names that `NativeStateReleases.Parameters` yields for the fields into
    /// built-in parameter ids, silently skipping names that do not parse as a `BuiltInParameter`.
    /// </summary>
    private static HashSet<long> AuthorizedParameters(IReadOnlyCollection<ElementField> fields)
    {
        var names = new HashSet<long>();
        foreach (var name in NativeStateReleases.Parameters(fields))
            if (Enum.TryParse<BuiltInParameter>(name, out var parameter)) names.Add((long)parameter);
        // Accessibility classification also authorizes the two door parameters, when each maps to
        // a built-in parameter, plus one fixed id given as a literal.
        if (fields.Contains(ElementField.AccessibilityClassification))
        {
            foreach (var parameter in (ForgeTypeId[])[ParameterTypeId.DoorEvacuationExitType, ParameterTypeId.DoorOperationType])
                if (ParameterUtils.IsBuiltInParameter(parameter)) names.Add((long)ParameterUtils.GetBuiltInParameter(parameter));
            names.Add(-1019016L);
        }
        return names;
    }

    /// <summary>
    /// Validates the original's profile and identity up front, so an unqualified replacement fails
    /// before anything is read. The returned predicate rejects the replacement when its identity
    /// carrier or its ordered run centre-line states differ. Otherwise it compares the normalized
    /// before and after states.
    /// </summary>
    internal Func<Element, bool>? CaptureReplacement(Element original, IReadOnlyCollection<ElementField> fields)
    {
        if (!KnownProfile(original)) throw new InvalidOperationException("The replacement has no qualified native preservation profile.");
        CaptureDestructiveFreshness(original);
        var originalUid = original.UniqueId;
        var identity = FennoRaElementIdentity.Read(original) ?? throw new InvalidOperationException("Replacement requires a native identity carrier bound to the exact original root.");
        var writableSchemas = new HashSet<Guid>(WritableIntegrationSchemas(original, fields));
        // The baseline stamp schema is always added to the writable integration schemas for the
        // field set before the original's state is read.
        writableSchemas.Add(FennoRaReverseReadBaselineStamp.SchemaGuid);
        var before = Read(original, fields, writableSchemas, rebindNativeIdentity: true);
        var runPartsBefore = ReplacementRunCenterLineStates(original, fields);
        return replacement =>
        {
            if (FennoRaElementIdentity.Read(replacement) != identity) return false;
            if (!runPartsBefore.SequenceEqual(ReplacementRunCenterLineStates(replacement, fields), StringComparer.Ordinal)) return false;
            // The hold is carried once identity and run parts match, before the state comparison,
            // so it happens even when the predicate later returns false.
            CarryDestructiveHold(originalUid, replacement);
            var after = Read(replacement, fields, writableSchemas, rebindNativeIdentity: true);
            var (expected, actual) = OnStandingViews(before, after, replacement);
            // Only parameter rows whose ids appear on both sides are compared. For example,
            // expected ids {1,2,3} and actual ids {2,3,4} compare rows 2 and 3 only.
            if (fields.Count > 0) (expected, actual) = OnSharedParameters(expected, actual);
            if (NativeStateComparison.Same(expected, actual)) return true;
            // The states are parsed only on the mismatch path, to log the path of the first
            // differing property.
            using var expectedDocument = JsonDocument.Parse(expected);
            using var actualDocument = JsonDocument.Parse(actual);
            Log.Warning("Replacement native preservation differs at {PropertyPath}", FirstChangedProperty(expectedDocument.RootElement, actualDocument.RootElement));
            return false;
        };
    }

    /// <summary>
    /// The id always joins `_scope`, even when it no longer resolves to an element. When it does
    /// resolve, its internal deletion ids and its operation-created descendants become `derived`,
    /// and the descendants are kept apart from the internal ids for the observation. Any failure
    /// inside the try block is rethrown with `_qualificationFailure` set.
    /// </summary>
    internal void RecordCreated(long id)
    {
        _scope.Add(id);
        if (_document.GetElement(new ElementId(id)) is not null and var created)
        {
            _created[id] = created.UniqueId;
            var internalIds = RevitReplacementProtection.InternalDeletionIds(_document, created);
            var descendants = OperationCreatedDescendants(created);
            descendants.ExceptWith(internalIds);
            var derived = new HashSet<long>();
            foreach (var derivedId in internalIds) derived.Add(derivedId);
            foreach (var descendant in descendants) derived.Add(descendant);
            _scope.UnionWith(derived);
            try
            {
                if (TypesAtEntry is null) throw new InvalidOperationException("Creation requires a pass-entry type census.");
                var observation = Observe(created, [], null, descendants);
                Enlist(observation);
                var audit = RevitDocumentWriteGuard.CurrentAudit(_document);
                // Observation-scope ids that the audit reports as added in this operation join
                // `derived`, so they are profile-checked and recorded as added below.
                derived.UnionWith(observation.Scope.Where(dependent => audit?.WasAdded(dependent) == true));
                foreach (var childId in internalIds)
                {
                    var child = _document.GetElement(new ElementId(childId));
                    if (!KnownProfile(child)) throw new InvalidOperationException($"The new native child {child.Id.Value} ({child.GetType().Name}; category={child.Category?.Name ?? "none"}) has no qualified profile.");
                    // Each internal child must have a known profile, and its full state is frozen
                    // now as its baseline.
                    _latest[childId] = Freeze(child, ReadFullCached);
                }
                var derivedElements = derived.Select(createdId => _document.GetElement(new ElementId(createdId))).ToArray();
                // A derived element without a known profile is tolerated only when the disposition
                // classifies it as `Replace`.
                foreach (var part in derivedElements.Where(part => !KnownProfile(part)
                    && NativeEffectDisposition.Classify(RevitNativeObjectFacts.Of(part, true)) != NativeEffect.Replace))
                    throw new InvalidOperationException($"The new native child {part.Id.Value} ({part.GetType().Name}; category={part.Category?.Name ?? "none"}) has no qualified profile.");
                _added.UnionWith(derived);
                _step?.Added.UnionWith(derived);
                // The `?? false` guard ensures that `audit` is non-null when
                // `ObserveCreatedMepSystem` is called on it.
                if (created is MEPCurve wire && wire.MEPSystem is { } owned && (audit?.WasAdded(((Element)owned).Id.Value) ?? false))
                    audit.ObserveCreatedMepSystem(owned, this);
                // Visits each distinct new type among the derived elements, or among their types,
                // that is absent from the entry census.
                foreach (var type in derivedElements
                    .Select(part => part as ElementType ?? _document.GetElement(part.GetTypeId()) as ElementType).OfType<ElementType>()
                    .Where(type => !TypesAtEntry.Contains(type.Id.Value)).DistinctBy(type => type.Id.Value))
                {
                    // A type outside the listed classes is accepted only when it is itself one of
                    // the derived ids.
                    if (type is not (HostObjAttributes or FamilySymbol or StairsType or StairsRunType or StairsLandingType or DirectShapeType or RailingType or MEPSystemType)
                        && !derived.Contains(type.Id.Value)) throw new InvalidOperationException("The new supporting type has no qualified definition profile.");
                    _latest.Remove(type.Id.Value); _added.Add(type.Id.Value); _step?.Added.Add(type.Id.Value); _scope.Add(type.Id.Value);
                    // When a new family symbol belongs to a family that was also added in this
                    // operation, the family is recorded as both added and modified.
                    if (type is FamilySymbol symbol && symbol.Family is { } family && (RevitDocumentWriteGuard.CurrentAudit(_document)?.WasAdded(((Element)family).Id.Value) ?? false))
                    { _added.Add(((Element)family).Id.Value); _modified.Add(((Element)family).Id.Value); _step?.Added.Add(((Element)family).Id.Value); _step?.Modified.Add(((Element)family).Id.Value); _scope.Add(((Element)family).Id.Value); }
                }
            }
            catch (Exception error)
            {
                _qualificationFailure = "New native element has no complete observation: " + error.Message;
                throw new InvalidOperationException(_qualificationFailure, error);
            }
        }
    }

    /// <summary>
    /// Breadth-first walk over dependents that follows only ids the audit reports as added, so
    /// preexisting dependents stop the walk along that branch. The root is skipped, and a failed
    /// `result.Add` skips ids already seen, so cycles terminate. Without an audit the result is
    /// empty.
    /// </summary>
    private HashSet<long> OperationCreatedDescendants(Element root)
    {
        var audit = RevitDocumentWriteGuard.CurrentAudit(_document);
        var result = new HashSet<long>();
        if (audit is null) return result;
        var pending = new Queue<ElementId>(DependentsOf(root));
        while (pending.TryDequeue(out var identifier))
        {
            if (identifier == root.Id || !audit.WasAdded(identifier.Value) || !result.Add(identifier.Value)) continue;
            if (_document.GetElement(identifier) is { } dependent) foreach (var nested in DependentsOf(dependent)) pending.Enqueue(nested);
        }
        return result;
    }

    /// <summary>
    /// Does nothing when the new type id is not an `ElementType` or already existed at entry. It
    /// accepts a narrower set of classes than `RecordCreated`: stair, landing and MEP system types
    /// are rejected here.
    /// </summary>
    internal void RecordRetypedTo(Element element)
    {
        if (TypesAtEntry is null) throw new InvalidOperationException("A retype requires a pass-entry type census.");
        if (_document.GetElement(element.GetTypeId()) is not ElementType type || TypesAtEntry.Contains(type.Id.Value)) return;
        if (type is not (HostObjAttributes or FamilySymbol or DirectShapeType or RailingType)) throw new InvalidOperationException("The new supporting type has no qualified definition profile.");
        _latest.Remove(type.Id.Value); _added.Add(type.Id.Value); _step?.Added.Add(type.Id.Value); _scope.Add(type.Id.Value);
    }

    /// <summary>
    /// False both for ids never recorded and for ids that now resolve to a different element or to
    /// none.
    /// </summary>
    internal bool OwnsCreated(long id)
        => _created.TryGetValue(id, out var uniqueId) && _document.GetElement(new ElementId(id))?.UniqueId == uniqueId;

    /// <summary>
    /// Only floor plans qualify. Any other plan type makes `RecordCreatedView` throw.
    /// </summary>
    internal void RecordCreatedViewPlan(ViewPlan view) => RecordCreatedView(view, view.ViewType == ViewType.FloorPlan);

    /// <summary>
    /// Qualifies only perspective 3D views and sections.
    /// </summary>
    internal void RecordCreatedStairWalkView(View view)
        => RecordCreatedView(view, view is View3D { IsPerspective: true } || view.ViewType == ViewType.Section);

    /// <summary>
    /// Requires an open step and a qualified, non-template view that the audit reports as added.
    /// Every dependent and the sketch plane must also be new, or the method throws. Each element in
    /// the closure gets a frozen snapshot and is recorded as added.
    /// </summary>
    private void RecordCreatedView(View view, bool qualifiedKind)
    {
        var audit = RevitDocumentWriteGuard.CurrentAudit(_document);
        if (_step is null || !qualifiedKind
            || view.IsTemplate || audit?.WasAdded(view.Id.Value) != true) throw new InvalidOperationException($"A new {view.ViewType} view requires an observed creation in the current preservation step.");
        var elements = new Dictionary<long, Element> { [view.Id.Value] = view };
        foreach (var id in view.GetDependentElements(null))
        {
            if (id == view.Id) continue;
            var dependent = _document.GetElement(id);
            if (dependent is null || !audit.WasAdded(id.Value)) throw new InvalidOperationException($"The new view {view.Id.Value} has an unqualified supporting native object: {id.Value}; class={dependent?.GetType().Name}; ownerView={dependent?.OwnerViewId.Value}; category={dependent?.Category?.Id.Value}.");
            elements.Add(id.Value, dependent);
        }
        if (view.SketchPlane is { } plane)
        {
            if (!audit.WasAdded(((Element)plane).Id.Value)) throw new InvalidOperationException("The new view references a preexisting work plane.");
            // `TryAdd` because the sketch plane may already be among the view's dependents.
            elements.TryAdd(((Element)plane).Id.Value, plane);
        }
        // The closure is fixed here. Dependents added to the view later fall outside it and are
        // left out of the view's snapshot.
        var closure = new HashSet<long>();
        foreach (var identity in elements.Keys) closure.Add(identity);
        foreach (var (identity, element) in elements)
        {
            _latest[identity] = Freeze(element, identity == view.Id.Value
                ? _ => ReadNewViewClosure(view, hostIdentity => closure.Contains(hostIdentity))
                : ReadNewViewIdentity);
            _scope.Add(identity); _added.Add(identity); _step.Added.Add(identity);
        }
    }

    /// <summary>
    /// Dependent ids are filtered by `counts` and sorted, so the serialized state does not depend
    /// on enumeration order.
    /// </summary>
    private static string ReadNewViewClosure(Element view, Func<long, bool> counts) => JsonSerializer.Serialize(new
    {
        view = ReadNewViewIdentity(view),
        sketchPlane = ((View)view).SketchPlane?.UniqueId,
        dependents = view.GetDependentElements(null).Select(id => id.Value).Where(counts).Order().ToArray()
    });

    /// <summary>
    /// Parameters are ordered by id so that two reads of an unchanged element serialize to the same
    /// string.
    /// </summary>
    private static string ReadNewViewIdentity(Element element) => JsonSerializer.Serialize(new
    {
        type = element.GetType().FullName!,
        name = element.Name,
        owner = element.OwnerViewId.Value,
        viewType = element.GetTypeId().Value,
        level = (element as ViewPlan)?.GenLevel?.UniqueId,
        parameters = element.Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Id.Value).Select(parameter => ParameterState(parameter)).ToArray(),
        storage = RevitNativeMetadataState.ReadStorage(element, new HashSet<Guid>())
    });

    /// <summary>
    /// Deletable ids that no longer resolve are recorded as deleted. Each operation-created
    /// descendant then goes through the full `RecordCreated` qualification.
    /// </summary>
    internal void RecordDerivedDependents(Element root, IReadOnlySet<long> deletable)
    {
        RecordDeleted(deletable.Where(id => _document.GetElement(new ElementId(id)) is null));
        foreach (var created in OperationCreatedDescendants(root)) RecordCreated(created);
    }

    internal void RecordSupportChanged(IEnumerable<long> ids)
    {
        // The ids are materialized once because the sequence feeds three sets and the snapshot
        // removal.
        var changed = ids.ToArray();
        _scope.UnionWith(changed);
        _modified.UnionWith(changed);
        _step?.Modified.UnionWith(changed);
        foreach (var id in changed) _latest.Remove(id);
    }

    internal void RecordDeleted(IEnumerable<long> ids)
    {
        // The ids are materialized once so a lazy sequence is not enumerated repeatedly.
        var deleted = ids.ToArray();
        _scope.UnionWith(deleted);
        _deleted.UnionWith(deleted);
        _step?.Deleted.UnionWith(deleted);
        foreach (var id in deleted) _latest.Remove(id);
    }

    internal void Require(Func<bool> check)
    {
        // The failure message is stored before throwing, like the other qualification failures.
        if (!check()) { _qualificationFailure = "The native writer did not satisfy its postcondition."; throw new InvalidOperationException(_qualificationFailure); }
    }

    /// <summary>
    /// Returns the string `nativeClass` property of the root object, or "type" when that property
    /// is missing or is not a string.
    /// </summary>
    private static string ObservedKind(string state)
    {
        using var document = JsonDocument.Parse(state);
        return document.RootElement.TryGetProperty("nativeClass", out var kind) &&
            kind.ValueKind == JsonValueKind.String ? kind.GetString()! : "type";
    }

    private static (string Expected, string Actual) OnSharedParameters(string expected, string actual)
    {
        // Removes parameter rows whose id is missing or not in `ids`. The array is copied with
        // `ToArray` so that rows can be removed while iterating.
        string Shared(string state, HashSet<long> ids)
        {
            var node = JsonNode.Parse(state)!.AsObject();
            if (node["parameters"] is JsonArray parameters)
                foreach (var row in parameters.ToArray())
                    if (row?["id"]?.GetValue<long>() is not { } id || !ids.Contains(id)) parameters.Remove(row);
            return node.ToJsonString();
        }
        // A state without a parameters array contributes an empty id set, which removes every row
        // from the other side.
        HashSet<long> Ids(string state) => (JsonNode.Parse(state)!["parameters"] as JsonArray)?
            .Select(row => row?["id"]?.GetValue<long>()).OfType<long>().ToHashSet() ?? [];
        var ids = Ids(expected);
        ids.IntersectWith(Ids(actual));
        return (Shared(expected, ids), Shared(actual, ids));
    }

    /// <summary>
    /// Paths start at "state" unless a caller gives another root.
    /// </summary>
    private static string FirstChangedProperty(JsonElement before, JsonElement after, string path = "state")
        => NativeStateDifference.First(before, after, path).Path;

    /// <summary>
    /// Rejects any element that reports paint-applied materials, whatever its kind.
    /// </summary>
    private static bool KnownProfile(Element element) => element.GetMaterialIds(true).Count == 0 && KnownKind(element);

    /// <summary>
    /// Differs from `KnownProfile` by also admitting multistory stairs and by not checking paint
    /// materials.
    /// </summary>
    private static bool ObservableProfile(Element element) => KnownKind(element) || element is MultistoryStairs;
}
