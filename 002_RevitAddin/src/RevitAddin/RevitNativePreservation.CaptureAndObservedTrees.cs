/*
 * Tracks which native Revit elements and types an operation may change, and snapshots the others
 * so they can be checked later. Static entry points look up the current audit and record a type
 * before it is written, widening the scope and modified sets. Capture refuses pinned moves, then
 * Observe walks everything reachable from a root. It stores each element's state, limited to its
 * released fields, and collects the types it reveals into an ObservedTree. The returned
 * Observation holds closures that later re-read that tree to verify it or freeze it into protected
 * states, with states compared as JSON text.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// These views read the census taken when creation began, and both are null when no census
    /// exists.
    /// </summary>
    private IReadOnlySet<long>? InstancesAtEntry => _creationAtEntry?.Instances;
    private IReadOnlyDictionary<long, NativeEffectFacts>? BareRecordsAtEntry => _creationAtEntry?.BareRecords;
    internal CreationEntryCensus? EntryCensus => _creationAtEntry;
    internal IReadOnlySet<long> Scope => _scope;

    /// <summary>
    /// The contract treats null as verified, so a successful Verify maps to null and a failure maps
    /// to its reason.
    /// </summary>
    internal RevitNativeEffectContract Contract =>
        new("element preservation", _added, _modified, _deleted, () => Verify(out string reason) ? null : reason);

    /// <summary>
    /// The caller's refusal only ever sees the exception's message, not the exception itself.
    /// </summary>
    internal T Execute<T>(string transactionName, Func<T> write, Func<T, bool> landed,
        Func<string, T> refused) => ExecuteKeepingRefusal(transactionName, write, landed,
        (Exception refusal) => refused(refusal.Message), null);

    internal static void Activate(FamilySymbol symbol)
    {
        // An already active symbol needs no record, so activating it leaves the audit untouched.
        if (symbol.IsActive)
            return;
        // The record is taken before Activate, so the stored state is the pre-activation one. With
        // no current audit or no preservation, only the activation happens.
        RevitDocumentWriteGuard.CurrentAudit(symbol.Document)?.Preservation
            ?.RecordKeptDefinition(symbol);
        symbol.Activate();
    }

    /// <summary>
    /// Records the type's layer-stamp write with the current audit, as
    /// <see cref="Activate"/> records a kept definition.
    /// </summary>
    internal static void PermitLayerWrite(HostObjAttributes type) =>
        RevitDocumentWriteGuard.CurrentAudit(type.Document)?.Preservation?.RecordLayerWrite(type);

    private void RecordLayerWrite(HostObjAttributes type)
    {
        // Only types present at entry get a layer-write entry, and only the first call per type
        // stores one, so the saved state is the one before the first write. The reader is stored
        // with it so the same capture can be repeated later.
        var id = type.Id.Value;
        if ((TypesAtEntry?.Contains(id) ?? false) && !_layerWrites.ContainsKey(id))
            _layerWrites.Add(id, (type.UniqueId, LayerWriteState(type), LayerWriteState));

        // Re-snapshot the type's instances and mark them and its dependents as modified.
        _latest.Remove(id);
        // Instances are searched only in the type's own category, then filtered to those whose
        // type id is this type.
        var category = type.Category.Id;
        // The set starts with the type itself plus every element Revit reports as dependent on it.
        var hosted = new HashSet<long> { id };
        foreach (var dependent in type.GetDependentElements(null).Select(dependent => dependent.Value))
            hosted.Add(dependent);
        var reviewed = hosted;
        foreach (var instance in new FilteredElementCollector(_document)
            .OfCategoryId(category).WhereElementIsNotElementType()
            .Where(instance => instance.GetTypeId() == type.Id))
        {
            // Each instance is re-snapshotted reading only its Type field, so later checks compare
            // just which type it uses.
            Func<Element, string> read = element => Read(element, [ElementField.Type], null, null,
                null, false, false, null, false, null, null, null, false, null, false, false);
            // This replaces any earlier latest snapshot of the instance.
            _latest[instance.Id.Value] = new(instance.Id.Value, instance.UniqueId, read,
                read(instance), null, null, false);
            reviewed.Add(instance.Id.Value);
        }
        // The type, its dependents and its instances all enter scope and count as modified,
        // including in the current step when one is open.
        _scope.UnionWith(reviewed);
        _modified.UnionWith(reviewed);
        _step?.Modified.UnionWith(reviewed);
    }

    /// <summary>
    /// This works like RecordLayerWrite, but the stored state is read with the caller's writable
    /// parameters. Only the type itself enters scope and modified, and its instances are not
    /// re-snapshotted.
    /// </summary>
    internal void PermitStairTypeReplan(StairsType type, IReadOnlySet<long> writable)
    {
        var authored = writable;
        var id = type.Id.Value;
        if ((TypesAtEntry?.Contains(id) ?? false) && !_layerWrites.ContainsKey(id))
            _layerWrites.Add(id, (type.UniqueId, StairLayerState(type),
                StairLayerState));
        _latest.Remove(id);
        _scope.Add(id);
        _modified.Add(id);
        _step?.Modified.Add(id);
        // The local function closes over authored, so the stored reader later compares with the
        // same writable parameters as the first capture.
        string StairLayerState(ElementType current) =>
            TypeState(current, new HashSet<Guid> { RevitHostTypeProvenance.LayerStampSchemaGuid },
                writableParameters: authored);
    }

    /// <summary>The layer-stamp entry's capture: the type's state with the
    /// layer-stamp schema included.</summary>
    private static string LayerWriteState(ElementType type) => TypeState(type,
        new HashSet<Guid> { RevitHostTypeProvenance.LayerStampSchemaGuid }, true, null);

    /// <summary>Records a definition this step activates: a type that existed
    /// at entry keeps its prior state for verification.</summary>
    private void RecordKeptDefinition(ElementType type)
    {
        var id = type.Id.Value;
        // Without an entry census nothing is recorded, not even scope. A repeated activation of
        // the same type returns here and keeps the first saved state.
        if (TypesAtEntry is not { } entry || _activated.ContainsKey(id))
            return;
        // A type created after entry has no prior state to keep, but it still enters scope and
        // modified.
        if (entry.Contains(id))
            _activated.Add(id, (type.UniqueId, TypeStateCached(type)));
        _scope.Add(id);
        _modified.Add(id);
        _step?.Modified.Add(id);
    }

    /// <summary>
    /// Captures the element's current state through read, together with its native object facts, as
    /// of this moment.
    /// </summary>
    private static ProtectedState Freeze(Element element, Func<Element, string> read) =>
        new(element.Id.Value, element.UniqueId, read, read(element),
            RevitNativeObjectFacts.Of(element, false), null, false);

    internal string ReadFull(Element element) => ReadFullState(element, fresh: true);

    /// <summary>The cached variant of <see cref="ReadFull"/>: reads fresh only
    /// while acceptance reads must be fresh.</summary>
    internal string ReadFullCached(Element element) => ReadFullState(element,
        fresh: _acceptanceReadsFresh);

    private string ReadFullState(Element element, bool fresh)
    {
        // Results are cached per element id under the "full" key, and fresh forces a re-read.
        // Types use their type state; other elements use their metadata read with no extra
        // schemas.
        return CachedRead(element.Id.Value, fresh, () =>
            element is ElementType type
                ? TypeState(type, null, false, null)
                : ReadMetadata(element, new HashSet<Guid>(), null, null),
            "full");
    }

    /// <summary>Protects the element and the dependent elements and type
    /// records visible to the native API.</summary>
    internal Observation Capture(Element root, IReadOnlyCollection<ElementField> fields,
        Action<string>? reportFailure = null, IReadOnlySet<long>? deletable = null,
        IReadOnlySet<long>? derived = null, IReadOnlySet<long>? written = null,
        bool pinsJudged = false, MetadataRelease? rootRelease = null,
        bool withinRoundOff = false, IReadOnlySet<long>? declared = null,
        bool regeneratedNeighbor = false)
    {
        // Callers that have already judged pins pass pinsJudged to skip this check.
        if (!pinsJudged && PinRefuses(root, fields))
            throw new InvalidOperationException(
                "A native pin protects this element's placement.");
        // derived is forwarded as the set of ids the walk leaves unobserved.
        return Observe(root, fields, reportFailure, derived, deletable, written,
            rootRelease, withinRoundOff, declared: declared,
            regeneratedNeighbor: regeneratedNeighbor);
    }

    /// <summary>A pinned element refuses any move field; a grid is exempt.</summary>
    internal static bool PinRefuses(Element element, IReadOnlyCollection<ElementField> fields) =>
        element.Pinned && element is not Grid && fields.Any(PinRule.IsMove);

    private Observation Observe(Element root, IReadOnlyCollection<ElementField> fields,
        Action<string>? reportFailure = null, IReadOnlySet<long>? unobserved = null,
        IReadOnlySet<long>? deletable = null, IReadOnlySet<long>? written = null,
        MetadataRelease? rootRelease = null, bool withinRoundOff = false,
        bool besideTheRootsInserts = false, IReadOnlySet<long>? declared = null,
        bool regeneratedNeighbor = false, bool spansNoWrite = false)
    {
        // The cost scope covers only the walk. It ends when Observe returns, before the returned
        // closures ever run.
        using var cost = RevitDocumentWriteGuard.AuditCost.Begin();
        var tree = Walk(root, fields, unobserved, declared, written, rootRelease,
            besideTheRootsInserts, regeneratedNeighbor, spansNoWrite);
        tree.RootId = root.Id.Value;
        tree.WithinRoundOff = withinRoundOff;
        // Each observation gets a rising sequence number, which is later passed to
        // IsLeftToACellSwap during verification.
        tree.Sequence = ++_observations;
        // Ids the caller left unobserved still count as visited, even though no state was captured
        // for them.
        if (unobserved is not null)
            tree.Visited.UnionWith(unobserved);
        // Verification and freezing are deferred closures over the same tree and deletable set, so
        // they read the document as it is when invoked.
        return new Observation(tree.Visited, () => VerifyObserved(tree, deletable, reportFailure),
            () => FreezeObserved(tree, deletable), ProtectedStates(tree), tree.Bookkeeping, null);
    }

    private ObservedTree Walk(Element root, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<long>? unobserved, IReadOnlySet<long>? metadataRoots = null,
        IReadOnlySet<long>? written = null, MetadataRelease? rootRelease = null,
        bool besideTheRootsInserts = false, bool regeneratedNeighbor = false,
        bool spansNoWrite = false)
    {
        // Moving starts as a copy of the written ids, so the caller's set is not changed as
        // dependents join. A curtain wall root whose location or pin is requested records its id
        // and unique id, so its grid lines can be read against its bottom datum.
        var tree = new ObservedTree { RegeneratedNeighbor = regeneratedNeighbor,
            SpansNoWrite = spansNoWrite,
            Moving = new HashSet<long>(written ?? new HashSet<long>()),
            RootRelease = rootRelease is null ? null : (root.Id.Value, rootRelease),
            CurtainGridDatumHost = root is Wall { CurtainGrid: not null }
                && fields.Any(field => field is ElementField.LocationPoint or ElementField.Pinned)
                ? (root.Id.Value, root.UniqueId) : null,
            WallProfileElements = root is Wall { SketchId: { } sketchId }
                && _document.GetElement(sketchId) is Sketch sketch
                    ? sketch.GetAllElements().Select(id => id.Value).ToHashSet()
                    : null
        };
        foreach (var element in Reach(_document, root, besideTheRootsInserts))
        {
            // Every reached element is marked visited before any skip, so skipped elements still
            // appear in the Observation's visited set.
            tree.Visited.Add(element.Id.Value);
            var isRoot = element.Id == root.Id;
            // Only non-root elements are flagged as bookkeeping.
            if (!isRoot && RevitNativeObjectFacts.IsRevitsBookkeeping(element))
                tree.Bookkeeping.Add(element.Id.Value);
            // A metadata root contributes only its type's state and is not observed itself, even
            // when it is the root.
            if (metadataRoots?.Contains(element.Id.Value) == true)
            {
                if (_document.GetElement(element.GetTypeId()) is ElementType revealedType)
                    tree.Types.TryAdd(revealedType.Id.Value,
                        (revealedType.UniqueId, TypeStateCached(revealedType)));
                continue;
            }
            // Non-root elements that are in the unobserved set or flagged as bookkeeping are
            // skipped.
            if (!isRoot && (unobserved?.Contains(element.Id.Value) == true
                || tree.Bookkeeping.Contains(element.Id.Value)))
                continue;
            ObserveElement(tree, root, element, fields);
        }
        // This runs once, after every element has been observed, over the finished tree.
        QualifyContinuousRailPaths(tree, root, fields);
        return tree;
    }

    private void ObserveElement(ObservedTree tree, Element root, Element element,
        IReadOnlyCollection<ElementField> fields)
    {
        // A type reached as a dependent is kept only as type state. A root type is observed as an
        // element unless it is a panel type.
        if (element is ElementType type && (element.Id != root.Id || element is PanelType panel))
        {
            // TryAdd keeps the first capture when a type is reached more than once.
            tree.Types.TryAdd(type.Id.Value, (type.UniqueId, TypeStateCached(type)));
            return;
        }

        // This is taken before the profile check, so it runs even for an element that is then
        // refused.
        CaptureDestructiveFreshness(element);
        // A regenerated neighbor needs only an observable profile, while others need a known one.
        // Unqualified storage also refuses the element, and the exception fails the whole capture.
        if (!(tree.RegeneratedNeighbor
            ? ObservableProfile(element)
            : KnownProfile(element))
            || RevitReplacementProtection.HasUnqualifiedFennoRaStorage(element))
            throw new InvalidOperationException(
                $"No qualified preservation profile for native element {element.Id.Value} " +
                $"({element.GetType().Name}; category={element.Category?.Name ?? "none"}" +
                $"{PlacementDescription(element)}).");
        // The root keeps exactly the requested fields. A dependent gets the fields the root's
        // change releases, judged against the elements already moving and the wall's profile
        // sketch elements.
        var locals = element.Id == root.Id
            ? fields.ToArray()
            : DependentReleases(root, element, fields, tree.Moving, tree.WallProfileElements);
        // A dependent whose releases include geometry joins Moving, so dependents visited later
        // see it as moving.
        if (element.Id != root.Id && NativeStateReleases.Geometry(locals))
            tree.Moving.Add(element.Id.Value);
        // For a grid whose view scopes are released, the overridable views where it can be visible
        // are recorded and later passed to its read.
        if (element is Grid captured && locals.Contains(ElementField.GridViewScopes))
            tree.ViewScopes[captured.Id.Value] = OverridableViews()
                .Where(captured.CanBeVisibleInView)
                .Select(view => view.Id.Value)
                .ToHashSet();
        // The state stored here is the baseline that VerifyObserved later compares against, read
        // through this same ReadObserved path.
        tree.Elements.Add((element.Id.Value, element.UniqueId, locals,
            ReadObserved(tree, element, locals, null), null));

        if (_document.GetElement(element.GetTypeId()) is ElementType revealed
            && !tree.Types.ContainsKey(revealed.Id.Value))
            tree.Types.Add(revealed.Id.Value, (revealed.UniqueId, TypeStateCached(revealed)));
    }

    private string ReadObserved(ObservedTree tree, Element element,
        IReadOnlyCollection<ElementField> allowed,
        RailPathObservation? railPath, RailPathIndex? railPaths = null)
    {
        // With no rail path, both sides are null and therefore equal, so no index is used; the
        // same holds when the element is its own rail. Otherwise the index is read unless the
        // caller supplied one.
        if (railPath?.ElementUid == railPath?.RailUid)
            railPaths = null;
        else
            railPaths ??= ReadRailPathIndex(tree.RailUids);
        IReadOnlyCollection<ElementField> modelCurveReleases = RailModelCurveFields(
            element, allowed, railPath, railPaths);
        // Tracked release data applies only when this element is the root named in RootRelease.
        var tracked = tree.RootRelease is (var rootElement, var tracked1)
            && rootElement == element.Id.Value ? tracked1 : null;
        // A curtain grid line is read against its host wall's bottom datum.
        double? hostBottom = element is CurtainGridLine &&
            tree.CurtainGridDatumHost is (var hostId, var hostUid)
                ? (_document.GetElement(new ElementId(hostId)) is Wall host && host.UniqueId == hostUid
                    ? RevitCurtainGridStations.BottomFeet(host)
                        ?? throw new InvalidOperationException(
                            "The curtain grid's host datum is unreadable.")
                    : throw new InvalidOperationException(
                        "The curtain grid's host identity changed."))
                : null;
        // Extra schemas are read only for a tracked root: its writable integration schemas plus
        // the release's own schemas. Elements added or created in this operation are flagged as
        // such.
        return Read(element, modelCurveReleases,
            tracked is null ? null : WritableIntegrationSchemas(element, modelCurveReleases)
                .Concat(tracked.Schemas).ToHashSet(),
            tracked?.Parameters, tracked?.Builtins, false, false,
            viewScope: tree.ViewScopes.GetValueOrDefault(element.Id.Value),
            heightFollowsLevel: false, railPath: railPath, railPaths: railPaths,
            requiredRailDatumViews: null,
            compareOnly: tree.RegeneratedNeighbor,
            curtainGridDatumFeet: hostBottom, spansNoWrite: tree.SpansNoWrite,
            createdInOperation: _added.Contains(element.Id.Value)
                || _created.ContainsKey(element.Id.Value));
    }

    private bool VerifyObserved(ObservedTree tree, IReadOnlySet<long>? deletable = null,
        Action<string>? reportFailure = null)
    {
        // The rail path index is read once here and shared by every element re-read.
        var railPaths = tree.RailUids.Length == 0
            ? null : ReadRailPathIndex(tree.RailUids);
        // All stops at the first mismatch, so reportFailure hears only of the first failing
        // element or type, and elements are checked before types. Types with a recorded layer
        // write are not compared here, and rows that released fields allow their parameter set to
        // change.
        return tree.Elements.All(observed => IsLeftToACellSwap(observed.Id, tree.RootId, tree.Sequence)
            || Matches(observed.Id, observed.Uid, observed.State,
                current => ReadObserved(tree, current, observed.Fields, observed.RailPath, railPaths),
                deletable, reportFailure, observed.Fields.Length != 0,
                tree.WithinRoundOff))
            && tree.Types.All(observed => _layerWrites.ContainsKey(observed.Key) || Matches(observed.Key, observed.Value.Uid, observed.Value.State,
                current => TypeStateCached((ElementType)current),
                deletable, reportFailure));
    }

    /// <summary>
    /// An element counts as removed only if it was deletable and is now gone. A gone element
    /// outside deletable instead fails the identity check in Matches.
    /// </summary>
    private bool Removed(long id, IReadOnlySet<long>? deletable) =>
        deletable?.Contains(id) == true
        && _document.GetElement(new ElementId(id)) is null;

    private bool Matches(long id, string uid, string expected, Func<Element, string> read,
        IReadOnlySet<long>? deletable, Action<string>? reportFailure,
        bool parameterSetMayChange = false, bool withinRoundOff = false)
    {
        if (Removed(id, deletable))
            return true;
        // A missing element and a different unique id at the same id both count as an identity
        // change.
        if (_document.GetElement(new ElementId(id)) is not Element element || element.UniqueId != uid)
        {
            reportFailure?.Invoke(
                $"Protected native identity changed for element {id} ({ObservedKind(expected)}).");
            return false;
        }
        string current, before;
        // A read that throws is reported and counts as a mismatch rather than propagating.
        try { current = read(element); }
        catch (Exception exception)
        {
            reportFailure?.Invoke(
                $"Protected native state cannot be verified for {element.GetType().Name} " +
                $"{id}: {exception.Message}");
            return false;
        }
        (current, before) = OnStandingViews(expected, current, element);
        // Both states first pass through OnStandingViews, which yields the pair to compare. When
        // the row released fields, OnSharedParameters adjusts that pair again.
        if (parameterSetMayChange)
            (current, before) = OnSharedParameters(current, before);
        // A capture taken with withinRoundOff set is compared with the tolerant comparison.
        if ((withinRoundOff
            ? NativeStateComparison.SameWithinRoundOff(current, before)
            : NativeStateComparison.Same(current, before)))
            return true;
        // States are JSON text, parsed only when a reporter listens, so the message can name the
        // first changed property under the root name "state".
        if (reportFailure is not null)
        {
            using var currentJson = System.Text.Json.JsonDocument.Parse(current);
            using var beforeJson = System.Text.Json.JsonDocument.Parse(before);
            reportFailure($"Protected native state changed for {element.GetType().Name} {id} " +
                $"at {FirstChangedProperty(currentJson.RootElement, beforeJson.RootElement, "state")}.");
        }
        return false;
    }

    /// <summary>
    /// Deletable elements that are gone are left out, and every other element and type is looked up
    /// afresh. Types are frozen with their cached full state.
    /// </summary>
    private ProtectedState[] FreezeObserved(ObservedTree tree, IReadOnlySet<long>? deletable = null) =>
        tree.Elements.Where(row => !Removed(row.Id, deletable))
            .Select(row => FreezeObservedElement(_document.GetElement(new ElementId(row.Id))!,
                row.Fields, row.RailPath, tree.RegeneratedNeighbor))
            .Concat(tree.Types.Keys.Where(id => !Removed(id, deletable)).Select(id =>
                Freeze(_document.GetElement(new ElementId(id))!, ReadFullCached)))
            .ToArray();
}
