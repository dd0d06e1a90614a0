/*
 * Decides whether an accepted checkpoint still matches the current native document, producing a
 * Hold with a reason and the ids involved, a Reconcile listing deleted, changed and added
 * elements, or Unchanged. Compare checks document identity, census completeness and evidence
 * validity, then the protected view context, and only then hands off to CompareElements.
 * CompareElements builds one CensusComparison, whose id sets are fixed at construction and shared
 * by all its checks, and runs its holds in a fixed order, so the first failing condition supplies
 * the reason. The deleted, changed and distrusted lists are filled in place by CompareInventory,
 * so a hold can still report whatever it had collected before stopping.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>
/// Plans a dependency-safe recovery from proven native drift.  Deleted native
/// elements are reported as evidence, not materialized.
/// </summary>
public sealed record AcceptedCheckpointRecovery(
    CheckpointRecoveryState State,
    string? Reason,
    IReadOnlyList<NativeCheckpointEntry> Deleted,
    IReadOnlyList<NativeCheckpointEntry> Changed,
    IReadOnlyList<string> AddedNativeUniqueIds)
{
    /// <summary>
    /// A hold's reason, the native ids it concerns, and whether a person may accept it; acceptance
    /// defaults to false, so only holds built with true become acceptable.
    /// </summary>
    private sealed record Held(
        string Reason, IReadOnlyList<string> About, bool Acceptable = false);

    /// <summary>
    /// Indexes the checkpoint and census once, with ordinal string sets, so that each
    /// classification and inventory check is a set lookup.
    /// </summary>
    private sealed class CensusComparison
    {
        private AcceptedCheckpoint checkpoint;
        private NativeCheckpointCensus census;
        private readonly Dictionary<string, NativeCheckpointEntry> current;
        private readonly HashSet<string> currentIds;
        private readonly HashSet<string> oldIds;
        private readonly HashSet<string> unrelated;
        private readonly HashSet<string> classifiedAdditions;
        private readonly HashSet<string> stateCompared;
        private readonly HashSet<string> pendingDeletions;

        public CensusComparison(AcceptedCheckpoint checkpoint,
            NativeCheckpointCensus census)
        {
            this.checkpoint = checkpoint;
            this.census = census;
            // Only supported entries are readable here, while currentIds covers every versioned
            // id; ToDictionary throws on a repeated unique id.
            current = this.census.SupportedEntries.ToDictionary(
                entry => entry.NativeUniqueId, StringComparer.Ordinal);
            currentIds = new HashSet<string>(this.census.NativeVersions.Keys, StringComparer.Ordinal);
            oldIds = new HashSet<string>(this.checkpoint.NativeVersions.Keys, StringComparer.Ordinal);
            unrelated = new HashSet<string>(
                this.census.KnownUnrelatedUniqueIds ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            classifiedAdditions = new HashSet<string>(
                this.census.SupportedAdditionUniqueIds ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            stateCompared = new HashSet<string>(
                this.census.StateComparedUniqueIds ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            pendingDeletions = new HashSet<string>(
                this.checkpoint.PendingDeletions.Select(entry => entry.NativeUniqueId),
                StringComparer.Ordinal);
        }

        public Held? ClassificationHold()
        {
            // A count mismatch means the census listed an addition twice; a classified addition
            // must also exist now, be new since the checkpoint and not be marked unrelated.
            if (classifiedAdditions.Count !=
                    (census.SupportedAdditionUniqueIds?.Count ?? 0)
                || classifiedAdditions.Any(id => !currentIds.Contains(id)
                    || oldIds.Contains(id) || unrelated.Contains(id)))
            {
                return new Held(
                    "The census has contradictory addition classification.", []);
            }

            // An unrelated id must exist on one side or the other and must never also be a
            // supported entry; state-compared ids must exist in the current census.
            if (unrelated.Any(id => (!currentIds.Contains(id)
                    && !oldIds.Contains(id)) || current.ContainsKey(id))
                || stateCompared.Any(id => !currentIds.Contains(id)))
                return new Held(
                    "The census has contradictory scope classification.", []);
            return null;
        }

        public Held? IdentityClaimHold()
        {
            // A native element can keep its design uid after being skipped and recreated. Naming alone is not enough,
            // but together these catch an old accepted uid claimed by a different native element.
            var oldNames = checkpoint.Inventory.ToDictionary(
                 entry => entry.SourceName, entry => entry.NativeUniqueId, StringComparer.Ordinal);
            // Only non-empty design uids are indexed, so entries without one are matched by source
            // name alone.
            var oldUids = checkpoint.Inventory.Where(entry => !string.IsNullOrEmpty(entry.DesignUid))
                .ToDictionary(entry => entry.DesignUid!, entry => entry.NativeUniqueId, StringComparer.Ordinal);
            // Flags a current entry whose source name or design uid mapped to a different native
            // id in the accepted inventory, e.g. name "Wall A" was id X but is now carried by id
            // Y.
            var claimed = census.SupportedEntries.Where(entry =>
                    (oldNames.TryGetValue(entry.SourceName, out var oldId) && oldId != entry.NativeUniqueId)
                        || (!string.IsNullOrEmpty(entry.DesignUid)
                            && oldUids.TryGetValue(entry.DesignUid!, out var oldUid)
                            && oldUid != entry.NativeUniqueId))
                .Select(entry => entry.NativeUniqueId).ToArray();
            return claimed.Length == 0
                ? null
                : new Held("A different native element claims an accepted design identity.", claimed);
        }

        /// <summary>
        /// Walks the accepted inventory, filling the caller's lists in place and stopping at the
        /// first entry that needs a hold; accepting and owed both relax only the evidence check.
        /// </summary>
        public Held? CompareInventory(List<NativeCheckpointEntry> deleted,
            List<NativeCheckpointEntry> changed,
            List<NativeCheckpointEntry> distrusted,
            bool accepting, bool owed)
        {
            foreach (var accepted in checkpoint.Inventory)
            {
                // Gone from the census versions entirely counts as deleted, not as a hold.
                if (!currentIds.Contains(accepted.NativeUniqueId))
                {
                    deleted.Add(accepted);
                    continue;
                }
                // Still versioned but not among the supported entries means it exists but cannot
                // be read, which holds instead of guessing.
                if (!current.TryGetValue(accepted.NativeUniqueId, out var native))
                    return new Held(
                        "An accepted native element can no longer be read safely.",
                        [accepted.NativeUniqueId]);
                // Version and identity checks come before evidence so that Changed can rely on
                // both versions having values.
                var version = VersionHoldReason(accepted.NativeUniqueId);
                if (version != null)
                    return new Held(version, [accepted.NativeUniqueId]);
                var identity = IdentityChangedReason(accepted, native);
                if (identity != null)
                    return new Held(identity, [accepted.NativeUniqueId]);
                var evidence = EvidenceReadings(accepted, native);
                if (evidence is not null)
                {
                    // A reading that differs only in this element's own state is recorded as
                    // distrusted and skips the Changed test, so it never lands in changed.
                    if (OnlyItsOwnStateChanged(accepted.NativeUniqueId, evidence))
                    {
                        distrusted.Add(native);
                        continue;
                    }
                    // Without a person's acceptance or an owed full read, any other evidence
                    // difference holds with the entry first, then every other state key that
                    // differs; when either flag is set, the entry falls through to Changed
                    // instead.
                    if (!accepting && !owed && !evidence.Equal)
                        return new Held("Protected native properties or dependencies changed; review and recompute before continuing.",
                            new[] { accepted.NativeUniqueId }
                                .Concat(DifferingStates(evidence).Where(key =>
                                    key != accepted.NativeUniqueId)).ToArray(),
                            true);
                }
                // Compares versions and the read evidence, not the recovery evidence used above.
                if (Changed(accepted, native))
                    changed.Add(native);
            }
            return null;
        }

        /// <summary>
        /// Returns, in ordinal order, checkpoint-versioned ids outside the inventory, unrelated and
        /// state-compared sets whose version is now missing, null or different.
        /// </summary>
        public string[] DriftedUnownedDependencies()
        {
            var managed = new HashSet<string>(
                checkpoint.Inventory.Select(entry => entry.NativeUniqueId), StringComparer.Ordinal);
            return checkpoint.NativeVersions.Where(pair => !managed.Contains(pair.Key)
                    && !unrelated.Contains(pair.Key) && !stateCompared.Contains(pair.Key)
                    && !SameKnownVersion(pair.Key, pair.Value))
                .Select(pair => pair.Key).Order(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// New ids are those versioned now but not in the checkpoint, excluding unrelated ones, in
        /// ordinal order.
        /// </summary>
        public string[] Added() => currentIds.Where(id => !oldIds.Contains(id)
                && !unrelated.Contains(id)).Order(StringComparer.Ordinal).ToArray();

        public bool IsPendingDeletion(string nativeId)
            => pendingDeletions.Contains(nativeId);

        /// <summary>
        /// An addition is unclassified when it is neither a readable supported entry nor listed as
        /// a classified addition.
        /// </summary>
        public bool IsUnclassifiedAddition(string nativeId)
            => !current.ContainsKey(nativeId) && !classifiedAdditions.Contains(nativeId);

        /// <summary>
        /// Both sides must carry a version; a null on either side holds even if the other side also
        /// has none.
        /// </summary>
        private string? VersionHoldReason(string nativeId)
        {
            // A version with no readable comparison is not evidence that nothing changed.
            if (checkpoint.NativeVersions[nativeId].HasValue
                && census.NativeVersions[nativeId].HasValue)
                return null;
            return "Accepted native version evidence is unavailable; measured requalification is required.";
        }

        /// <summary>
        /// Either a version or a structural difference in read evidence counts as changed; from
        /// CompareInventory both versions already have values, so the first test cannot fire there.
        /// </summary>
        private bool Changed(NativeCheckpointEntry accepted, NativeCheckpointEntry native)
        {
            var oldVersion = checkpoint.NativeVersions[accepted.NativeUniqueId];
            var currentVersion = census.NativeVersions[accepted.NativeUniqueId];
            return oldVersion.HasValue != currentVersion.HasValue
                       || (oldVersion.HasValue && oldVersion.GetValueOrDefault()
                           != currentVersion.GetValueOrDefault())
                       || !JsonEquals(accepted.ReadEvidenceJson,
                           native.ReadEvidenceJson);
        }

        /// <summary>
        /// True only when both versions exist and are equal, so a missing or null current version
        /// counts as drift.
        /// </summary>
        private bool SameKnownVersion(string nativeId, Guid? version)
            => version.HasValue
               && census.NativeVersions.TryGetValue(nativeId, out var current)
               && current.HasValue
               && version is { } expected && expected == current!.Value;
    }


    private const string PendingDeletionChangedReason =
        "An element Lanlafen AI is still deleting changed or is gone; its delete cannot be finished safely.";
    private const string ProtectedContextChangedReason =
        "Protected auxiliary native scope changed; review and recompute before continuing.";
    private const string ProtectedEvidenceChangedReason =
        "Protected native properties or dependencies changed; review and recompute before continuing.";

    /// <summary>
    /// Copies every list and removes duplicate hold ids with ordinal comparison before returning a
    /// Hold result.
    /// </summary>
    private static AcceptedCheckpointRecovery Hold(
        Held held,
        IReadOnlyList<NativeCheckpointEntry> deleted,
        IReadOnlyList<NativeCheckpointEntry> changed,
        IReadOnlyList<string> added)
        => new(CheckpointRecoveryState.Hold, held.Reason,
                [.. deleted], [.. changed],
                [.. added])
            { HoldNativeUniqueIds = [.. held.About.Distinct(StringComparer.Ordinal)],
                AcceptableByPerson = held.Acceptable };

    /// <summary>
    /// A shared result with the Retired state and empty lists.
    /// </summary>
    public static AcceptedCheckpointRecovery Retired { get; } = new(
        CheckpointRecoveryState.Retired,
        "The saved checkpoint is a design this file left; the design its stamp names owns nothing here yet.",
        Array.Empty<NativeCheckpointEntry>(), Array.Empty<NativeCheckpointEntry>(),
        Array.Empty<string>());

    /// <summary>
    /// Only an Unchanged result allows seeding forward; Hold, Reconcile and Retired do not.
    /// </summary>
    public bool MaySeedForward => State == CheckpointRecoveryState.Unchanged;

    /// <summary>
    /// Accepted entries whose evidence differs only in their own state reading.
    /// Distinct from Changed and Deleted.
    /// </summary>
    public IReadOnlyList<NativeCheckpointEntry> Distrusted { get; init; } = Array.Empty<NativeCheckpointEntry>();

    /// <summary>
    /// The native unique ids involved in a hold — read-only context when a
    /// person accepts it.
    /// </summary>
    public IReadOnlyList<string> HoldNativeUniqueIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True when the hold's condition is one the person can explicitly agree
    /// to accept (for example native scope changed outside the appliance).
    /// False for conditions where acceptance must wait for recovery.
    /// </summary>
    public bool AcceptableByPerson { get; init; }

    /// <summary>
    /// Views that exist now but not in the accepted context.
    /// </summary>
    public IReadOnlyList<string> AddedViews { get; init; } = Array.Empty<string>();

    /// <summary>Accepted views that no longer exist.</summary>
    public IReadOnlyList<string> RemovedViews { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Document checks run first, then the view context; element comparison happens only when the
    /// context is equal, and both paths carry the added and removed views.
    /// </summary>
    public static AcceptedCheckpointRecovery Compare(
        AcceptedCheckpoint checkpoint, string documentKey, string projectId,
        NativeCheckpointCensus census)
    {
        // Document-level holds carry no ids and are never acceptable by a person.
        if (DocumentHoldReason(checkpoint, documentKey, projectId, census) is { } held)
            return Hold(new Held(held, [], false), [], [], []);
        var context = ProtectedViewReadings.Of(checkpoint.RecoveryContextJson,
            census.RecoveryContextJson);
        return context.Equal ? CompareElements(checkpoint, census) with {
                AddedViews = context.AddedViews, RemovedViews = context.RemovedViews }
            : Hold(ContextChanged(context), [], [], []) with {
                AddedViews = context.AddedViews, RemovedViews = context.RemovedViews };
    }

    private static AcceptedCheckpointRecovery CompareElements(AcceptedCheckpoint checkpoint,
            NativeCheckpointCensus census)
    {
        var comparison = new CensusComparison(checkpoint, census);
        // Person acceptance drives both the additions filter and the relaxations below.
        var complete = census.PersonAccepted;
        var deleted = new List<NativeCheckpointEntry>();
        var changed = new List<NativeCheckpointEntry>();
        var distrusted = new List<NativeCheckpointEntry>();
        // With acceptance, unclassified additions are dropped from added, so the unclassified hold
        // further down cannot trigger.
        var added = complete ? comparison.Added().Where(
                id => !comparison.IsUnclassifiedAddition(id)).ToArray()
            : comparison.Added();

        // The null-coalescing chain keeps the order: classification, then identity claims, then
        // the inventory walk, which alone fills the lists.
        if ((comparison.ClassificationHold()
                ?? comparison.IdentityClaimHold()
                ?? comparison.CompareInventory(deleted, changed, distrusted, complete,
                    checkpoint.FullReadOwed)) is { } held)
            return Hold(held, deleted, changed, added);

        var drifted = comparison.DriftedUnownedDependencies();
        // Drift on an element still pending deletion holds even with acceptance, and that hold is
        // not acceptable.
        var pendingDeletions = drifted.Where(comparison.IsPendingDeletion).ToArray();
        if (pendingDeletions is { Length: > 0 })
            return Hold(new Held(PendingDeletionChangedReason, pendingDeletions),
                deleted, changed, added);
        // Without acceptance, any other drifted unowned dependency holds, but a person may accept
        // it.
        if (!complete && drifted.Length > 0)
            return Hold(
                new Held(
                    "An unowned native dependency changed or disappeared; retire its accepted provenance.",
                    drifted, true), deleted, changed, added);
        var unclassified = added.Where(comparison.IsUnclassifiedAddition).ToArray();
        if (unclassified.Length > 0)
            return Hold(
                new Held(
                    "New native elements require supported scope and identity classification.",
                    unclassified, true), deleted, changed, added);
        // Distrusted entries do not count as a native change.
        var hasNativeChange = deleted.Count > 0 || changed.Count > 0 || added.Length > 0;
        // Equal versions without a saved-state comparison and without acceptance are not enough to
        // call the document unchanged.
        if (!hasNativeChange && !census.SavedStateComparison && !complete)
            return Hold(new Held("Equal native versions do not prove untouched in-session state; fresh event evidence is required.",
                Array.Empty<string>(), true), deleted, changed, added);
        // Any deletion, change or addition yields Reconcile with a reason; otherwise Unchanged
        // with a null reason, and distrusted entries ride along in both cases.
        return new AcceptedCheckpointRecovery(
                hasNativeChange
                    ? CheckpointRecoveryState.Reconcile
                    : CheckpointRecoveryState.Unchanged,
                hasNativeChange
                    ? "Preserve and reconcile native changes before any forward seeding."
                    : null,
                deleted.AsReadOnly(), changed.AsReadOnly(),
                Array.AsReadOnly(added))
            { Distrusted = distrusted.Count == 0 ? Array.Empty<NativeCheckpointEntry>() : distrusted.AsReadOnly() };
    }

    /// <summary>
    /// Checks run cheapest first and return the first failing reason, or null when the census
    /// evidence also validates.
    /// </summary>
    private static string? DocumentHoldReason(AcceptedCheckpoint checkpoint,
            string documentKey, string projectId, NativeCheckpointCensus census)
    {
        if (checkpoint.DocumentKey != documentKey
            || checkpoint.Snapshot.ProjectId != projectId)
            return "The checkpoint belongs to another native document or project.";
        // An incomplete census cannot prove that anything is absent.
        if (!census.Complete)
            return "The current native census is incomplete.";
        if (string.IsNullOrWhiteSpace(checkpoint.RecoveryContextJson)
            || string.IsNullOrWhiteSpace(census.RecoveryContextJson))
            return "Auxiliary native scope has no complete cold recovery evidence; measured adoption is required.";
        // Validation runs on the census side only.
        return CensusEvidenceHoldReason(census);
    }

    private static Held ContextChanged(ProtectedViewReadings context)
    {
        // The ids are the state keys whose readings differ, in ordinal order.
        var about = DifferingStates(context).ToArray();
        using var oldContext = JsonDocument.Parse(context.Before.ToJsonString());
        using var currentContext = JsonDocument.Parse(context.After.ToJsonString());
        // The detail comes from the first difference found between the two contexts, read as JSON
        // documents.
        var detail = NativeStateDifference.First(
            oldContext.RootElement, currentContext.RootElement, "context")
            .Describe(null, false);
        // A phase note is added only when no state key differs, so the reason still names
        // something concrete.
        var phaseChange = about.Length == 0 && PhasesDiffer(context)
            ? " The document's phase list changed." : "";
        // Context holds use the default acceptance flag, so they are not acceptable by a person.
        return new Held($"{ProtectedContextChangedReason} {detail}{phaseChange}", about);
    }

    private static string? CensusEvidenceHoldReason(NativeCheckpointCensus census)
    {
        try
        {
            AcceptedCheckpoint.ValidateRecoveryEvidence(
                census.RecoveryContextJson, true);
            AcceptedCheckpoint.ValidateEntries(
                census.SupportedEntries, census.NativeVersions);
            return null;
        }
        catch (Exception ex) when (ex is FormatException
            or JsonException or ArgumentException)
        {
            // These three exception types become the hold reason through their message; any other
            // exception propagates to the caller.
            return ex.Message;
        }
    }

    /// <summary>
    /// Compares parsed structure, so formatting differences such as whitespace do not count as
    /// changes.
    /// </summary>
    private static bool JsonEquals(string left, string right) =>
        JsonNode.DeepEquals(JsonNode.Parse(left), JsonNode.Parse(right));

    /// <summary>
    /// All four of source name, design uid, server key and ownership must match exactly.
    /// </summary>
    private static string? IdentityChangedReason(NativeCheckpointEntry accepted, NativeCheckpointEntry native) =>
        native.SourceName == accepted.SourceName && native.DesignUid == accepted.DesignUid
        && native.ServerKey == accepted.ServerKey && native.Owned == accepted.Owned
            ? null : "An accepted native binding changed identity or ownership.";

    /// <summary>
    /// Null when either side lacks recovery evidence, in which case CompareInventory falls straight
    /// through to Changed.
    /// </summary>
    private static ProtectedViewReadings? EvidenceReadings(
        NativeCheckpointEntry accepted, NativeCheckpointEntry native)
        => string.IsNullOrWhiteSpace(accepted.RecoveryEvidenceJson)
            || string.IsNullOrWhiteSpace(native.RecoveryEvidenceJson)
            ? null
            : ProtectedViewReadings.Of(
                accepted.RecoveryEvidenceJson, native.RecoveryEvidenceJson);

    // Every non-state layer remains a hard equality; only the element's own state reading may differ.
    private static bool OnlyItsOwnStateChanged(
        string nativeUniqueId, ProtectedViewReadings? evidence)
    {
        // False unless both readings have a state object, the element is in the old one and its
        // own reading actually differs.
        if (evidence?.Before is not JsonObject beforeReading
            || evidence.After is not JsonObject afterReading
            || beforeReading["state"] is not JsonObject beforeState
            || afterReading["state"] is not JsonObject afterState
            || !beforeState.ContainsKey(nativeUniqueId)
            || JsonNode.DeepEquals(beforeState[nativeUniqueId], afterState[nativeUniqueId]))
            return false;

        // Every top-level key other than state, taken from both sides, must be deeply equal; a key
        // present on one side only compares against null and fails.
        if (!beforeReading.Select(property => property.Key).Union(
                afterReading.Select(property => property.Key),
                StringComparer.Ordinal).All(key => key == "state" || JsonNode.DeepEquals(
                beforeReading[key], afterReading[key])))
            return false;
        // The state objects must have the same keys and every other element's reading must be
        // equal; for id A, {"A":1,"B":2} to {"A":3,"B":2} passes, while a change to B fails.
        return beforeState.Select(property => property.Key).ToHashSet(
                StringComparer.Ordinal).SetEquals(
                afterState.Select(property => property.Key))
            && beforeState.All(property => property.Key == nativeUniqueId
                || JsonNode.DeepEquals(property.Value,
                    afterState[property.Key]));
    }

    /// <summary>
    /// Falls back to an empty object when the reading is not an object or has no state object, so
    /// callers can enumerate without null checks.
    /// </summary>
    internal static JsonObject StateReadings(JsonNode reading)
        => reading is JsonObject composite && composite["state"] is JsonObject element
            ? element : new JsonObject();

    /// <summary>
    /// A missing phases property or a non-object reading compares as null on that side.
    /// </summary>
    private static bool PhasesDiffer(ProtectedViewReadings readings)
        => !JsonNode.DeepEquals(
            (readings.Before as JsonObject)?["phases"],
            (readings.After as JsonObject)?["phases"]);

    private static IEnumerable<string> DifferingStates(ProtectedViewReadings readings)
    {
        var before = StateReadings(readings.Before);
        var after = StateReadings(readings.After);
        // A key on one side only counts as differing, because its missing side reads as null.
        return before.Select(state => state.Key).Union(
                after.Select(state => state.Key), StringComparer.Ordinal)
            .Where(key => !JsonNode.DeepEquals(before[key], after[key]))
            .Order(StringComparer.Ordinal);
    }
}
