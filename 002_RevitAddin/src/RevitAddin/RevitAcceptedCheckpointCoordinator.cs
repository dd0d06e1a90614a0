/*
 * Builds, reuses and verifies accepted native checkpoints for a Revit project document, and reads
 * stored checkpoints back for recovery. A capture begins in Capture or CaptureWritingPass, which
 * check the coordinator's pass state, split bindings against the prior stored checkpoint and use
 * ReuseFor to decide which prior entries may be kept. CaptureBindings then takes one census of the
 * document, proves each binding's native identity, reads or reuses each entry and assembles the
 * checkpoint with a recovery context. ReadForRecovery and ReadSavedRecovery compare a stored
 * checkpoint with the current census and turn any failure into a refusal. ContinueFullRead settles
 * an owed full read in slices through PreparedRead, which throws as soon as the document or
 * accepted design changes. The static LastCapture properties and NativeIdentityReadCount are
 * shared by every call and describe only the most recent capture or reads.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace RevitAddin;

public static class RevitAcceptedCheckpointCoordinator
{
    // How many touched elements a full-read reason names before it only counts the rest.
    private const int BlockersNamed = 6;
    /// <summary>
    /// Re-reads every entry of the replaced checkpoint whose element is still in the census, builds
    /// a recovery context over those entries' unique ids, and has the replaced checkpoint accept
    /// the current state under this document's key. Entries whose element is gone are dropped, not
    /// reported.
    /// </summary>
    internal static AcceptedCheckpoint AcceptCurrentState(
        Document document,
        AcceptedCheckpoint replaced,
        RevitTrackedFieldReader reader)
    {
        // One census serves the entry reads, the design roots and the versions, so all three
        // describe the same moment.
        var census = Collect(document);
        var preservation = new RevitNativePreservation(document, allowMutation: false);
        // Passing null for the state-compared set means no ids are gathered and recovery evidence
        // is read without one.
        var entries = ReadCurrentEntries(document, replaced, census, reader, preservation, null);
        // A null context carries its reason out through contextReason, and that reason becomes the
        // exception message.
        var context = preservation.ReadRecoveryContext(
            RevitExportArtifactStorage.DesignRoots(document, census.Elements, replaced),
            entries.Select(entry => entry.NativeUniqueId).ToHashSet(StringComparer.Ordinal),
            out var contextReason)
            ?? throw new InvalidOperationException(contextReason);
        return replaced.AcceptedAsItIsNow(
            RequiredNativeDocumentKey(document),
            entries,
            census.Versions,
            context);
    }

    /// <summary>
    /// Prepares an entry carried over from the prior checkpoint. Entries outside a selection keep
    /// their accepted identity: the element must still be in the census and have a prior version,
    /// and the census version is overwritten with that prior version. Any other entry that holds
    /// destructive evidence gets it re-read with the carried flag set.
    /// </summary>
    private static NativeCheckpointEntry CarryDestructiveEvidence(
        NativeCheckpointEntry entry, Census census, IReadOnlySet<string>? selectedNames,
        IReadOnlyDictionary<string, Guid?>? priorVersions,
        Func<Element, bool, string?> destructiveEvidence, RevitNativePreservation preservation)
    {
        // Only a selected pass reaches this branch; with no selection, every carried entry
        // refreshes its evidence below.
        if (selectedNames != null && !selectedNames.Contains(entry.SourceName))
        {
            // Any one of these failures throws: the element left the census, no prior versions
            // were given, or the prior versions lack this unique id.
            if (!census.Versions.ContainsKey(entry.NativeUniqueId)
                || priorVersions == null
                || !priorVersions.TryGetValue(entry.NativeUniqueId, out var version))
                throw new InvalidOperationException(
                    $"The protected native element '{entry.SourceName}' no longer has its accepted identity.");
            // Writing the prior version into the shared census makes the new checkpoint record
            // this element as unchanged, even if its live version moved.
            census.Versions[entry.NativeUniqueId] = version;
            return entry;
        }
        // Entries without destructive evidence, or whose element is no longer in the census, are
        // returned unchanged.
        if (entry.DestructiveEvidenceJson != null
            && census.Elements.TryGetValue(entry.NativeUniqueId, out var element))
        {
            // The true argument tells the evidence reader this entry is carried rather than
            // freshly read.
            var current = destructiveEvidence(element, true);
            // A null reading keeps the entry's old destructive evidence instead of erasing it.
            if (current != null)
                return entry with
                {
                    DestructiveEvidenceJson = current,
                    MaskedDestructiveEvidenceJson =
                        preservation.ReadMaskedDestructiveEvidence(element),
                };
        }
        return entry;
    }

    /// <summary>
    /// The static diagnostics below are reset and filled by ReadVerifiedInventory and
    /// RecordReuseDiagnostics, so they only reflect the latest capture in the process, whatever
    /// document it was for.
    /// </summary>
    internal static int LastCaptureReadCount { get; private set; }
    internal static int LastCaptureKeptCount { get; private set; }
    internal static string LastCaptureNotKept { get; private set; } = "";
    internal static IReadOnlyList<string> LastCaptureBlockingClasses { get; private set; }
        = Array.Empty<string>();
    /// <summary>
    /// Counts re-read entries for which EvidenceDiffersFromUnrewritten gave an answer at all; the
    /// next property counts those whose answer was true.
    /// </summary>
    internal static int LastCaptureUnrewrittenRereads { get; private set; }
    internal static int LastCaptureUnrewrittenRereadsChanged { get; private set; }
    /// <summary>
    /// Copied from the reuse decision, so it stays false when no reuse decision was made.
    /// </summary>
    internal static bool LastCaptureOwesFullRead { get; private set; }

    /// <summary>
    /// Settles the batch's pending deletions against the prior accepted checkpoint,
    /// resolving each bound name to the unique id of its native element.
    /// </summary>
    public static IReadOnlyList<AppliedElement> SettleBatchDeletions(
        Document document, ModelSnapshot snapshot, ForwardApplyCoordinator coordinator)
    {
        // With no pending batch deletions, the stored checkpoint is not read at all.
        if (!coordinator.HasPendingBatchDeletions(snapshot))
            return Array.Empty<AppliedElement>();
        // The resolver maps a bound name to its element's unique id, and gives null when the name
        // is unbound or the element no longer exists.
        return coordinator.SettleBatchDeletionsWithoutAuthority(
            snapshot,
            PriorAccepted(document, snapshot),
            name => coordinator.TryGetBoundElementId(name) is { } binding
                ? document.GetElement(new ElementId(binding))?.UniqueId : null,
            RequiredNativeDocumentKey(document));
    }

    /// <summary>
    /// Captures settled native state only after the pass that owns it has finished.
    /// </summary>
    public static AcceptedCheckpoint Capture(
        Document document, string documentKey, ModelSnapshot snapshot,
        ForwardApplyCoordinator coordinator, RevitTrackedFieldReader reader,
        AcceptedCheckpointOutcome outcome,
        Func<Element, bool, string?>? destructiveEvidence = null,
        PassPhaseTimes? phases = null,
        CheckpointTouches? keepUnchangedUnlessTouched = null,
        IReadOnlySet<string>? selectedNames = null,
        bool betweenPasses = false,
        bool neverSettles = false,
        bool deferCompletionRead = false)
        => CapturePrepared(document, documentKey, snapshot, coordinator, reader, outcome,
            destructiveEvidence, phases, keepUnchangedUnlessTouched, selectedNames,
            betweenPasses, neverSettles, null, deferCompletionRead);

    /// <summary>
    /// Shared path for ordinary captures and for the end of an owed full read, which passes a
    /// prepared read. The pass is checked before and after the capture, so a checkpoint is returned
    /// only if the coordinator's pending work and acceptance gap stayed settled throughout.
    /// </summary>
    private static AcceptedCheckpoint CapturePrepared(
        Document document, string documentKey, ModelSnapshot snapshot,
        ForwardApplyCoordinator coordinator, RevitTrackedFieldReader reader,
        AcceptedCheckpointOutcome outcome,
        Func<Element, bool, string?>? destructiveEvidence, PassPhaseTimes? phases,
        CheckpointTouches? keepUnchangedUnlessTouched, IReadOnlySet<string>? selectedNames,
        bool betweenPasses, bool neverSettles, PreparedRead? prepared, bool deferCompletionRead)
    {
        // For a prepared read this throws NativePassIncompleteException when the document or
        // accepted design changed since the slices were read.
        prepared?.DemandCurrent(document, coordinator);
        // The caller's pending count must equal the coordinator's, and the pass must have no
        // acceptance gap.
        RequireAcceptedPass(snapshot, coordinator, outcome.PendingChangeCount, betweenPasses);
        // The outcome takes the coordinator's own count, which the check above has just matched.
        outcome = outcome with { PendingChangeCount = coordinator.PendingCount() };
        var persistedUnverified = coordinator.CheckpointUnverifiedNames();
        // Refused baselines never enter a checkpoint; under a selection only the selected names
        // are considered.
        var applied = coordinator.SnapshotAppliedFingerprints()
            .Where(record => record.Value.Refused == null
                && (selectedNames?.Contains(record.Key) ?? true))
            .ToDictionary(
                record => record.Key,
                record => record.Value,
                StringComparer.Ordinal);
        // No pending names when the count is zero; between passes the names pending now, otherwise
        // the batch's pending names.
        var pending = outcome.PendingChangeCount == 0 ? null
            : betweenPasses
                ? coordinator.PendingNamesNow(snapshot)
                : coordinator.PendingBatchNames(snapshot);
        phases?.Mark("capture.setup");
        // May be null when nothing is stored, the stored checkpoint is foreign, or it cannot be
        // read.
        var prior = PriorAccepted(document, snapshot);
        phases?.Mark("capture.prior");
        var partition = PartitionBindings(
            document, snapshot, coordinator, applied, persistedUnverified, prior, pending,
            selectedNames);
        phases?.Mark("capture.partition");
        // Throws unless each verified binding is still owned exactly and still bound to the same
        // element id.
        var nativeUniqueIds = VerifiedNativeIds(
            document, documentKey, coordinator, partition.Verified);
        phases?.Mark("capture.nativeIds");
        // Requalified holds from the coordinator are given to the default destructive evidence
        // reader used below.
        var preservation = new RevitNativePreservation(document, allowMutation: false)
        {
            Requalified = coordinator.DestructiveHolds,
        };
        // A completion read may only be deferred for a writing pass that is neither between passes
        // nor never settles. Pending removals are asked through a lambda so ReuseFor queries them
        // only when touches are known and work is pending.
        var reuse = ReuseFor(document, prior, snapshot, keepUnchangedUnlessTouched,
            coordinator.DestructiveHolds.RequalifiedUniqueIds, outcome.PendingChangeCount,
            () => coordinator.HasPendingRemovals(snapshot), selectedNames != null, neverSettles,
            deferCompletionRead && !betweenPasses && !neverSettles);
        // Without a supplied reader, destructive evidence comes from the acceptance reading under
        // the snapshot's project id.
        var accepted = CaptureBindings(document, snapshot, partition.Verified, nativeUniqueIds,
            reader, outcome,
            destructiveEvidence ?? ((element, carried) =>
                preservation.DestructiveEvidenceForAcceptance(
                    element, snapshot.ProjectId, carried)),
            partition, phases, reuse, selectedNames,
            prior?.NativeVersions, prior, prepared);
        // The second check catches any pass change made while the capture was reading.
        RequireAcceptedPass(snapshot, coordinator, outcome.PendingChangeCount, betweenPasses);
        return accepted;
    }

    /// <summary>
    /// The stored accepted checkpoint when it matches this document's native scope and the
    /// snapshot; null when it is absent, foreign or unreadable.
    /// </summary>
    private static AcceptedCheckpoint? PriorAccepted(Document document, ModelSnapshot snapshot)
    {
        // Only format, invalid-operation and JSON failures are treated as unreadable; any other
        // exception reaches the caller.
        try
        {
            var stored = AcceptedCheckpointStorage.Read(document);
            // A stored checkpoint for another native scope or snapshot counts as absent.
            return stored is { } && stored.MatchesNativeScope(
                    RequiredNativeDocumentKey(document), snapshot)
                ? stored
                : null;
        }
        catch (Exception ex) when (ex is FormatException
            or InvalidOperationException or JsonException)
        {
            // Nothing is carried forward from an unreadable checkpoint.
            Log.Warning(ex, "[apply] the stored accepted checkpoint is unreadable; " +
                "held elements carry no entry into the new one");
            return null;
        }
    }

    /// <summary>
    /// Captures a checkpoint for bindings adopted from existing native elements, with
    /// adoption evidence standing for their destructive state.
    /// </summary>
    public static AcceptedCheckpoint CaptureAdoptedBindings(
        Document document, ModelSnapshot snapshot,
        IReadOnlyDictionary<string, AppliedBaselineRecord> baselines,
        IReadOnlyDictionary<string, string> nativeUniqueIdsBySource,
        RevitTrackedFieldReader reader, AcceptedCheckpointOutcome outcome)
    {
        // Adopted bindings have no partition, prior or reuse, so every binding is read fresh and
        // the carried flag is ignored.
        var preservation = new RevitNativePreservation(document, allowMutation: false);
        return CaptureBindings(document, snapshot, baselines, nativeUniqueIdsBySource,
            reader, outcome,
            (element, _) => preservation.DestructiveEvidenceForAdoption(
                element, snapshot.ProjectId));
    }

    /// <summary>
    /// Proves every binding against one census, reads or reuses its entry, appends carried entries,
    /// and encodes the checkpoint. Optional arguments default to a plain capture: no partition, no
    /// reuse, no prior and no prepared read.
    /// </summary>
    private static AcceptedCheckpoint CaptureBindings(
        Document document, ModelSnapshot snapshot,
        IReadOnlyDictionary<string, AppliedBaselineRecord> baselines,
        IReadOnlyDictionary<string, string> nativeUniqueIdsBySource,
        RevitTrackedFieldReader reader, AcceptedCheckpointOutcome outcome,
        Func<Element, bool, string?> destructiveEvidence,
        AcceptedCheckpointPartition? partition = null,
        PassPhaseTimes? phases = null,
        ReuseDecision? reuse = null,
        IReadOnlySet<string>? selectedNames = null,
        IReadOnlyDictionary<string, Guid?>? priorVersions = null,
        AcceptedCheckpoint? prior = null,
        PreparedRead? prepared = null)
    {
        // A null kept set makes every proven binding read its entry.
        var keptEntries = reuse?.Kept;
        // Prior entries are keyed by source name, so a prior inventory with two entries of one
        // name throws here.
        var priorEntries = prior == null
            ? new Dictionary<string, NativeCheckpointEntry>()
            : prior.Inventory.ToDictionary(
                entry => entry.SourceName,
                entry => entry,
                StringComparer.Ordinal);
        // The snapshot is validated before any native read starts.
        ElementBindingIdentity.ValidateSnapshot(snapshot);
        var census = Collect(document);
        phases?.Mark("capture.census");
        // Any warning from the persisted baseline read is raised as an exception, failing the
        // capture.
        var persistedBaselines = AppliedBaselineStorage.Read(
            document, warning => throw new InvalidOperationException(warning));
        // The given baselines and unique ids must agree with the persisted baselines before
        // anything is proven.
        AcceptedCheckpointEvidence.ValidateBindings(
            baselines, persistedBaselines, nativeUniqueIdsBySource);
        var commandsBySource = ForwardTranslator.CommandsBySourceName(snapshot);
        var currentBindings = new BindingLedger();
        // Throws on the first binding whose element is missing, replaced or no longer proves its
        // identity; each proven binding is recorded in the ledger.
        var proven = ProveNativeBindings(
            snapshot, baselines, nativeUniqueIdsBySource, census, currentBindings);
        phases?.Mark("capture.proveBindings");
        // The tracked field reader is narrowed to the ledger's bindings, so only those elements'
        // changes are measured.
        var measured = reader.ForImportedBindings(document, currentBindings, commandsBySource);
        // This instance serves masked evidence, fields, recovery evidence and carried entries; the
        // destructive evidence callback may use its own instance.
        var preservation = new RevitNativePreservation(document, allowMutation: false);
        var entries = ReadVerifiedInventory(
            document, snapshot, proven, census, measured, preservation, destructiveEvidence,
            keptEntries, priorEntries, prepared, phases);
        // Recorded after the inventory so the reuse reasons sit beside the read and kept counts of
        // the same capture.
        RecordReuseDiagnostics(reuse);
        // Entries carried from the prior checkpoint keep their versions and refresh their
        // destructive evidence.
        Func<NativeCheckpointEntry, NativeCheckpointEntry> carry = entry =>
            CarryDestructiveEvidence(entry, census, selectedNames, priorVersions,
                destructiveEvidence, preservation);
        // Carried entries follow the freshly read and kept ones, each passed through
        // CarryDestructiveEvidence.
        entries.AddRange((partition?.Carried ?? Array.Empty<NativeCheckpointEntry>()).Select(carry));
        phases?.Mark("capture.inventory");
        // A prepared read brings its own finished context. Otherwise the context covers every
        // entry's unique id, and a failure reason is discarded, leaving a null context for Create.
        var recoveryContext = prepared != null ? prepared.Context : preservation.ReadRecoveryContext(
            RevitExportArtifactStorage.DesignRoots(document, census.Elements, prior),
            entries.Select(entry => entry.NativeUniqueId).ToHashSet(StringComparer.Ordinal),
            out _, phases: phases);
        phases?.Mark("capture.recoveryContext");
        // Pending deletions are carried the same way as entries, and whether a full read is still
        // owed comes from the reuse decision.
        var checkpoint = AcceptedCheckpoint.Create(
            RequiredNativeDocumentKey(document), snapshot, entries, census.Versions,
            outcome, recoveryContext,
            partition?.PendingDeletions.Select(carry).ToArray(),
            fullReadOwed: reuse?.OwesFullRead ?? false);
        phases?.Mark("capture.encode");
        return checkpoint;
    }

    /// <summary>
    /// Reads the stored checkpoint against the current native census for recovery. A missing
    /// checkpoint, an incomplete recovery context or any failure becomes a refusal.
    /// </summary>
    public static NativeCheckpointRecoveryRead ReadForRecovery(
        Document document, string projectId, RevitTrackedFieldReader reader,
        bool observedDocumentOpened = false, bool personAccepted = false)
    {
        // The checkpoint and id map live outside the try so a refusal in the catch can report
        // whatever was read before the failure.
        AcceptedCheckpoint? checkpoint = null;
        IReadOnlyDictionary<string, long> ids = new ReadOnlyDictionary<string, long>(
            new Dictionary<string, long>());
        try
        {
            // ReadStored is used here, whereas captures use Read and check native scope.
            checkpoint = AcceptedCheckpointStorage.ReadStored(document);
            if (checkpoint == null)
            {
                // A missing checkpoint is refused with a null checkpoint and an empty id map.
                return Refuse(checkpoint, ids,
                    "No accepted native checkpoint exists; adoption and measured " +
                    "reconciliation are required.");
            }
            // A retired checkpoint of the bound project is reported before any census.
            if (ProjectBinding.ReadBoundProjectId(document) == projectId
                && AcceptedCheckpointStorage.IsRetired(document, checkpoint))
            {
                // A retired checkpoint is reported without a census and without a checkpoint in
                // the result.
                return new NativeCheckpointRecoveryRead(
                    null, AcceptedCheckpointRecovery.Retired, ids);
            }

            // Collect throws for an invalid or family document, and the catch below turns that
            // into a refusal.
            var census = Collect(document);
            // The id map is replaced only after the census succeeds, so refusals before this point
            // carry the empty map.
            ids = new ReadOnlyDictionary<string, long>(
                census.ElementIds.ToDictionary(
                    item => item.Key, item => item.Value, StringComparer.Ordinal));
            var preservation = new RevitNativePreservation(document, allowMutation: false);
            // ReadCurrentEntries and the scope read add the unique ids whose saved state was
            // compared to this set.
            var stateCompared = new HashSet<string>(StringComparer.Ordinal);
            var entries = ReadCurrentEntries(
                document, checkpoint, census, reader, preservation, stateCompared);
            // A saved-state comparison counts only when the caller observed the opening and the
            // document is unmodified, not modifiable and saved to a non-blank path.
            bool observedOpened = observedDocumentOpened
                && !document.IsModified
                && !document.IsModifiable
                && !string.IsNullOrWhiteSpace(document.PathName);
            var designRoots = RevitExportArtifactStorage.DesignRoots(
                document, census.Elements, checkpoint);
            // The context covers every inventory entry, including those whose element is gone, and
            // reads in whole the state-compared ids.
            var context = preservation.ReadRecoveryContext(
                designRoots,
                checkpoint.Inventory.Select(entry => entry.NativeUniqueId).ToHashSet(StringComparer.Ordinal),
                out var contextReason,
                readWhole: stateCompared);
            // An incomplete context is a refusal with its own reason rather than an exception.
            if (context == null)
                return Refuse(checkpoint, ids, contextReason);
            var additions = RevitSavedCheckpointAdditions.Read(
                document, checkpoint, census.Elements);
            var scope = RevitSavedCheckpointScope.Read(
                document, checkpoint, census.Elements, census.ElementIds, stateCompared);
            // Census is always complete here because Collect visited every element; the
            // state-compared ids are sorted ordinally for a stable order.
            var nativeCensus = new NativeCheckpointCensus(
                Complete: true,
                NativeVersions: census.Versions,
                SupportedEntries: entries,
                KnownUnrelatedUniqueIds: scope.UnrelatedUniqueIds,
                SavedStateComparison: observedOpened,
                SupportedAdditionUniqueIds: additions.Select(addition => addition.NativeUniqueId).ToArray())
            {
                RecoveryContextJson = context,
                StateComparedUniqueIds = stateCompared.Order(StringComparer.Ordinal).ToArray(),
                PersonAccepted = personAccepted,
            };
            // The checkpoint decides the recovery plan against this document's key, the project id
            // and the census.
            return new NativeCheckpointRecoveryRead(
                checkpoint,
                checkpoint.Recover(
                    RequiredNativeDocumentKey(document), projectId, nativeCensus),
                ids)
            { Additions = additions };
        }
        catch (Exception ex)
        {
            // Every exception, including identity failures from ReadCurrentEntries, becomes a
            // review refusal that carries its message.
            return Refuse(
                checkpoint,
                ids,
                $"Native checkpoint recovery requires review: {ex.Message}");
        }
    }

    /// <summary>
    /// Two passes over the inventory: the first proves each present element's identity and records
    /// it in a ledger so the reader can measure those bindings; the second rebuilds each entry with
    /// fresh read and recovery evidence. Entries whose element is absent from the census are
    /// skipped in both passes.
    /// </summary>
    private static List<NativeCheckpointEntry> ReadCurrentEntries(
        Document document,
        AcceptedCheckpoint checkpoint,
        Census census,
        RevitTrackedFieldReader reader,
        RevitNativePreservation preservation,
        ISet<string>? stateCompared)
    {
        var snapshot = checkpoint.Snapshot;
        var commandsBySource = ForwardTranslator.CommandsBySourceName(snapshot);
        var currentBindings = new BindingLedger();
        foreach (var persisted in checkpoint.Inventory)
        {
            // Absent elements are not an error here; they simply produce no entry.
            if (!census.Elements.TryGetValue(persisted.NativeUniqueId, out var native))
                continue;
            // A present element that no longer proves its accepted identity throws instead of
            // being skipped.
            RequireNativeIdentity(native, snapshot, persisted.SourceName, persisted.Owned);
            currentBindings.RecordCreated(
                native.Id.Value,
                ElementBindingIdentity.ForSnapshot(snapshot, persisted.SourceName));
        }
        var measured = reader.ForImportedBindings(document, currentBindings, commandsBySource);
        var entries = new List<NativeCheckpointEntry>();
        foreach (var persisted in checkpoint.Inventory)
        {
            if (!census.Elements.TryGetValue(persisted.NativeUniqueId, out var native))
                continue;
            // The persisted entry keeps its identity and fingerprint; only its read and recovery
            // evidence are replaced.
            entries.Add(persisted with
            {
                ReadEvidenceJson = AcceptedCheckpointEvidence.ReadEvidence(
                    persisted.ServerKey,
                    native.Id.Value,
                    ReadAcceptedFields(native, persisted.ServerKey, measured, preservation)),
                RecoveryEvidenceJson =
                    preservation.ReadRecoveryEvidence(
                        native,
                        persisted.RecoveryEvidenceJson == null ? null : stateCompared),
            });
        }
        return entries;
    }

    /// <summary>
    /// Reads one binding's entry from the element in a fixed order: destructive evidence, masked
    /// evidence, accepted fields, recovery evidence, with a phase mark after each read.
    /// </summary>
    private static NativeCheckpointEntry ReadEntry(
        ModelSnapshot snapshot, string name, Element element,
        AppliedBaselineRecord baseline,
        Func<Element, bool, string?> destructiveEvidence,
        RevitTrackedFieldReader measured, RevitNativePreservation preservation,
        PassPhaseTimes? phases)
    {
        // False marks a fresh read rather than a carried entry.
        var destructive = destructiveEvidence(element, false);
        phases?.Mark("capture.destructive");
        // Masked evidence is read only when destructive evidence exists, so an entry never has
        // masked evidence alone.
        var maskedDestructive = destructive == null
            ? null
            : preservation.ReadMaskedDestructiveEvidence(element);
        phases?.Mark("capture.masked");
        // The server key comes from the snapshot's binding identity for this name, not from the
        // element.
        string serverKey = ElementBindingIdentity.ForSnapshot(snapshot, name).ServerKey;
        var fields = ReadAcceptedFields(element, serverKey, measured, preservation);
        phases?.Mark("capture.fields");
        var recovery = preservation.ReadRecoveryEvidence(element);
        phases?.Mark("capture.recovery");
        return AcceptedCheckpointEvidence.Entry(
            snapshot, name, element.UniqueId, baseline, fields) with
        {
            RecoveryEvidenceJson = recovery,
            DestructiveEvidenceJson = destructive,
            MaskedDestructiveEvidenceJson = maskedDestructive,
        };
    }

    /// <summary>
    /// Returns the measured field changes for the element; stairs and railings also get a
    /// native_state field holding their protected preservation state.
    /// </summary>
    private static IReadOnlyList<ChangedField> ReadAcceptedFields(
        Element element, string serverKey, RevitTrackedFieldReader measured,
        RevitNativePreservation preservation)
    {
        var fields = measured.ReadChanges(element.Id.Value);
        // Only these two element classes carry orientation state; every other class returns its
        // measured fields as they are.
        string? orientationKind = element switch
        {
            Stairs => "stair-preservation-v1",
            Railing => "railing-preservation-v1",
            _ => null,
        };
        if (orientationKind == null)
            return fields;
        // The state is keyed by uid; two captured states with one uid would throw here.
        var state = preservation.Capture(element, [ElementField.NativeState])
            .Original.ToDictionary(
                one => one.Uid, one => one.State, StringComparer.Ordinal);
        // A stair or railing with no captured state fails rather than being accepted without its
        // orientation.
        if (state.Count == 0)
            throw new InvalidOperationException(
                $"The {element.GetType().Name} has no qualified measured native state.");
        // The extra field joins the measured ones under the same server key and element id.
        return
        [
            .. fields,
            new ChangedField(
                serverKey,
                "native_state",
                new
                {
                    kind = orientationKind,
                    states = AcceptedCheckpointEvidence.ProtectedStates(state),
                },
                element.Id.Value),
        ];
    }

    /// <summary>
    /// Builds the save-invariant key from the project information's unique id and the creation
    /// GUID, written as 32 hex digits without hyphens. An empty GUID, a blank unique id or a null
    /// key from the policy each throw.
    /// </summary>
    internal static string RequiredNativeDocumentKey(Document document)
    {
        var creationId = document.CreationGUID;
        var projectUid = document.ProjectInformation.UniqueId;
        if (creationId == Guid.Empty)
            throw new InvalidOperationException("The native document creation identity is unavailable.");
        if (string.IsNullOrWhiteSpace(projectUid))
            throw new InvalidOperationException("The native project information identity is unavailable.");
        return PaneAttachPolicy.SaveInvariantDocumentKey(
                projectUid, creationId.ToString("N"))
            ?? throw new InvalidOperationException(
                "The native project information identity is unavailable.");
    }

    /// <summary>
    /// A refusal carries empty entry and name lists, so callers never act on partial entries.
    /// </summary>
    private static NativeCheckpointRecoveryRead Refuse(
        AcceptedCheckpoint? checkpoint,
        IReadOnlyDictionary<string, long> ids,
        string reason)
        => new(checkpoint, new AcceptedCheckpointRecovery(
                CheckpointRecoveryState.Refused, reason,
                Array.Empty<NativeCheckpointEntry>(),
                Array.Empty<NativeCheckpointEntry>(),
                Array.Empty<string>()), ids);

    /// <summary>
    /// Takes one pass over the document and indexes every element by unique id with its native
    /// version and element id.
    /// </summary>
    private static Census Collect(Document document)
    {
        // Only a valid project document is accepted; family documents throw.
        if (!document.IsValidObject || document.IsFamilyDocument)
            throw new InvalidOperationException(
                "A valid project document is required for native checkpoint evidence.");

        var elements = new Dictionary<string, Element>(StringComparer.Ordinal);
        var versions = new Dictionary<string, Guid?>(StringComparer.Ordinal);
        var ids = new Dictionary<string, long>(StringComparer.Ordinal);
        using var collector = new FilteredElementCollector(document);
        // Element types OR non-types matches every element, so the census is not limited to one
        // category.
        using var typeFilter = new LogicalOrFilter(
            new ElementIsElementTypeFilter(), new ElementIsElementTypeFilter(true));
        foreach (var element in collector.WherePasses(typeFilter))
        {
            // Project information and transient elements are never part of the census.
            if (element.Id == document.ProjectInformation.Id || element.IsTransient)
                continue;
            var uid = element.UniqueId;
            // A blank or repeated unique id throws, because every later lookup depends on unique
            // ids being unique.
            if (string.IsNullOrWhiteSpace(uid) || !elements.TryAdd(uid, element))
                throw new InvalidOperationException(
                    "The native census has an absent or duplicate stable identity.");
            // A version may be null; it is stored as read.
            versions.Add(uid, AcceptedCheckpointStorage.NativeVersion(element));
            ids.Add(uid, element.Id.Value);
        }
        return new Census(elements, versions, ids);
    }

    /// <summary>
    /// Example: a caller claiming 3 pending changes while the coordinator reports 2 throws before
    /// any gap is checked. The gap asked for depends on the phase: the settle gap between passes,
    /// the full acceptance gap with nothing pending, and the batch gap otherwise.
    /// </summary>
    private static void RequireAcceptedPass(
        ModelSnapshot snapshot, ForwardApplyCoordinator coordinator,
        int pendingCount, bool betweenPasses)
    {
        if (pendingCount < 0 || pendingCount != coordinator.PendingCount())
            throw new InvalidOperationException(
                "The checkpoint's remaining work does not match its native batch.");
        var gap = betweenPasses
            ? coordinator.SettleGap(snapshot)
            : pendingCount == 0
                ? coordinator.AcceptanceGap(snapshot)
                : coordinator.BatchAcceptanceGap(snapshot);
        // A gap is reported as NativePassIncompleteException so callers can tell an unfinished
        // pass from other failures.
        if (gap != null)
            throw new NativePassIncompleteException(gap);
    }

    private static void RequireNativeIdentity(
        Element element, ModelSnapshot snapshot, string sourceName,
        bool ownedByFennoRa)
    {
        if (!HasNativeIdentity(element, snapshot, sourceName, ownedByFennoRa))
            throw new InvalidOperationException(
                $"The native element no longer proves the accepted identity '{sourceName}'.");
    }

    /// <summary>Decides whether this capture may keep entries of the prior accepted
    /// checkpoint, and which touched elements it must read again.</summary>
    private static ReuseDecision ReuseFor(
        Document document, AcceptedCheckpoint? prior, ModelSnapshot snapshot,
        CheckpointTouches? touches, IReadOnlySet<string> requalified,
        int pendingChangeCount, Func<bool> pendingRemoval, bool scoped,
        bool neverSettles, bool deferCompletionRead)
    {
        // Unknown touches mean no ownership facts, and the full read policy decides without them.
        var touchednessKnown = touches != null;
        var ownerships = touches == null
            ? ((HashSet<string> Touched, List<Element> Blockers, HashSet<string> BlockerUids)?)null
            : TouchedBy(document, touches.Ids, touches.Added);
        // A prior that owed a full read passes the debt to the policy, which decides whether this
        // batch settles it.
        bool owed = prior?.FullReadOwed ?? false;
        // PendingRemoval is evaluated only when touches are known and work is pending, so the
        // coordinator is asked only then.
        var read = CheckpointFullRead.ForBatch(new CheckpointBatchFacts(
            PriorExists: prior != null, PriorOwesFullRead: owed,
            TouchesKnown: touchednessKnown, OutsideChange: touches?.OutsideChange ?? false,
            RemovedPreexisting: touches?.RemovedPreexisting ?? false,
            BlockerCount: ownerships?.Blockers.Count ?? 0,
            PendingChangeCount: pendingChangeCount,
            PendingRemoval: touchednessKnown && pendingChangeCount > 0 && pendingRemoval(),
            Scoped: scoped, NeverSettles: neverSettles, DeferCompletionRead: deferCompletionRead));
        // An every-entry read uses the policy's reason when it gives one, otherwise a reason
        // naming the blockers; the second case relies on ownerships being known.
        if (read.Mode == CheckpointReadMode.EveryEntry)
        {
            var because = read.EveryEntryReason is { } reason
                ? new ReuseDecision(null, reason, null)
                : EveryEntryBecause(ownerships!.Value.Blockers);
            // A debt counts as settled only when the prior owed a full read and this read no
            // longer does.
            return because with { OwesFullRead = read.OwesFullRead, SettlesADebt = owed && !read.OwesFullRead };
        }
        // Reaching reuse means touches were given, so the ownership facts exist.
        var (touched, _, blockerUids) = ownerships!.Value;
        // When the policy says so, blocker elements and owners are re-read like touched ones
        // rather than forcing a full read.
        if (read.BlockersCountAsTouched) touched.UnionWith(blockerUids);
        // Requalified unique ids are always re-read.
        touched.UnionWith(requalified);
        // Prior entries whose unique id is not in the touched set may be kept.
        var unchanged = new AcceptedEntryReuse(prior, snapshot, touched);
        return new ReuseDecision(
            new KeptEntries(unchanged, new AcceptedEntryReadFrom(document)), null, null)
        {
            OwesFullRead = read.OwesFullRead,
        };
    }

    /// <summary>
    /// Sorts each touched element id into reuse facts. Missing elements and classes that reach no
    /// entry are skipped. An element that stays within what it reaches adds its unique id, and its
    /// sketch owner's, to the touched set; any other becomes a blocker, and its ids go to the
    /// blocker set instead.
    /// </summary>
    private static (HashSet<string> Touched, List<Element> Blockers, HashSet<string> BlockerUids)
        TouchedBy(Document document, IReadOnlySet<long> ids, IReadOnlySet<long> added)
    {
        var touched = new HashSet<string>(StringComparer.Ordinal);
        var blockerUids = new HashSet<string>(StringComparer.Ordinal);
        // Sketch owners are resolved once for all ids instead of per element.
        var owners = RevitSketchOwners.Of(document, ids);
        var blockers = new List<Element>();
        foreach (var id in ids)
        {
            var element = document.GetElement(new ElementId(id));
            if (element == null || CheckpointTouches.ReachesNoEntry(element.GetType().Name)) continue;
            var owner = owners.GetValueOrDefault(id);
            // The added ids let an element created in this batch count as staying within what it
            // reaches.
            bool staysWithin = RevitChangedElements.FactsOf(element, owner, null)
                .StaysWithinWhatItReaches(id, added);
            if (!staysWithin)
                blockers.Add(element);
            var into = staysWithin ? touched : blockerUids;
            into.Add(element.UniqueId);
            if (owner != null) into.Add(owner.UniqueId);
        }
        return (touched, blockers, blockerUids);
    }

    /// <summary>
    /// Names at most BlockersNamed blockers as class, id and name. Example: with 8 blockers the
    /// reason lists the first 6 and ends with " and 2 more". The blocking classes are the distinct
    /// class names of all blockers.
    /// </summary>
    private static ReuseDecision EveryEntryBecause(List<Element> blockers)
        => new(null,
            "touched since the last checkpoint: "
            + string.Join(", ", blockers.Take(BlockersNamed)
                .Select(blocker => $"{blocker.GetType().Name} {blocker.Id.Value} '{blocker.Name}'"))
            + (blockers.Count > BlockersNamed
                ? $" and {blockers.Count - BlockersNamed} more"
                : ""),
            [.. blockers.Select(blocker => blocker.GetType().Name).Distinct()]);

    /// <summary>
    /// Publishes the reuse outcome. Example: a null decision gives "every entry: no reuse was asked
    /// for". With kept entries the text lists each not-kept reason as key:value joined by commas. "
    /// settled owed" or " owed" is appended when a debt was settled or is still owed.
    /// </summary>
    private static void RecordReuseDiagnostics(ReuseDecision? reuse)
    {
        var kept = reuse?.Kept;
        LastCaptureBlockingClasses = reuse?.BlockingClasses ?? Array.Empty<string>();
        LastCaptureOwesFullRead = reuse?.OwesFullRead ?? false;
        LastCaptureNotKept = (kept == null
                ? $"every entry: {reuse?.EveryEntryReason ?? "no reuse was asked for"}"
                : string.Join(",", kept.Reuse.NotKeptBecause.Select(
                    reason => $"{reason.Key}:{reason.Value}")))
            + (reuse?.SettlesADebt == true ? " settled owed" : reuse?.OwesFullRead == true ? " owed" : "");
    }

    /// <summary>
    /// Splits applied baselines into verified, carried and pending deletions through lambdas that
    /// resolve each name's bound element. Under a selection, prior entries and prior pending
    /// deletions outside it are added to the carried and pending lists.
    /// </summary>
    private static AcceptedCheckpointPartition PartitionBindings(
        Document document, ModelSnapshot snapshot, ForwardApplyCoordinator coordinator,
        IReadOnlyDictionary<string, AppliedBaselineRecord> applied, IReadOnlySet<string> unverified,
        AcceptedCheckpoint? prior, IReadOnlySet<string>? pending,
        IReadOnlySet<string>? selectedNames)
    {
        // The bound element is looked up again for each lambda call; null when the name is unbound
        // or the element is gone.
        static Element? BoundElement(
            Document document,
            ForwardApplyCoordinator coordinator,
            string name)
            => coordinator.TryGetBoundElementId(name) is { } bound
                ? document.GetElement(new ElementId(bound))
                : null;
        // The lambdas give, in order, the bound unique id, the stamped uid, which is "" when the
        // stamp reads null and null when there is no string carrier, whether identity is proven,
        // and whether the element cannot carry a uid.
        var proof = AcceptedCheckpointPartition.Of(
            applied, unverified, prior, snapshot,
            name => BoundElement(document, coordinator, name)?.UniqueId,
            pending,
            name => BoundElement(document, coordinator, name) is { } element
                && RevitElementIdentityStamp.UidCarrier(element) is { StorageType: StorageType.String } carrier
                    ? carrier.AsString() ?? ""
                    : null,
            name => applied.TryGetValue(name, out var baseline)
                && BoundElement(document, coordinator, name) is { } element
                && HasNativeIdentity(element, snapshot, name, !baseline.Adopted)
                && (baseline.Adopted || RevitElementIdentityStamp.ReadSourceName(element) == name),
            name => BoundElement(document, coordinator, name) is { } element
                && RevitElementIdentityStamp.CannotCarryUid(element));
        // Without a selection, the partition stands as computed.
        if (selectedNames == null)
            return proof;
        // A selected pass cannot keep the unselected members without a prior checkpoint, so it
        // throws.
        if (prior == null)
            throw new InvalidOperationException(
                "A selected pass requires a prior accepted native checkpoint.");

        // Members outside the selection keep their prior accepted entries and pending deletions.
        return new AcceptedCheckpointPartition(
            proof.Verified,
            proof.Carried.Concat(prior.Inventory
                .Where(entry => !selectedNames.Contains(entry.SourceName))).ToArray(),
            proof.PendingDeletions.Concat(prior.PendingDeletions
                .Where(entry => !selectedNames.Contains(entry.SourceName))).ToArray());
    }

    /// <summary>
    /// Maps each verified name to its element's unique id, after checking the binding still belongs
    /// to this document and was not rebound to another element id.
    /// </summary>
    private static Dictionary<string, string> VerifiedNativeIds(
        Document document, string documentKey, ForwardApplyCoordinator coordinator,
        IReadOnlyDictionary<string, AppliedBaselineRecord> verified)
    {
        // The ownership snapshot is a predicate over element ids for this document key.
        var ownsExact = coordinator.CreateOwnershipSnapshot(documentKey);
        var nativeIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, baseline) in verified)
        {
            // Either failure throws, so a verified name never keeps a stale or borrowed binding.
            if (!ownsExact(baseline.ElementId) || coordinator.TryGetBoundElementId(name) != baseline.ElementId)
                throw new InvalidOperationException(
                    $"The native binding for '{name}' is not the completed pass's binding.");
            // An element that no longer exists throws instead of leaving a gap in the map.
            nativeIds.Add(name, document.GetElement(new ElementId(baseline.ElementId))?.UniqueId
                ?? throw new InvalidOperationException(
                    $"The accepted native element '{name}' is missing."));
        }
        return nativeIds;
    }

    /// <summary>
    /// Confirms each baseline's element is in the census with the same element id and still proves
    /// its identity, recording it in the ledger. The unique id lookup throws for a name missing
    /// from the map.
    /// </summary>
    private static List<(string SourceName, Element Element, AppliedBaselineRecord Baseline)>
        ProveNativeBindings(ModelSnapshot snapshot,
            IReadOnlyDictionary<string, AppliedBaselineRecord> baselines,
            IReadOnlyDictionary<string, string> nativeUniqueIdsBySource,
            Census census, BindingLedger ledger)
    {
        var proven = new List<(string SourceName, Element Element, AppliedBaselineRecord Baseline)>();
        foreach (var (name, baseline) in baselines)
        {
            var uid = nativeUniqueIdsBySource[name];
            if (!census.Elements.TryGetValue(uid, out var element)
                || element.Id.Value != baseline.ElementId)
                throw new InvalidOperationException(
                    $"The accepted native element '{name}' is missing or was replaced.");
            // Adopted baselines are checked as not owned, every other one as owned.
            RequireNativeIdentity(element, snapshot, name, !baseline.Adopted);
            ledger.RecordCreated(
                element.Id.Value, ElementBindingIdentity.ForSnapshot(snapshot, name));
            proven.Add((name, element, baseline));
        }
        return proven;
    }

    /// <summary>
    /// Advances an owed full read by one step. Returns true when nothing is owed or the read
    /// finished and was written; returns false when refused, with refusal set, or when a slice
    /// remains. The caller keeps prepared between calls so slices add up.
    /// </summary>
    internal static bool ContinueFullRead(
        Document document, ForwardApplyCoordinator coordinator, RevitTrackedFieldReader reader,
        Func<bool> humanEditsUnread, Func<bool> expired,
        ref PreparedRead? prepared, out string? refusal)
    {
        refusal = null;
        var stored = AcceptedCheckpointStorage.Read(document);
        // Nothing stored or no debt: there is nothing to read and any prepared read is dropped.
        if (stored == null || !stored.FullReadOwed)
        {
            prepared = null;
            return true;
        }
        var design = coordinator.LatestSnapshot
            ?? throw new InvalidOperationException("No design is open for checkpoint verification.");
        var documentKey = RevitDocumentKeys.KeyFor(document, Log.Logger)
            ?? throw new InvalidOperationException(
                "No document identity is available for checkpoint verification.");
        // The settle policy weighs whether this is the active document in native scope, whether
        // the stored outcome is the accepted design, any settle gap or write hold, an open native
        // operation, unread human edits, and changes since the checkpoint.
        refusal = CheckpointFullRead.SettleRefusal(
            documentKey == coordinator.ActiveDocumentKey
                && stored.MatchesNativeScope(RequiredNativeDocumentKey(document), design),
            CheckpointFullRead.IsTheAcceptedDesign(stored.Outcome, design),
            coordinator.SettleGap(design)
                ?? RevitDocumentWriteGuard.Refusal(RevitDocumentWriteGuard.Hold(document)),
            RevitDocumentWriteGuard.HasOpenNativeOperation(document),
            humanEditsUnread(),
            RevitDocumentWriteGuard.ChangedSinceCheckpoint(document) != null);
        // A refusal discards the prepared read, so the next attempt starts over.
        if (refusal != null)
        {
            prepared = null;
            return false;
        }
        // A prepared read from a changed document or design is dropped and rebuilt rather than
        // reported.
        if (prepared != null)
        {
            try
            {
                prepared.DemandCurrent(document, coordinator);
            }
            catch (NativePassIncompleteException)
            {
                prepared = null;
            }
        }
        prepared ??= new PreparedRead(document, stored, coordinator, reader);
        // Each call reads one slice until the expiry callback says stop; completion is reported on
        // a later call.
        if (!prepared.Complete)
        {
            prepared.ReadSlice(document, coordinator, expired);
            return false;
        }
        // Captured as between passes, with a new native operation id and the coordinator's current
        // pending count, reusing the prepared entries and context.
        var accepted = CapturePrepared(document, documentKey, design, coordinator, reader,
            stored.Outcome with
            {
                NativeOperationId = Guid.NewGuid().ToString("N"),
                PendingChangeCount = coordinator.PendingCount(),
            },
            null, null, null, null, true, false, prepared, false);
        // Checked again after capture so nothing that changed during the capture is written.
        prepared.DemandCurrent(document, coordinator);
        // The verified checkpoint is written first; carried readings are then forgotten and the
        // document is marked accepted.
        RevitAcceptedModelRecord.Write(document, accepted, "Verify completed model");
        RevitDocumentWriteGuard.ForgetCarriedReadings(document);
        RevitDocumentWriteGuard.MarkCheckpointAccepted(document);
        // The read is done; dropping it makes the next call start fresh.
        prepared = null;
        return true;
    }

    /// <summary>
    /// Returns the recovery read together with a saved recovery record. Its entry callback loads
    /// the last write record for each entry and gives that entry's wall opening origin, or null
    /// when the element id is unknown or the load fails.
    /// </summary>
    internal static (NativeCheckpointRecoveryRead Read, SavedCheckpointRecovery Saved) ReadSavedRecovery(
        Document document, string documentKey, string projectId, RevitTrackedFieldReader reader,
        ReverseReadBaseline baseline, bool observedDocumentOpened, bool personAccepted,
        string incarnation)
    {
        var read = ReadForRecovery(document, projectId, reader, observedDocumentOpened, personAccepted);
        // Persisted baselines are read lazily, at most once, and only if some entry asks.
        IReadOnlyDictionary<string, AppliedBaselineRecord>? persisted = null;
        return (read, new SavedCheckpointRecovery(
            incarnation, RevitDocumentWriteGuard.NativeRevision(document), projectId,
            read.Checkpoint, read.Plan, read.NativeElementIds, read.Additions,
            entry =>
            {
                // Entries whose unique id was not in the census get no origin.
                if (!read.NativeElementIds.TryGetValue(entry.NativeUniqueId, out var elementId))
                    return null;
                persisted ??= AppliedBaselineStorage.Read(
                    document, reason => throw new InvalidOperationException(reason));
                if (!LoadLastWriteRecord(document, documentKey, baseline, persisted, entry, elementId))
                    return null;
                return baseline.WallOpeningOriginForReadback(
                    documentKey, entry.ServerKey, elementId, null);
            }));
    }

    /// <summary>
    /// Loads the persisted baseline for one entry's element and server key, using the element's
    /// stamp when the element exists and whether its stamp was left pending. True only when the
    /// load result is Loaded.
    /// </summary>
    internal static bool LoadLastWriteRecord(
        Document document, string documentKey, ReverseReadBaseline baseline,
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        NativeCheckpointEntry entry, long elementId)
    {
        var element = document.GetElement(new ElementId(elementId));
        string? stamp = element != null ? FennoRaReverseReadBaselineStamp.Read(element) : null;
        bool stampLeftPending = AppliedBaselineWrite.StampLeftPending(
            persisted, entry.SourceName, elementId);
        return baseline.LoadPersisted(
                documentKey, elementId, [entry.ServerKey], stamp, stampLeftPending, true)
            == PersistedBaselineLoad.Loaded;
    }

    internal static bool StoredCheckpointOwes(Document document)
        => StoredCheckpointOwes(document, out _);

    /// <summary>
    /// Any failure reading the stored checkpoint is logged and treated as owing nothing, so a debt
    /// is never settled from an unreadable checkpoint.
    /// </summary>
    internal static bool StoredCheckpointOwes(Document document, out AcceptedCheckpoint? stored)
    {
        stored = null;
        try
        {
            stored = AcceptedCheckpointStorage.Read(document);
            return stored?.FullReadOwed ?? false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[apply] the stored accepted checkpoint is unreadable; " +
                "no owed full read is settled");
            return false;
        }
    }

    /// <summary>
    /// Observed native effects always need a capture. Otherwise a capture is needed only when a
    /// stored checkpoint exists and re-acceptance is due given its debt and whether the proposal is
    /// its accepted design.
    /// </summary>
    internal static bool WritingPassNeedsCapture(
        Document document, ModelSnapshot proposal, bool nativeEffectsObserved)
    {
        if (nativeEffectsObserved)
            return true;
        bool owed = StoredCheckpointOwes(document, out var stored);
        return stored != null && CheckpointFullRead.ReacceptanceDue(
            owed, CheckpointFullRead.IsTheAcceptedDesign(stored.Outcome, proposal));
    }

    internal static AcceptedCheckpoint? CaptureWritingPass(
        Document document, string documentKey, ModelSnapshot proposal,
        ForwardApplyCoordinator coordinator, RevitTrackedFieldReader reader,
        bool nativeEffectsObserved,
        Func<Element, bool, string?>? destructiveEvidence = null,
        PassPhaseTimes? phases = null,
        CheckpointTouches? touches = null,
        IReadOnlySet<string>? selectedNames = null,
        bool neverSettles = false)
    {
        if (!WritingPassNeedsCapture(document, proposal, nativeEffectsObserved))
            return null;
        phases?.Mark("close.baselineRead");
        // The new operation id also stands in for the proposal's own when that is null.
        var operationId = Guid.NewGuid().ToString("N");
        var outcome = new AcceptedCheckpointOutcome(
            operationId, proposal.OperationId ?? operationId,
            AcceptedCheckpoint.SourceHash(proposal), proposal.BaseHash)
        {
            PendingChangeCount = coordinator.PendingCount(),
        };
        phases?.Mark("close.proposalHash");
        // A writing pass is never between passes, and it defers its completion read unless it
        // never settles.
        return Capture(document, documentKey, proposal, coordinator, reader, outcome,
            destructiveEvidence, phases, touches, selectedNames, false, neverSettles, !neverSettles);
    }

    /// <summary>
    /// Compares the snapshot's expected identity with the element's identity evidence; the global
    /// id is read only if the comparison asks for it. Both readings go through the current audit's
    /// read cache when one exists.
    /// </summary>
    internal static bool HasNativeIdentity(
        Element element, ModelSnapshot snapshot, string sourceName,
        bool ownedByFennoRa = true)
    {
        var expected = ElementBindingIdentity.ForSnapshot(snapshot, sourceName);
        var uid = ElementBindingIdentity.UidForSnapshot(snapshot, sourceName);
        // Identity readings are cached per element in the current audit's read cache.
        var cache = RevitDocumentWriteGuard.CurrentAudit(element.Document)?.ReadCache;
        // A null reading throws rather than counting as a mismatch.
        var evidence = Cached(cache, element, "native-identity", ReadNativeIdentity)
            ?? throw new InvalidOperationException("The native identity reading is unavailable.");
        return expected.MatchesNativeIdentity(
            ownedByFennoRa, evidence,
            () => Cached(cache, element, "native-revit-global-id", ReadRevitGlobalId),
            uid);
    }

    /// <summary>
    /// The part of <see cref="HasNativeIdentity"/> that asks whether the element still carries the
    /// <see cref="RevitIfcExporter"/> global id the record stamped.
    /// </summary>
    internal static bool HasNativeGlobalId(
        Element element, ModelSnapshot snapshot, string sourceName, bool ownedByFennoRa)
    {
        // Uses the same cached reading as HasNativeIdentity, but compares only the identity
        // carrier and stamped global id.
        var expected = ElementBindingIdentity.ForSnapshot(snapshot, sourceName);
        var cache = RevitDocumentWriteGuard.CurrentAudit(element.Document)?.ReadCache;
        var evidence = Cached(cache, element, "native-identity", ReadNativeIdentity)
            ?? throw new InvalidOperationException("The native identity reading is unavailable.");
        return expected.MatchesNativeGlobalId(
            ownedByFennoRa, evidence.HasIdentityCarrier, evidence.StampedGlobalId,
            () => Cached(cache, element, "native-revit-global-id", ReadRevitGlobalId));
    }

    /// <summary>
    /// Decides identity against the given source name and uid rather than the stamps the
    /// element carries, reading only the identity mark from the element itself.
    /// </summary>
    internal static bool HasStrictNativeIdentity(
        Element element, ElementBindingIdentity identity,
        string sourceName, string uid, string designUid)
    {
        // Only the identity mark is read here; the source name and uid come from the arguments,
        // and no global id is offered.
        var owned = element.GetEntitySchemaGuids().Contains(FennoRaElementIdentity.SchemaGuid);
        string? markUid = owned ? FennoRaElementIdentity.Read(element) : null;
        return identity.MatchesNativeIdentity(
            true,
            new NativeIdentityEvidence(owned, markUid, sourceName, uid),
            () => null,
            designUid);
    }

    /// <summary>
    /// Without a cache, reads directly. With one, the reading is stored as JSON under the element
    /// id and signature and deserialized on return; it is cacheable only while the document is not
    /// modifiable.
    /// </summary>
    private static T? Cached<T>(
        NativeStateReadCache? cache, Element element, string signature, Func<Element, T?> read)
        => cache is null
            ? read(element)
            : System.Text.Json.JsonSerializer.Deserialize<T>(
                cache.Read(
                    element.Id.Value,
                    signature,
                    () => System.Text.Json.JsonSerializer.Serialize(read(element)),
                    cacheable: !element.Document.IsModifiable,
                    fresh: false));

    private static NativeIdentityEvidence ReadNativeIdentity(Element element)
    {
        // Counts every run of this reader; a cached answer that does not call it is not counted.
        NativeIdentityReadCount++;
        // The identity mark is read only when the element carries its schema; otherwise uid is
        // null.
        bool owned = element.GetEntitySchemaGuids().Contains(FennoRaElementIdentity.SchemaGuid);
        string? uid = owned ? FennoRaElementIdentity.Read(element) : null;
        return new NativeIdentityEvidence(
            owned, uid,
            RevitElementIdentityStamp.ReadSourceName(element),
            RevitElementIdentityStamp.ReadUid(element));
    }

    private static string? ReadRevitGlobalId(Element element)
    {
        NativeIdentityReadCount++;
        return RevitIfcExporter.TryGlobalIdFor(element, Log.Logger, true);
    }

    /// <summary>
    /// Incremented by both identity readers each time they run.
    /// </summary>
    internal static long NativeIdentityReadCount { get; private set; }

    /// <summary>
    /// Builds the entry list for proven bindings, keeping unchanged prior entries and reading the
    /// rest, either from the prepared read or directly. Resets and fills the read, kept and
    /// unrewritten re-read counters.
    /// </summary>
    private static List<NativeCheckpointEntry> ReadVerifiedInventory(
        Document document,
        ModelSnapshot snapshot,
        IReadOnlyList<(string SourceName, Element Element, AppliedBaselineRecord Baseline)> proven,
        Census census,
        RevitTrackedFieldReader measured,
        RevitNativePreservation preservation,
        Func<Element, bool, string?> destructiveEvidence,
        KeptEntries? kept,
        IReadOnlyDictionary<string, NativeCheckpointEntry> priorEntries,
        PreparedRead? prepared,
        PassPhaseTimes? phases)
    {
        var entries = new List<NativeCheckpointEntry>();
        LastCaptureReadCount = 0;
        LastCaptureKeptCount = 0;
        LastCaptureUnrewrittenRereads = 0;
        LastCaptureUnrewrittenRereadsChanged = 0;
        // The fresh span lasts for the whole loop and ends when the method returns.
        using var cacheScope = RevitDocumentWriteGuard.CurrentAudit(document)?.ReadCache
            ?.BeginFreshSpan(false);
        foreach (var (name, element, baseline) in proven)
        {
            // A kept entry skips the native read entirely.
            var imported = kept?.Reuse.Unchanged(
                name, element.UniqueId, baseline, census.Versions,
                () => kept.ReadFrom.Of(element));
            phases?.Mark("capture.reuse");
            // A kept entry counts as kept and is added without any further check.
            if (imported != null)
            {
                LastCaptureKeptCount++;
                entries.Add(imported);
            }
            else
            {
                LastCaptureReadCount++;
                // With a prepared read, the entry comes from its verified results, which throw if
                // the binding changed since.
                var entry = prepared != null
                    ? prepared.Entry(name, element, baseline)
                    : ReadEntry(snapshot, name, element, baseline, destructiveEvidence,
                        measured, preservation, phases);
                // A null answer means no comparison applies, for instance when the name had no
                // prior entry.
                bool? differed = entry.EvidenceDiffersFromUnrewritten(
                    priorEntries.GetValueOrDefault(name));
                if (differed.HasValue)
                {
                    LastCaptureUnrewrittenRereads++;
                    if (differed.GetValueOrDefault())
                        LastCaptureUnrewrittenRereadsChanged++;
                }
                entries.Add(entry);
            }
        }
        return entries;
    }

    /// <summary>
    /// Census keyed by unique id; the three maps share the same keys.
    /// </summary>
    private sealed record Census(
        Dictionary<string, Element> Elements,
        Dictionary<string, Guid?> Versions,
        Dictionary<string, long> ElementIds);

    private sealed record KeptEntries(AcceptedEntryReuse Reuse, AcceptedEntryReadFrom ReadFrom);

    /// <summary>
    /// Either Kept is set, allowing reuse, or EveryEntryReason explains why every entry is read.
    /// </summary>
    private sealed record ReuseDecision(
        KeptEntries? Kept,
        string? EveryEntryReason,
        IReadOnlyList<string>? BlockingClasses = null)
    {
        public bool OwesFullRead { get; init; }
        /// <summary>
        /// True only when a debt owed by the prior was settled by this capture.
        /// </summary>
        public bool SettlesADebt { get; init; }
    }

    /// <summary>
    /// An owed full read of the accepted checkpoint, taken in slices while the document and
    /// the accepted design stay as they were when it began.
    /// </summary>
    internal sealed class PreparedRead
    {
        private readonly Document _document;
        private readonly CheckpointReadScope _scope;
        private readonly ModelSnapshot _design;
        private readonly RevitTrackedFieldReader _reader;
        private readonly RevitNativePreservation _preservation;
        /// <summary>
        /// Entry read slices under this read's scope.
        /// </summary>
        private readonly CheckpointReadSlices<Binding, NativeCheckpointEntry> _entries;
        private readonly RevitNativePreservation.RecoveryContextRead _context;
        /// <summary>
        /// Null until every entry slice has finished; it then maps source names to entries.
        /// </summary>
        private IReadOnlyDictionary<string, NativeCheckpointEntry>? _read;

        /// <summary>
        /// Selects the stored inventory entries whose baselines are applied, unrefused and not
        /// unverified, checks each element still exists with the same element id and proven
        /// identity, and prepares entry slices and a recovery context read.
        /// </summary>
        internal PreparedRead(
            Document document, AcceptedCheckpoint stored,
            ForwardApplyCoordinator coordinator, RevitTrackedFieldReader reader)
        {
            _document = document;
            _design = coordinator.LatestSnapshot
                ?? throw new InvalidOperationException("No design is open for checkpoint verification.");
            _scope = ScopeOf(document);
            _preservation = new RevitNativePreservation(document, allowMutation: false)
            {
                Requalified = coordinator.DestructiveHolds,
            };
            var applied = coordinator.SnapshotAppliedFingerprints();
            var unverified = coordinator.CheckpointUnverifiedNames();
            var bindings = new List<Binding>();
            var ledger = new BindingLedger();
            foreach (var entry in stored.Inventory)
            {
                // Skipped entries are not read here; Entry later throws if a capture asks for one
                // of them.
                if (unverified.Contains(entry.SourceName)
                    || !applied.TryGetValue(entry.SourceName, out var baseline)
                    || baseline.Refused != null)
                    continue;
                var element = document.GetElement(entry.NativeUniqueId)
                    ?? throw new InvalidOperationException(
                        $"The accepted native element '{entry.SourceName}' is missing.");
                if (element.Id.Value != baseline.ElementId)
                    throw new InvalidOperationException(
                        $"The native binding for '{entry.SourceName}' changed before verification.");
                // Counted as owned when the entry was owned or the baseline was not adopted.
                RequireNativeIdentity(element, _design, entry.SourceName,
                    entry.Owned || !baseline.Adopted);
                ledger.RecordCreated(
                    element.Id.Value, ElementBindingIdentity.ForSnapshot(_design, entry.SourceName));
                bindings.Add(new Binding(entry.SourceName, element, baseline));
            }
            _reader = reader.ForImportedBindings(
                document, ledger, ForwardTranslator.CommandsBySourceName(_design));
            _entries = new CheckpointReadSlices<Binding, NativeCheckpointEntry>(_scope, bindings);
            // The census here only provides elements for finding the design roots.
            var census = Collect(document);
            _context = _preservation.BeginRecoveryContext(
                RevitExportArtifactStorage.DesignRoots(document, census.Elements, stored),
                stored.Inventory.Select(entry => entry.NativeUniqueId).ToHashSet(StringComparer.Ordinal),
                null);
        }

        /// <summary>
        /// Complete only when both the entry slices and the recovery context have finished.
        /// </summary>
        internal bool Complete => _read != null && _context.Complete;

        internal string Context
        {
            get
            {
                if (!Complete)
                    throw new InvalidOperationException("The recovery context is incomplete.");
                return _context.Json;
            }
        }

        /// <summary>
        /// Reads entry slices until they finish, then recovery context slices. Expiry can stop it
        /// between any two slices, and the state is checked on entry and on leaving.
        /// </summary>
        internal void ReadSlice(
            Document document, ForwardApplyCoordinator coordinator, Func<bool> expired)
        {
            DemandCurrent(document, coordinator);
            if (_read == null)
            {
                // An unfinished slice returns without touching the context.
                if (_entries.ReadSlice(
                        _scope,
                        binding => ReadEntry(
                            _design, binding.Name, binding.Element, binding.Baseline,
                            (element, carried) => _preservation.DestructiveEvidenceForAcceptance(
                                element, _design.ProjectId, carried),
                            _reader, _preservation, null),
                        expired) != CheckpointReadSliceStatus.Complete)
                    return;
                _read = _entries.GetResults(_scope)
                    .ToDictionary(entry => entry.SourceName, StringComparer.Ordinal);
                // Once entries finish, an expired budget leaves the context for a later call.
                if (expired())
                    return;
            }
            _context.ReadSlice(expired, null);
            DemandCurrent(document, coordinator);
        }

        /// <summary>
        /// Current means the same valid document and scope, a stored outcome that is still the
        /// accepted design, and a latest design matching the one this read began with in operation
        /// id, base hash, project, branch and content revision. Any difference invalidates the
        /// slices and throws.
        /// </summary>
        internal void DemandCurrent(Document document, ForwardApplyCoordinator coordinator)
        {
            if (_document.IsValidObject && document.IsValidObject
                && _document.Equals(document)
                && ScopeOf(document) == _scope
                && coordinator.LatestSnapshot is { } latest
                && CheckpointFullRead.IsTheAcceptedDesign(
                    AcceptedCheckpointStorage.Read(document)!.Outcome, latest)
                && latest.OperationId == _design.OperationId
                && latest.BaseHash == _design.BaseHash
                && latest.ProjectId == _design.ProjectId
                && latest.BranchId == _design.BranchId
                && latest.ContentRevision == _design.ContentRevision)
                return;
            _entries.Invalidate();
            throw new NativePassIncompleteException(
                "The document or accepted design changed during checkpoint verification.");
        }

        /// <summary>
        /// Returns a verified entry only when it still matches the binding: same unique id, same
        /// fingerprint, ownership opposite to adoption, no refusal and no pending stamp.
        /// </summary>
        internal NativeCheckpointEntry Entry(
            string name, Element native, AppliedBaselineRecord baseline)
        {
            if (!Complete)
                throw new InvalidOperationException("The checkpoint read is incomplete.");
            if (!_read!.TryGetValue(name, out var entry))
                throw new NativePassIncompleteException(
                    $"The prepared checkpoint did not verify '{name}'.");
            if (entry.NativeUniqueId != native.UniqueId
                || entry.AppliedFingerprint != baseline.Fingerprint
                || entry.Owned == baseline.Adopted
                || baseline.Refused != null
                || baseline.StampPending)
                throw new NativePassIncompleteException(
                    "The accepted native binding changed after checkpoint verification.");
            return entry;
        }

        /// <summary>
        /// Scope changes when the document key, the stored checkpoint's native operation id or the
        /// native revision changes; "missing" stands for no stored checkpoint.
        /// </summary>
        private static CheckpointReadScope ScopeOf(Document document)
            => new(
                RequiredNativeDocumentKey(document),
                AcceptedCheckpointStorage.Read(document)?.Outcome.NativeOperationId ?? "missing",
                RevitDocumentWriteGuard.NativeRevision(document));

        private sealed record Binding(string Name, Element Element, AppliedBaselineRecord Baseline);
    }
}
