/*
 * Keeps held-until-reverted holds in step with a Revit document by building a census of what the
 * managed roots, and the levels carrying a maintained identity, reach through native references,
 * and handing a DependencyImpactIndex built from it to the holds. Refresh is the entry point: it
 * reuses the last completed census when the document, change generation, managed keys, proposal
 * and stored checkpoint all match. Otherwise it collects every element and either reads each one
 * or walks the reach from the roots, optionally cross-checked against a full read. The walk may
 * patch a kept relationship snapshot with changes recorded through ObserveOwnChange, which must
 * arrive with consecutive generations. Observe and InvalidateRelationships drop the kept snapshot,
 * the completed census and the own-change record together.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Wire = RevitAddin.Core.Wire;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RevitAddin;

/// <summary>Held-until-reverted policy over the managed element dependency census.</summary>
internal sealed class RevitManagedDependencyGuard
{
    /// <summary>
    /// Defaults from the environment variable named below. When false, RelationshipsFor reads every
    /// element instead of walking the reach of the roots. The init accessor lets a creator override
    /// the default.
    /// </summary>
    internal bool ReadsReachOnly { get; init; } = DefaultEnabledFlag.IsEnabled(Environment
        .GetEnvironmentVariable("FENNORA_DEPENDENCY_REACH_CENSUS"));
    /// <summary>
    /// The same variable name as above, quoted in LastFullReadReason when the reach walk is
    /// switched off.
    /// </summary>
    internal const string ReachFlagVariable = "FENNORA_DEPENDENCY_REACH_CENSUS";

    /// <summary>
    /// Enabled from its own flag variable together with the verifier mode. When true, Proven reads
    /// every element a second time to confirm each reach census before it is used.
    /// </summary>
    internal bool CrossCheck { get; init; } = DependencyCensusCrossCheck.Enabled(Environment
        .GetEnvironmentVariable(DependencyCensusCrossCheck.FlagVariable), App.VerifierModeEnabled);

    /// <summary>
    /// Receives every index Refresh builds and every observed change. It owns Held, LatestCapture
    /// and the hand-off of holds.
    /// </summary>
    private readonly DependencyImpactHolds _holds = new();
    /// <summary>
    /// The index from the last cacheable, complete refresh, together with the exact inputs it was
    /// built from. ReuseCensus serves it again only when every input still matches.
    /// </summary>
    private CompletedCensus? _completedCensus;
    /// <summary>
    /// The relationship snapshot kept from the last cacheable, complete refresh. ReachOf uses it as
    /// the base for an unchanged or patched walk.
    /// </summary>
    private RelationshipSnapshot? _relationships;
    /// <summary>
    /// The generation of the last own change recorded since the kept snapshot, or null when none
    /// was recorded. The next own change must carry exactly this value plus one, or the kept
    /// generation plus one when it is null.
    /// </summary>
    private long? _ownThroughGeneration;
    /// <summary>
    /// The first reason the own-change record became unusable. It outlives the invalidation that
    /// follows, so the next full read can report it.
    /// </summary>
    private string? _ownChangesLost;
    /// <summary>
    /// Ids the add-in added or modified itself since the kept snapshot. The two sets below hold the
    /// added and deleted ids separately, which ReachOf needs to work out the expected element
    /// count.
    /// </summary>
    private readonly HashSet<long> _ownChanged = new();
    private readonly HashSet<long> _ownAdded = new();
    private readonly HashSet<long> _ownDeleted = new();

    /// <summary>
    /// The proposal and stored checkpoint are held weakly, so holding them does not keep them
    /// alive. Reuse needs the very same live object; once one has been collected, the census is
    /// never reused again.
    /// </summary>
    private sealed record CompletedCensus(Document Document, long Generation,
        Dictionary<long, string> Managed, WeakReference<Wire.ModelSnapshot>? Proposal,
        WeakReference<AcceptedCheckpoint>? Stored, bool Retired, DependencyImpactIndex Index,
        IReadOnlyList<string> Unresolved);

    /// <summary>
    /// Returns the cached index only when every input equals the cached one, and null otherwise.
    /// The managed maps match when they have the same count and every pair of one is found, with
    /// the same value, in the other. The early return in Refresh skips recomputing Unresolved, so
    /// it is restored here.
    /// </summary>
    private DependencyImpactIndex? ReuseCensus(Document document,
        IReadOnlyDictionary<long, string> managed, Wire.ModelSnapshot? proposal,
        AcceptedCheckpoint? stored, bool retired, long generation)
    {
        // IsValidObject is checked before Equals because a closed document is no longer a valid
        // object.
        if (_completedCensus is not { } cached || !document.IsValidObject
            || !cached.Document.IsValidObject || !cached.Document.Equals(document)
            || cached.Generation != generation || cached.Retired != retired
            || !SameLiveReference(cached.Proposal, proposal) || !SameLiveReference(cached.Stored, stored)
            || cached.Managed.Count != managed.Count
            || !managed.All(pair => cached.Managed.TryGetValue(pair.Key, out var m) && m == pair.Value))
        {
            return null;
        }
        Unresolved = cached.Unresolved;
        return cached.Index;
    }

    /// <summary>
    /// With a recorded reference, this is true only if its target is still alive and is the same
    /// object as current. With no recorded reference, it is true only if current is also null.
    /// Example: a cached null proposal against a new, non-null proposal gives false.
    /// </summary>
    private static bool SameLiveReference<T>(WeakReference<T>? previous, T? current) where T : class =>
        previous is { } weak ? weak.TryGetTarget(out var target) && ReferenceEquals(target, current)
            : current is null;

    /// <summary>The difference between the two censuses, when both ran and disagreed.</summary>
    internal string? LastCrossCheckDifference { get; private set; }

    /// <summary>Accepts a reach census only if a second walk, fetching every element one at a time,
    /// derives the same relationships. A difference quotes the first differing node.</summary>
    private RelationshipSnapshot Proven(Document document, IList<Element> elements,
        IReadOnlyDictionary<long, string> identities, IEnumerable<long> roots,
        RelationshipSnapshot census)
    {
        // When cross-checking is off, the reach census is returned as it stands.
        if (!CrossCheck) return census;

        // The second walk's result: every readable element's node and opaque references, keyed by
        // element id.
        var everyElement = new Dictionary<long, (DependencyNode Node, IReadOnlyCollection<string> Opaque)>();
        // A read failure of an element the census reached is not caught, so it propagates and
        // fails the whole refresh.
        var reachedIds = new HashSet<long>(census.Nodes.Select(node => node.ElementId));
        foreach (var element in elements)
        {
            try
            {
                var node = ReadNode(document, identities, element, out var opaque);
                everyElement[node.ElementId] = (node, opaque);
            }
            // An element the walk did not reach may fail to read without bearing on the census.
            catch (Exception ex) when ((ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
                && !reachedIds.Contains(element.Id.Value))
            { }
        }
        // The roots are materialised once because both FirstDifference and FromFullRead enumerate
        // them.
        var rootIds = roots.ToArray();
        // Census nodes with no opaque entry are paired with an empty array, so they compare equal
        // to a full read that found none.
        LastCrossCheckDifference = DependencyCensusCrossCheck.FirstDifference(rootIds,
            census.Nodes.ToDictionary(node => node.ElementId,
                node => (node, (IReadOnlyCollection<string>)census.OpaqueById.GetValueOrDefault(
                    node.ElementId, Array.Empty<string>()))),
            everyElement);
        // A difference falls back to the full read, not to the walk and not to a guess: a miss
        // under-catalogues, and the only complete answer available is reading every element.
        return LastCrossCheckDifference is null
            ? census
            : FromFullRead(document, elements, rootIds, census.Generation, everyElement);
    }

    /// <summary>Reads every element once; the relationship snapshot the census is derived from.</summary>
    private RelationshipSnapshot EveryElement(Document document, IList<Element> elements,
        IReadOnlyDictionary<long, string> identities, long generation)
    {
        // A full read always starts without a kept census. Every element is read, so the read
        // count grows by the number of elements.
        RelationshipScanCount++;
        var nodes = new List<DependencyNode>(elements.Count);
        // Sorted by element id, so the flattened opaque list comes out in a stable order.
        var opaque = new SortedDictionary<long, string[]>();
        foreach (var element in elements)
        {
            nodes.Add(ReadNode(document, identities, element, out var values));
            if (values.Length > 0) opaque.Add(element.Id.Value, values);
        }
        LastRelationshipReadCount += nodes.Count;
        // Unlike a walk, this snapshot holds a node for every element, not only those reached from
        // the roots.
        return new RelationshipSnapshot(document, generation, IdsOf(elements), nodes.ToArray(),
            opaque.Values.SelectMany(values => values).ToArray(), opaque);
    }

    /// <summary>The census the reach machinery would have derived, computed over reads already paid
    /// for.</summary>
    private static RelationshipSnapshot FromFullRead(Document document, IList<Element> elements,
        IEnumerable<long> roots, long generation,
        Dictionary<long, (DependencyNode Node, IReadOnlyCollection<string> Opaque)> full)
    {
        // Runs the same walk the reach machinery uses, but serves nodes from the full read. Ids
        // missing from it, such as unreached elements that failed to read, return null to the
        // walker. Opaque entries are kept only for nodes the walk reached.
        IReadOnlyList<DependencyNode> census = DependencyReach.Walk(
            roots, id => full.TryGetValue(id, out var read) ? read.Node : null);
        var opaque = new SortedDictionary<long, string[]>(census
            .Where(node => full[node.ElementId].Opaque.Count > 0)
            .ToDictionary(node => node.ElementId, node => full[node.ElementId].Opaque.ToArray()));
        return new RelationshipSnapshot(document, generation, IdsOf(elements), census.ToArray(),
            opaque.Values.SelectMany(values => values).ToArray(), opaque);
    }

    /// <summary>
    /// Every collected element id. The kept snapshot stores these so a later refresh can compare
    /// element counts and tell which deletions touched it.
    /// </summary>
    private static HashSet<long> IdsOf(IEnumerable<Element> elements) =>
        new(elements.Select(element => element.Id.Value));

    /// <summary>Every held-until-reverted element changed in any capture so far. Bundles one read.</summary>
    internal IReadOnlyCollection<string> Held => _holds.Held;

    /// <summary>The capture the current holds answer for; it only advances.</summary>
    internal long LatestCapture => _holds.LatestCapture;

    /// <summary>Releases the holds recorded through the given capture.</summary>
    internal IReadOnlyCollection<string> HandOff(long throughCapture) => _holds.HandOff(throughCapture);

    /// <summary>Whether the holds record edits through the given capture.</summary>
    internal bool HasEditsThrough(long throughCapture) => _holds.HasEditsThrough(throughCapture);

    internal HeldUntilRevertedChanges TakeHeldUntilRevertedChanges() => _holds.TakeHeldUntilRevertedChanges();

    /// <summary>Non-null when the census could not be read completely and cannot serve as proof.</summary>
    internal string? Unavailable { get; private set; }

    /// <summary>The elements whose ties to others the last refresh read fresh; the rest were
    /// reused from the kept census.</summary>
    internal int LastRelationshipReadCount { get; private set; }

    /// <summary>Relationship reads that started without a kept census.</summary>
    internal int RelationshipScanCount { get; private set; }

    /// <summary>Refreshes that collected the document's elements instead of reusing the completed
    /// census.</summary>
    internal int CensusReadCount { get; private set; }

    /// <summary>The dependency impact indexes built so far.</summary>
    internal int IndexBuildCount { get; private set; }

    /// <summary>Why the last refresh read the whole document instead of the reach of its managed
    /// elements, or null when the reach machinery ran. For diagnostics.</summary>
    internal string? LastFullReadReason { get; private set; }

    /// <summary>
    /// Levels whose identity no design maps and opaque native references found by the last refresh.
    /// Empty when nothing unexplained was found.
    /// </summary>
    internal IReadOnlyList<string> Unresolved { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Forgets the kept relationship snapshot, the completed census and the own changes recorded
    /// against them; the relationships are read again on the next refresh.
    /// </summary>
    internal void InvalidateRelationships()
    {
        // Clears the own-change record, including its lost reason. ObserveOwnChange saves that
        // reason before calling here and restores it afterwards.
        _relationships = null;
        _completedCensus = null;
        ClearOwnChanges();
    }

    /// <summary>Every document-changed event this guard sees passes through here: forget any
    /// native relationship snapshot that event may have changed, and let the holds observe the
    /// changed elements.</summary>
    internal void Observe(IEnumerable<long> changedIds)
    {
        // Every observed change drops the kept snapshot and the completed census, whichever
        // elements changed, so the next refresh reads relationships again.
        InvalidateRelationships();
        _holds.Observe(changedIds);
    }

    /// <summary>Reconciles the holds with the document. With a native change generation and no
    /// change open on the document, a completed census for the same inputs and generation is
    /// reused.</summary>
    internal IReadOnlyCollection<string> Refresh(
        Document document,
        IReadOnlyDictionary<long, string> managedKeys,
        Wire.ModelSnapshot? proposal = null,
        long? nativeChangeGeneration = null)
    {
        // Diagnostics are reset so they describe this refresh only. A reused census returns with
        // them still cleared and the read count at zero.
        LastRelationshipReadCount = 0;
        LastFullReadReason = null;
        LastCrossCheckDifference = null;
        var dependencies = new List<DependencyNode>();
        // A copy, so that adding level roots does not change the caller's map.
        var roots = new Dictionary<long, string>(managedKeys);
        var protectedLevels = new HashSet<long>();
        var unresolved = new List<string>();
        // Caching needs a change generation, a document that is not modifiable and no open native
        // operation. Only then does the generation stand for the document's state.
        var cacheable = nativeChangeGeneration is { } && !document.IsModifiable
            && !RevitDocumentWriteGuard.HasOpenNativeOperation(document);
        // A refresh that cannot be cached leaves no kept state behind for a later refresh to use.
        if (!cacheable) InvalidateRelationships();
        // A family document is marked unavailable up front, yet the refresh still runs. Its index
        // is built as incomplete and its census is never recorded.
        Unavailable = document.IsFamilyDocument
            ? "Family-document dependency effects require qualified reimport." : null;
        AcceptedCheckpoint? accepted = null;
        var retired = false;
        try
        {
            // The stored checkpoint is read fresh on every refresh.
            accepted = AcceptedCheckpointStorage.ReadStored(document);
            // A checkpoint counts as retired only when one is stored.
            retired = accepted is not null && AcceptedCheckpointStorage.IsRetired(document, accepted);
            // The generation is known to be present here, because cacheable requires it.
            if (cacheable && ReuseCensus(document, managedKeys, proposal, accepted, retired,
                    nativeChangeGeneration!.Value) is { } reused)
            {
                // The cached index is handed to the holds again, and no census or index counter is
                // incremented.
                _holds.Refresh(reused);
                return _holds.Held;
            }
            // Cleared before reading, so a failure below leaves no completed census from earlier
            // inputs.
            _completedCensus = null;
            CensusReadCount++;
            using var collector = new FilteredElementCollector(document);
            // An element-type filter or'ed with its inverted form matches every element in the
            // document.
            var elements = collector.WherePasses(new LogicalOrFilter(
                new ElementIsElementTypeFilter(), new ElementIsElementTypeFilter(true)))
                .ToElements();
            // Maps each element id to its UniqueId. Nodes are stamped with these, and Matching
            // checks the kept snapshot against them.
            var identities = elements.ToDictionary(element => element.Id.Value, element => element.UniqueId);
            // Levels carrying a maintained identity join the roots and hold on a change of their own.
            AddLevelRoots(elements, proposal, retired ? null : accepted?.Snapshot,
                retired ? LevelUidsOf(accepted!.Snapshot) : new HashSet<string>(StringComparer.Ordinal),
                roots, protectedLevels, unresolved);
            // The roots now include the level roots added above.
            var relationships = RelationshipsFor(document, elements, identities, roots.Keys,
                nativeChangeGeneration, cacheable);
            // Level messages come first, followed by opaque references from the relationship read.
            unresolved.AddRange(relationships.Opaque);
            Unresolved = unresolved.ToArray();
            // Only protected level nodes hold on a change of their own; every other node keeps the
            // false value ReadNode gives it.
            dependencies.AddRange(relationships.Nodes.Select(node =>
                node with { HoldOnSelfChange = protectedLevels.Contains(node.ElementId) }));
            // The snapshot is kept only when it can be tied to a generation and is complete. It
            // already reflects every earlier own change, so the own-change record starts afresh.
            if (cacheable && Unavailable is null)
            {
                _relationships = relationships;
                ClearOwnChanges();
            }
        }
        catch (Exception ex)
        {
            // Any failure drops the kept state and records the exception type and message. The
            // index below is then built as incomplete from whatever dependencies were gathered
            // before the failure.
            InvalidateRelationships();
            Unavailable = "Native dependency evidence is incomplete " +
                $"({ex.GetType().Name}: {ex.Message}). Reimport or review the affected managed scope.";
        }

        // An index is built even when the census is unavailable, so the holds always see this
        // refresh's result, flagged as incomplete when needed.
        IndexBuildCount++;
        var index = DependencyImpactIndex.Build(dependencies, roots, complete: Unavailable is null);
        _holds.Refresh(index);
        // An unavailable census is never recorded: the next refresh must run again to report it.
        if (cacheable && Unavailable is null)
        {
            // The managed keys are copied, so later changes to the caller's map cannot make a
            // stale census look current.
            _completedCensus = new CompletedCensus(document, nativeChangeGeneration!.Value,
                new Dictionary<long, string>(managedKeys),
                proposal is null ? null : new WeakReference<Wire.ModelSnapshot>(proposal),
                accepted is null ? null : new WeakReference<AcceptedCheckpoint>(accepted),
                retired, index, Unresolved);
        }
        return _holds.Held;
    }

    /// <summary>
    /// One walk of the managed census's relationship graph.
    /// <para>
    /// <paramref name="reusable"/> carries relationships already paid for: every id in
    /// <paramref name="stale"/> is re-read, the rest are served from the kept census when it holds
    /// them and fetched once otherwise. <see cref="LastRelationshipReadCount"/> counts the fetches;
    /// either way each element is read at most once for the walk.
    /// </para></summary>
    private RelationshipSnapshot Walk(Document document, IList<Element> elements,
        IReadOnlyDictionary<long, string> identities, IEnumerable<long> roots, long generation,
        RelationshipSnapshot? reusable, IReadOnlySet<long> stale)
    {
        // A walk with no reusable snapshot counts as a scan started without a kept census.
        if (reusable is null) RelationshipScanCount++;
        var census = new ReachCensus(document, identities, elements, reusable, stale);
        // The walker asks the census for each id it meets. The census serves the kept node or
        // reads the element, and returns null for ids that are not in the document.
        IReadOnlyList<DependencyNode> nodes = DependencyReach.Walk(roots, census.NodeOf);
        LastRelationshipReadCount += census.Reads;
        var walkedNodes = nodes.ToArray();
        var opaque = census.OpaqueById.Values.SelectMany(values => values).ToArray();
        // The opaque entries cover only visited ids, whether they were read fresh or carried over
        // from the kept snapshot.
        return new RelationshipSnapshot(document, generation, IdsOf(elements), walkedNodes, opaque,
            census.OpaqueById);
    }

    /// <summary>
    /// Roles are held in an ordinally sorted map, so the same relationships always serialize to the
    /// same JSON string. HoldOnSelfChange starts false here; Refresh sets it for protected levels.
    /// </summary>
    private static DependencyNode ReadNode(Document document, IReadOnlyDictionary<long, string> identities,
        Element element, out string[] opaque)
    {
        var relationships = new NativeRelationships(document, identities, element);
        relationships.Read();
        opaque = relationships.Opaque.ToArray();
        return new DependencyNode(element.Id.Value, relationships.Dependencies,
            JsonSerializer.Serialize(relationships.Roles), false, opaque.Length > 0,
            PersonEditTies.HeldUntilRevertedRolesOf(relationships.Roles), identities[element.Id.Value]);
    }

    /// <summary>
    /// The non-blank uids of the levels the snapshot would provision, compared ordinally.
    /// </summary>
    private static HashSet<string> LevelUidsOf(Wire.ModelSnapshot snapshot) =>
        ForwardTranslator.LevelsToProvision(snapshot).Select(level => level.Uid)
            .Where(uid => !string.IsNullOrWhiteSpace(uid)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Sources are merged from the accepted snapshot first and then the proposal, so the proposal
    /// wins for a shared uid. Example: accepted maps U to L1 and the proposal maps U to Level 1,
    /// giving Level 1. A level without a readable stamp is refused when it is maintained and
    /// ignored otherwise. A stamped level is skipped when it belongs only to the left design,
    /// refused on a duplicate uid or a conflicting binding, and reported when no design maps it.
    /// Every other stamped level becomes a protected root.
    /// </summary>
    private static void AddLevelRoots(IEnumerable<Element> elements, Wire.ModelSnapshot? proposal,
        Wire.ModelSnapshot? accepted, IReadOnlySet<string> leftDesignLevelUids,
        Dictionary<long, string> roots, HashSet<long> protectedLevels, List<string> unresolved)
    {
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (uid, name) in LevelSourcesOf(accepted)) sources[uid] = name;
        foreach (var (uid, name) in LevelSourcesOf(proposal)) sources[uid] = name;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var level in elements.OfType<Level>())
        {
            if (FennoRaLevelIdentity.Read(level) is not { } stamp)
            {
                if (IsFennoRaLevel(level))
                    throw new NativeElementRefusedException(
                        "Maintained level '" + level.Name + "' has no readable stable identity.",
                        RevitNativeHoldElement.Of(level), null, null);
                continue;
            }
            // This skip comes before the duplicate check, so the uid of a skipped left-design
            // level is never recorded as seen.
            if (!sources.ContainsKey(stamp.Uid) && leftDesignLevelUids.Contains(stamp.Uid)) continue;
            if (!seen.Add(stamp.Uid))
                throw new NativeElementRefusedException("Level '" + level.Name + "' has a duplicate identity.",
                    RevitNativeHoldElement.Of(level), null, null);
            if (!sources.TryGetValue(stamp.Uid, out var source))
            {
                unresolved.Add("Level '" + level.Name + "' carries a Lanlafen AI identity no design maps to a level");
                continue;
            }
            if (roots.TryGetValue(level.Id.Value, out var bound) && bound != source)
                throw new NativeElementRefusedException(
                    "Level '" + level.Name + "' conflicts with its existing managed binding.",
                    RevitNativeHoldElement.Of(level), null, null);
            roots[level.Id.Value] = source;
            protectedLevels.Add(level.Id.Value);
        }
    }

    /// <summary>
    /// Maps each non-blank level uid to its source name within one design. The same uid repeated
    /// with the same name is accepted; with two different names it throws.
    /// </summary>
    private static Dictionary<string, string> LevelSourcesOf(Wire.ModelSnapshot? snapshot)
    {
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        if (snapshot is null) return sources;
        foreach (var level in ForwardTranslator.LevelsToProvision(snapshot))
        {
            if (string.IsNullOrWhiteSpace(level.Uid)) continue;
            if (sources.TryGetValue(level.Uid, out var name) && name != level.DslName)
                throw new InvalidOperationException("One level identity has two source names in one design.");
            sources[level.Uid] = level.DslName;
        }
        return sources;
    }

    /// <summary>Records a change this add-in made itself, so the kept census can be patched rather
    /// than read again. Any gap in the record forgets the census and keeps the first reason.</summary>
    internal void ObserveOwnChange(Document document, long generation, IReadOnlyCollection<long> added,
        IReadOnlyCollection<long> modified, IReadOnlyCollection<long> deleted, bool committed)
    {
        // The completed census is always dropped, because the generation has moved on. Reasons are
        // tested in order: a rollback, an empty change, no snapshot kept for this document, then a
        // gap in generations. Example: with a kept generation of 40 and nothing recorded yet, only
        // 41 is accepted, then only 42.
        _completedCensus = null;
        var lost = !committed ? "an own change was rolled back"
            : added.Count + modified.Count + deleted.Count == 0 ? "an own change named no element"
            : _relationships is not { } kept || !kept.Document.Equals(document) ? "no census was kept"
            : generation != (_ownThroughGeneration ?? kept.Generation) + 1 ? "a change event was not noted"
            : null;
        if (lost is null)
        {
            _ownChanged.UnionWith(added);
            _ownChanged.UnionWith(modified);
            _ownAdded.UnionWith(added);
            _ownDeleted.UnionWith(deleted);
            // The cap counts changed and deleted ids together; passing it loses the record like
            // any other gap.
            lost = _ownChanged.Count + _ownDeleted.Count > 20000 ? "more own changes than the tracker holds" : null;
        }
        if (lost is not null)
        {
            // The first reason survives because InvalidateRelationships clears it. Later calls
            // then fail with no census kept, but the first reason is still what gets reported.
            var reason = _ownChangesLost ?? lost;
            InvalidateRelationships();
            _ownChangesLost = reason;
            return;
        }
        // Advanced only when the change was recorded.
        _ownThroughGeneration = generation;
    }

    private void ClearOwnChanges()
    {
        _ownChanged.Clear();
        _ownAdded.Clear();
        _ownDeleted.Clear();
        _ownThroughGeneration = null;
        _ownChangesLost = null;
    }

    private RelationshipSnapshot RelationshipsFor(Document document, IList<Element> elements,
        IReadOnlyDictionary<long, string> identities, IEnumerable<long> roots, long? generation, bool cacheable)
    {
        // With the reach walk off, every element is read and no cross-check runs.
        if (!ReadsReachOnly)
        {
            LastFullReadReason = ReachFlagVariable + " is off";
            return EveryElement(document, elements, identities, generation.GetValueOrDefault());
        }
        var rootIds = roots.ToArray();
        // The reach census is confirmed by Proven before use, or replaced by a full read when
        // cross-checking finds a difference.
        return Proven(document, elements, identities, rootIds,
            ReachOf(document, elements, identities, rootIds, generation, cacheable));
    }

    private RelationshipSnapshot ReachOf(Document document, IList<Element> elements,
        IReadOnlyDictionary<long, string> identities, IEnumerable<long> roots, long? generation, bool cacheable)
    {
        // A kept snapshot is considered only when this refresh is cacheable and every kept node
        // still has the same UniqueId in the document.
        var cached = cacheable ? Matching(document, identities) : null;
        string? blocker = null;
        var sketchOwners = new HashSet<long>();
        // Counts added ids that were not also deleted and were not already kept, minus deleted ids
        // the snapshot held. Example: 3 added, one of them also deleted, and 1 kept element
        // deleted gives 2 - 1 = 1, so 100 kept elements are expected to become 101.
        var countChange = cached is null ? 0
            : _ownAdded.Count(id => !_ownDeleted.Contains(id) && !cached.ElementIds.Contains(id))
              - _ownDeleted.Count(cached.ElementIds.Contains);
        // The blocker check runs only if ReuseOf invokes the callback. As a side effect it sets
        // blocker and fills sketchOwners.
        var reuse = cached is null ? RelationshipReuse.None
            : DependencyReach.ReuseOf(cached.Generation, cached.ElementCount, generation, elements.Count,
                _ownThroughGeneration, countChange,
                () => (blocker = PatchBlocker(document, elements, cached, sketchOwners)) is null);
        // When nothing is reused, the reason recorded is the patch blocker if there is one, then
        // the lost own-change reason, then a reason derived from the snapshot and counts.
        LastFullReadReason = reuse == RelationshipReuse.None
            ? blocker ?? _ownChangesLost
                ?? FullReadReason(document, cached, cacheable, generation, elements.Count, countChange)
            : null;
        // Unchanged walks the kept snapshot at its own generation with nothing stale. Patched
        // re-reads the ids DependencyReach.Readers derives from the kept nodes for the changed,
        // deleted and sketch-owner ids. Anything else walks from scratch.
        return reuse switch
        {
            RelationshipReuse.Unchanged => Walk(document, elements, identities, roots, cached!.Generation,
                cached, new HashSet<long>()),
            RelationshipReuse.Patched => Walk(document, elements, identities, roots, generation!.Value, cached,
                DependencyReach.Readers(cached!.Nodes, _ownChanged.Union(_ownDeleted).Union(sketchOwners))),
            _ => Walk(document, elements, identities, roots, generation.GetValueOrDefault(), null,
                new HashSet<long>()),
        };
    }

    /// <summary>
    /// Explains a full read after the fact. If the kept generation or the own-change record matches
    /// the current generation, the element count must be what differed. Example: 103 elements
    /// against 100 kept plus a change of 1 reports 103 and 101.
    /// </summary>
    private string FullReadReason(Document document, RelationshipSnapshot? cached, bool cacheable,
        long? generation, int elementCount, int countChange)
    {
        if (!cacheable) return "the refresh runs inside an open change or without a change generation";
        if (cached is not null)
        {
            return cached.Generation == generation || _ownThroughGeneration == generation
                ? $"the document holds {elementCount} elements; the census expected {cached.ElementCount + countChange}"
                : "a change since the census was not noted as Lanlafen AI's own";
        }
        // With no match, either no snapshot was kept for this document or Matching rejected it
        // because a kept node's UniqueId changed or is gone.
        return _relationships is not { } kept || !kept.Document.Equals(document)
            ? "no census was kept"
            : "an element the census held was deleted or replaced";
    }

    /// <summary>
    /// A missing id yields null, which never equals a node's stored UniqueId, so a deleted kept
    /// element rejects the snapshot.
    /// </summary>
    private RelationshipSnapshot? Matching(Document document, IReadOnlyDictionary<long, string> identities) =>
        _relationships is { } kept && kept.Document.Equals(document)
            && kept.Nodes.All(node => identities.GetValueOrDefault(node.ElementId) == node.NativeUniqueId)
            ? kept : null;

    /// <summary>
    /// Native read failures while judging own changes become a blocker, so the walk starts afresh
    /// instead of failing the refresh.
    /// </summary>
    private string? PatchBlocker(Document document, IList<Element> elements, RelationshipSnapshot cached,
        HashSet<long> sketchOwners)
    {
        try
        {
            return PatchBlockerOf(document, elements, cached, sketchOwners);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            return $"an own change could not be judged ({ex.GetType().Name}: {ex.Message})";
        }
    }

    /// <summary>Why the own changes cannot be patched into the kept census, or null when they
    /// can.</summary>
    private string? PatchBlockerOf(Document document, IList<Element> elements, RelationshipSnapshot cached,
        HashSet<long> sketchOwners)
    {
        if (_ownChanged.Count + _ownDeleted.Count == 0) return "no own change was noted";
        // Opaque references cannot be re-derived by a patch, so a kept census holding any forces a
        // full walk.
        if (cached.Opaque.Length > 0) return "the kept census holds an opaque reference";
        var byId = elements.ToDictionary(element => element.Id.Value);
        // Basic wall types the add-in added itself are the only wall types a patch accepts.
        var newBasicWallTypes = new HashSet<long>(_ownAdded.Where(id =>
            byId.GetValueOrDefault(id) is WallType { Kind: WallKind.Basic }));
        // A null filter asks for every dependent element. Only dependents that were also added by
        // the add-in are kept.
        var newTypeDependents = new HashSet<long>(newBasicWallTypes
            .SelectMany(id => byId[id].GetDependentElements(null))
            .Select(id => id.Value)
            .Where(_ownAdded.Contains));
        var factsOf = RevitChangedElements.FactsOf(document, _ownChanged, _ownAdded);
        // Each changed id not later deleted must pass. The first failure is returned as a message
        // such as "changed Wall 123 is not straight".
        foreach (var id in _ownChanged.Where(id => !_ownDeleted.Contains(id)))
        {
            var element = byId.GetValueOrDefault(id);
            // A plain Element of the exact base class passes only as a new dependent of a new
            // basic wall type. Any other element passes only when its facts stay within what it
            // reaches, given the added ids, and its sketch owner passes too.
            var blocker = element is null ? "is not in the document"
                : PartsOrVoidBlocker(element) ?? element switch
                {
                    Wall wall => WallBlocker(wall),
                    WallType => newBasicWallTypes.Contains(id) ? null : "can change relationships no node names",
                    _ when element.GetType() == typeof(Element) && newTypeDependents.Contains(id) => null,
                    _ => factsOf(id) is { } facts && facts.StaysWithinWhatItReaches(id, _ownAdded)
                        ? SketchOwnerBlocker(facts, byId, sketchOwners)
                        : "can change relationships no node names",
                };
            if (blocker is not null)
                return $"{(_ownAdded.Contains(id) ? "new" : "changed")} {element?.GetType().Name ?? "element"} {id} {blocker}";
        }
        return null;
    }

    private static string? SketchOwnerBlocker(ChangedElementFacts facts, Dictionary<long, Element> byId,
        HashSet<long> sketchOwners)
    {
        // The owner is recorded before it is judged, so a patched walk also re-reads the readers
        // of that owner. An owner missing from the document does not block.
        if (facts.SketchOwnerId is not { } ownerId) return null;
        sketchOwners.Add(ownerId);
        var owner = byId.GetValueOrDefault(ownerId);
        var blocker = owner is null ? null
            : PartsOrVoidBlocker(owner) ?? (owner is Wall wall ? WallBlocker(wall) : null);
        return blocker is null ? null : $"lies in the sketch of {owner!.GetType().Name} {ownerId}, which {blocker}";
    }

    private static string? WallBlocker(Wall wall)
    {
        // Only a straight, vertical wall that is not stacked passes.
        if (wall.IsStackedWall || wall.IsStackedWallMember) return "is part of a stacked wall";
        if (wall.Location is not LocationCurve { Curve: Line }) return "is not straight";
        return wall.CrossSection == WallCrossSection.Vertical ? null : "is not vertical";
    }

    private static string? PartsOrVoidBlocker(Element element)
    {
        // An element with parts, or one cut by any family void, blocks patching.
        if (PartUtils.HasAssociatedParts(element.Document, element.Id)) return "has parts";
        return InstanceVoidCutUtils.CanBeCutWithVoid(element)
            && InstanceVoidCutUtils.GetCuttingVoidInstances(element).Count > 0
            ? "is cut by a family's void" : null;
    }

    /// <summary>Everything the anchors reach through native references, read one element at a
    /// time.</summary>
    internal static Reach OfAnchors(Document document, IReadOnlyDictionary<long, string> identities,
        IEnumerable<long> anchorIds)
    {
        // A breadth-first search from the anchors through dependencies. The visited set skips
        // repeated ids, duplicate anchors and cycles, and ids with no element are skipped. The
        // first element that fails to read ends the walk with a partial answer; its UniqueId is
        // already included, but it does not count as a read.
        var uniqueIds = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<long>();
        var pending = new Queue<long>(anchorIds);
        var reads = 0;
        while (pending.TryDequeue(out var id))
        {
            if (!visited.Add(id)) continue;
            var element = document.GetElement(new ElementId(id));
            if (element is null) continue;
            uniqueIds.Add(element.UniqueId);
            var relationships = new NativeRelationships(document, identities, element);
            try
            {
                relationships.Read();
            }
            catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                return new Reach(uniqueIds, reads)
                {
                    Unreadable = $"{element.UniqueId} ({element.Category?.Name ?? element.GetType().Name}): {ex.Message}"
                };
            }
            reads++;
            foreach (var dependency in relationships.Dependencies) pending.Enqueue(dependency);
        }
        return new Reach(uniqueIds, reads);
    }

    /// <summary>
    /// True when the adopted-level check marks the level as maintained, or when the level carries
    /// an entity of the level identity schema. AddLevelRoots refuses such a level when its stamp
    /// cannot be read.
    /// </summary>
    internal static bool IsFennoRaLevel(Level level) =>
        FennoRaAdoptedLevel.IsMaintained(level)
        || level.GetEntitySchemaGuids().Contains(FennoRaLevelIdentity.SchemaGuid);

    /// <summary>One walk's view of the document's element set and the kept relationships it may
    /// reuse. Only ids the walk names are read or reused.</summary>
    private sealed class ReachCensus
    {
        private readonly Document _document;
        private readonly IReadOnlyDictionary<long, string> _identities;
        private readonly RelationshipSnapshot? _reusable;
        private readonly IReadOnlySet<long> _stale;
        private readonly Dictionary<long, Element> _byId;
        private readonly Dictionary<long, DependencyNode> _kept;

        internal ReachCensus(Document document, IReadOnlyDictionary<long, string> identities,
            IList<Element> elements, RelationshipSnapshot? reusable, IReadOnlySet<long> stale)
        {
            _document = document;
            _identities = identities;
            _reusable = reusable;
            _stale = stale;
            // Ids that are not in this element set return null to the walker.
            _byId = elements.ToDictionary(element => element.Id.Value);
            // Kept nodes by id. This is empty when there is no reusable snapshot, so every visited
            // id is read.
            _kept = reusable?.Nodes.ToDictionary(node => node.ElementId)
                ?? new Dictionary<long, DependencyNode>();
        }

        /// <summary>
        /// Sorted by id and filled only for visited ids.
        /// </summary>
        internal SortedDictionary<long, string[]> OpaqueById { get; } = new();
        internal int Reads { get; private set; }

        internal DependencyNode? NodeOf(long id)
        {
            if (!_byId.TryGetValue(id, out var element)) return null;
            return KeptOrNull(id) ?? Read(id, element);
        }

        /// <summary>
        /// A stale id is always read again, even when the kept snapshot holds it.
        /// </summary>
        private DependencyNode? KeptOrNull(long id) =>
            !_stale.Contains(id) && _kept.TryGetValue(id, out var node) ? Kept(id, node) : null;

        private DependencyNode Read(long id, Element element)
        {
            Reads++;
            var node = ReadNode(_document, _identities, element, out var opaque);
            if (opaque.Length > 0) OpaqueById.Add(id, opaque);
            return node;
        }

        private DependencyNode Kept(long id, DependencyNode node)
        {
            // The kept node's opaque entries are carried over, so the new snapshot's opaque list
            // stays complete. _kept is non-empty only when a reusable snapshot exists.
            if (_reusable!.OpaqueById.TryGetValue(id, out var known)) OpaqueById.Add(id, known);
            return node;
        }
    }

    /// <summary>
    /// Lists the UniqueIds of the elements the search reached and counts the successful
    /// relationship reads.
    /// </summary>
    internal sealed record Reach(IReadOnlySet<string> UniqueIds, int RelationshipReads)
    {
        /// <summary>Non-null when a managed element could not be read: the answer would be a
        /// missing answer, which no caller may treat as "nothing depends on this".</summary>
        public string? Unreadable { get; init; }
    }

    /// <summary>The native references of one element: its dependencies, the role each reference
    /// plays, and the references that cannot be resolved.</summary>
    private sealed class NativeRelationships
    {
        private readonly Document _document;
        private readonly IReadOnlyDictionary<long, string> _identities;
        private readonly Element _element;
        /// <summary>
        /// Ids this element depends on, as flagged by the reference tokens. Roles maps each role
        /// name to a token or to a JSON value, ordinally sorted.
        /// </summary>
        internal HashSet<long> Dependencies { get; } = [];
        internal SortedDictionary<string, string> Roles { get; } = new(StringComparer.Ordinal);
        internal List<string> Opaque { get; } = [];

        internal NativeRelationships(Document document, IReadOnlyDictionary<long, string> identities, Element element)
        { _document = document; _identities = identities; _element = element; }

        internal void Read()
        {
            // Fixed roles are recorded even when the id is null; the token from
            // NativeReferenceToken decides what that means.
            Add("type", _element.GetTypeId());
            Add("level", _element.LevelId);
            Add("group", _element.GroupId);
            Add("design-option", _element.DesignOption?.Id);
            foreach (Parameter parameter in _element.Parameters)
            {
                // A parameter that cannot be read is recorded as unavailable and as an opaque
                // reference, which marks the node as opaque.
                if (!RevitParameterDefinition.CanRead(parameter))
                {
                    Roles["parameter:" + parameter.Id.Value.ToString(CultureInfo.InvariantCulture)] = "unavailable";
                    Opaque.Add(NativeReferenceToken.DescribeUnavailableParameter(_element.UniqueId, parameter.Id.Value));
                    continue;
                }
                // Only parameters that store an ElementId become references.
                if (parameter.StorageType == StorageType.ElementId)
                    Add("parameter:" + parameter.Id.Value.ToString(CultureInfo.InvariantCulture), parameter.AsElementId());
            }
            // Material references held outside parameters.
            foreach (var (role, id) in RevitMaterialDependencies.Read(_element)) Add(role, id);
            if (_element is FamilySymbol symbol) Add("family", symbol.Family?.Id);
            if (_element is FamilyInstance instance) ReadInstance(instance);
            ReadPersonEditTies();
            // A view records the level it is generated from.
            if (_element is View view) Add("view-level", view.GenLevel?.Id);
            if (_element is Dimension dimension && dimension.References is { } references)
            {
                // Dimension references are numbered by their position.
                var index = 0;
                foreach (Reference reference in references)
                    AddReference("dimension-reference:" + index++, reference);
            }
        }

        private void ReadInstance(FamilyInstance instance)
        {
            Add("host", instance.Host?.Id);
            Add("supercomponent", instance.SuperComponent?.Id);
            // Subcomponent roles are keyed by the component's own id value, so the role names do
            // not depend on the order of enumeration.
            foreach (ElementId id in instance.GetSubComponentIds())
                Add("subcomponent:" + id.Value.ToString(CultureInfo.InvariantCulture), id);
            if (instance.HostFace is { } reference) AddReference("host-face", reference);
            ReadPlacementPoints(instance);
            // Adaptive placement and shape-handle points are numbered by ordinal.
            if (AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(instance))
            {
                AddOrdinals("adaptive-placement", AdaptiveComponentInstanceUtils
                    .GetInstancePlacementPointElementRefIds(instance));
                AddOrdinals("adaptive-shape", AdaptiveComponentInstanceUtils
                    .GetInstanceShapeHandlePointElementRefIds(instance));
            }
        }

        private void ReadPlacementPoints(FamilyInstance instance)
        {
            var index = 0;
            // Each placement point gets a numbered role. Its location is serialized as twelve
            // doubles: the origin followed by the three basis vectors. A move therefore changes
            // the role even when the reference is the same.
            foreach (FamilyPointPlacementReference placement in instance.GetFamilyPointPlacementReferences())
            {
                var role = "placement-point:" + index++;
                // A placement without a point reference is recorded as unavailable.
                if (placement.PointReference is { } reference) AddReference(role, reference);
                else { Roles[role] = "unavailable"; Opaque.Add(NativeReferenceToken.DescribeUnavailable(
                    _element.UniqueId, role)); }
                var position = placement.Location;
                Roles[role + ":location"] = JsonSerializer.Serialize(new double[]
                {
                    position.Origin.X, position.Origin.Y, position.Origin.Z,
                    position.BasisX.X, position.BasisX.Y, position.BasisX.Z,
                    position.BasisY.X, position.BasisY.Y, position.BasisY.Z,
                    position.BasisZ.X, position.BasisZ.Y, position.BasisZ.Z
                });
            }
        }

        // Ties a person's edit can change: an insert's host, a wall's attachments and curtain
        // lines, and a stair's runs and landings.
        private void ReadPersonEditTies()
        {
            // Family instances get their host through ReadInstance, so this role covers only other
            // elements.
            if (_element is not FamilyInstance && RevitNativePreservation.HostOf(_element) is { } hostId)
                Add("insert-host", new ElementId(hostId));
            if (_element is Wall wall)
            {
                ReadAttachments(wall, top: true);
                ReadAttachments(wall, top: false);
                if (wall.CurtainGrid is { } grid) ReadCurtainLines(wall, grid);
            }
            ReadStairParts();
        }

        /// <summary>Each run and landing of a flight of stairs, with the shape it has, so a change
        /// to any one of them is visible.</summary>
        private void ReadStairParts()
        {
            // Runs and landings are numbered separately. A missing part or an unknown class
            // throws, and the whole read fails.
            if (_element is not Autodesk.Revit.DB.Architecture.Stairs stairs) return;
            ReadParts(stairs.GetStairsRuns(), run: true);
            ReadParts(stairs.GetStairsLandings(), run: false);
        }

        private void ReadParts(IEnumerable<ElementId> ids, bool run)
        {
            var index = 0;
            foreach (var id in ids)
            {
                var role = PersonEditTies.StairPart(run, index++);
                Add(role, id);
                // A stair part that cannot be read refuses the whole flight.
                var part = _document.GetElement(id) ?? throw new InvalidOperationException(
                    "A stair part is unavailable.");
                // The shape values pass through CanonicalNumber, so equal shapes produce equal
                // JSON.
                Roles[role + ":shape"] = part switch
                {
                    Autodesk.Revit.DB.Architecture.StairsRun stairsRun => JsonSerializer.Serialize(
                        new
                        {
                            width = CanonicalNumber.Of(stairsRun.ActualRunWidth),
                            count = stairsRun.ActualRisersNumber,
                            @base = CanonicalNumber.Of(stairsRun.BaseElevation),
                            top = CanonicalNumber.Of(stairsRun.TopElevation),
                            footprint = Footprint(stairsRun.GetFootprintBoundary())
                        }),
                    Autodesk.Revit.DB.Architecture.StairsLanding landing => JsonSerializer.Serialize(
                        new { level = CanonicalNumber.Of(landing.BaseElevation),
                              footprint = Footprint(landing.GetFootprintBoundary()) }),
                    _ => throw new InvalidOperationException(
                        "The stair's run or landing has an unknown native class."),
                };
            }
        }

        /// <summary>
        /// Each curve is tessellated, and each point becomes a plan place value, giving one array
        /// of points per curve.
        /// </summary>
        private static string[][] Footprint(IEnumerable<Curve> curves) =>
            curves.Select(curve => curve.Tessellate().Select(point =>
                PersonEditTies.PlaceValue(point.X, point.Y)).ToArray()).ToArray();

        /// <summary>
        /// Top and base attachments are numbered separately.
        /// </summary>
        private void ReadAttachments(Wall wall, bool top)
        {
            var index = 0;
            foreach (var id in wall.GetAttachmentIds(top
                ? AttachmentLocation.Top : AttachmentLocation.Base))
                Add(PersonEditTies.Attachment(top, index++), id);
        }

        /// <summary>Records each curtain grid line with its place on the wall's line, and the
        /// segments of a line that has some removed.</summary>
        private void ReadCurtainLines(Wall wall, CurtainGrid grid)
        {
            // A wall without a location curve still records its grid lines by id, but without
            // their places.
            var wallLine = (wall.Location as LocationCurve)?.Curve;
            ReadCurtainLines(wallLine, vertical: true, grid.GetVGridLineIds());
            ReadCurtainLines(wallLine, vertical: false, grid.GetUGridLineIds());
        }

        /// <summary>
        /// The index advances for every line id, even when no place is recorded, so place roles
        /// stay aligned with line roles. Segments are recorded only for a line that has some
        /// removed.
        /// </summary>
        private void ReadCurtainLines(Curve? wallLine, bool vertical, IEnumerable<ElementId> lineIds)
        {
            var index = 0;
            foreach (var id in lineIds)
            {
                var role = PersonEditTies.CurtainLine(vertical, index);
                Add(role, id);
                if (wallLine is not null
                    && _document.GetElement(id) is CurtainGridLine line
                    && line.FullCurve is { } full)
                {
                    Roles[PersonEditTies.CurtainLinePlace(vertical, index)] =
                        PlaceOnWall(wallLine, full.Evaluate(0.5, normalized: true));
                    if (RevitReplacementProtection.HasRemovedSegment(line))
                    {
                        Roles[role + ":segments"] = JsonSerializer.Serialize(line.ExistingSegmentCurves
                            .Cast<Curve>().Select(segment => segment.Tessellate().Select(point =>
                                PlaceOnWall(wallLine, point)).ToArray()).ToArray());
                    }
                }
                index++;
            }
        }

        /// <summary>
        /// The along-wall value is the projected parameter minus the start parameter; the height is
        /// z minus the z of the start point. A projection with no result gives NaN. Example: a
        /// point projecting to parameter 7.5 on a line starting at 0, and 3 above its start, gives
        /// (7.5, 3).
        /// </summary>
        private static string PlaceOnWall(Curve wallLine, XYZ point) => PersonEditTies.PlaceValue(
            (wallLine.Project(point)?.Parameter ?? double.NaN) - wallLine.GetEndParameter(0),
            point.Z - wallLine.GetEndPoint(0).Z);

        private void AddOrdinals(string role, IEnumerable<ElementId> ids)
        {
            var index = 0;
            foreach (var id in ids) Add(role + ":" + index++, id);
        }

        /// <summary>
        /// The token is built from the id, this element's id and the target's UniqueId. Its flags
        /// decide whether the id becomes a dependency and whether the reference is described as
        /// opaque.
        /// </summary>
        private void Add(string role, ElementId? id)
        {
            var reference = NativeReferenceToken.Of(id?.Value, _element.Id.Value, IdentityOf(id));
            Roles[role] = reference.Token;
            if (reference.IsDependency) Dependencies.Add(id!.Value);
            if (reference.IsOpaque)
                Opaque.Add(NativeReferenceToken.Describe(_element.UniqueId, role, id!.Value));
        }

        /// <summary>
        /// Ids of zero or below are treated as having no identity. The collected identities are
        /// tried first, then a lookup in the document.
        /// </summary>
        private string? IdentityOf(ElementId? id) => id is null || id.Value <= 0 ? null
            : _identities.TryGetValue(id.Value, out var uid) ? uid : _document.GetElement(id)?.UniqueId;

        /// <summary>
        /// Records the referenced element, the project's identity, the stable representation and
        /// the reference kind. For a linked element it also records the link document and the
        /// linked UniqueId; when the link yields no element, the reference is opaque.
        /// </summary>
        private void AddReference(string role, Reference reference)
        {
            Add(role + ":_element", reference.ElementId);
            Roles[role + ":_document"] = _document.ProjectInformation.UniqueId;
            Roles[role + ":reference"] = reference.ConvertToStableRepresentation(_document);
            Roles[role + ":kind"] = reference.ElementReferenceType.ToString();
            if (reference.LinkedElementId is { Value: > 0 } linked)
            {
                var linkDocument = (_document.GetElement(reference.ElementId) as RevitLinkInstance)?.GetLinkDocument();
                Roles[role + ":link-_document"] = linkDocument?.ProjectInformation.UniqueId;
                var linkedUid = linkDocument?.GetElement(linked)?.UniqueId;
                Roles[role + ":linked-_element"] = linkedUid ?? NativeReferenceToken.Opaque(linked.Value);
                if (linkedUid is null) Opaque.Add(NativeReferenceToken.DescribeUnloadedLink(
                    _element.UniqueId, role, linked.Value));
            }
        }
    }

    /// <summary>The relationships read for one census of a document at one change generation.</summary>
    private sealed record RelationshipSnapshot(
        Document Document,
        long Generation,
        IReadOnlySet<long> ElementIds,
        DependencyNode[] Nodes,
        string[] Opaque,
        IReadOnlyDictionary<long, string[]> OpaqueById)
    {
        /// <summary>
        /// The number of elements the document held at census time. ReachOf compares it, plus the
        /// change in count, with the current number.
        /// </summary>
        internal int ElementCount => ElementIds.Count;
    }

}
