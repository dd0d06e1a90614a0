/*
 * Adopts the native elements an IFC import produced, so that later forward processing treats them
 * as already bound instead of creating them again. PreBind turns each snapshot entity into an
 * adoption candidate. It resolves the entity's IFC GlobalId to a native element id through the
 * export map, the GlobalId index or the tag map, then checks kind compatibility and adoption
 * scope. Inside one transaction group it stages identity carriers, wall source assemblies, binding
 * records with baselines and stamps, and the accepted checkpoint, and reads each back after its
 * commit. Only when the acceptance callback runs Publish do the coordinator, the ledger and the
 * reverse-read baseline learn the bindings; a failure before the group completes rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Parameter = Autodesk.Revit.DB.Parameter;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using CurtainGridLine = Autodesk.Revit.DB.CurtainGridLine;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Bind the entities an IFC import produced before ordinary forward
/// processing begins. A pre-bound entity is not
/// re-created: it is recorded with its identity carrier, baseline and
/// reverse-read stamp, so the first regeneration does not mirror the
/// import back into the client.
///
/// Entities whose ids the session knows — elements this session itself
/// exported — resolve through their element_map ids.
/// </summary>
public sealed class RevitImportPreBinder
{
    /// <summary>
    /// Built-in parameter id added to a metadata observation whenever source assembly layers are
    /// written. Both the scope check in AdoptionScopeRefusal and the stamping in
    /// RecordSourceAssemblies pass it as the single built-in parameter to observe.
    /// </summary>
    private const long SourceAssemblyBuiltInParameterId = -1019014;

    /// <summary>
    /// Receives the adoption hold, the active document identity, the imported observations, the
    /// import acceptance capture and each per-entity pre-bind.
    /// </summary>
    private readonly ForwardApplyCoordinator _coordinator;
    private readonly RevitGlobalIdIndex _index;
    /// <summary>
    /// The session's real ledger; it is written only inside Publish, after the operation commit
    /// completes, while ReadImportedBaselines works on a throwaway ledger.
    /// </summary>
    private readonly BindingLedger _ledger;
    private readonly ILogger _log;
    /// <summary>
    /// In-memory reverse-read baseline that Publish loads from the same stamps the checkpoint
    /// stored; a new empty one is used when none is supplied.
    /// </summary>
    private readonly ReverseReadBaseline _readBaseline;
    /// <summary>
    /// Reads tracked fields of adopted elements; ReadImportedBaselines gives it the document, a
    /// planned ledger and the commands through ForImportedBindings.
    /// </summary>
    private readonly RevitTrackedFieldReader _fieldReader;

    public RevitImportPreBinder(
        ForwardApplyCoordinator coordinator,
        RevitGlobalIdIndex index,
        BindingLedger ledger,
        ILogger log,
        ReverseReadBaseline? readBaseline = null,
        RevitTrackedFieldReader? fieldReader = null)
    {
        // The four required collaborators throw ArgumentNullException when null, while the
        // baseline and field reader fall back to defaults.
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _readBaseline = readBaseline ?? new ReverseReadBaseline();
        // The default reader has no document of its own; the document is
        // handed to it through ForImportedBindings.
        _fieldReader = fieldReader ?? new RevitTrackedFieldReader(() => null!, ledger, log);
    }

    /// <summary>
    /// Hold the delayed update of an IFC copy until it has been imported by this
    /// native model. The returned action releases only this hold.
    /// </summary>
    public Action HoldUntilAdopted(
        Document document,
        IEnumerable<string> ifcGlobalIds)
    {
        // The document must map to a key, because the hold is registered per document key; a
        // document with no key throws instead of holding nothing.
        ArgumentNullException.ThrowIfNull(document);
        var key = RevitDocumentKeys.KeyFor(document, _log)
            ?? throw new InvalidOperationException("Cannot identify the document being imported.");
        // The caller gets back the coordinator's release action, and the message is what held
        // elements report while the hold lasts.
        return _coordinator.HoldImportUntilAdopted(
            key,
            ifcGlobalIds,
            "This element's import has not been adopted in this model, " +
                "so Lanlafen AI neither creates nor changes it.");
    }

    /// <summary>
    /// Pre-bind pass. Must run inside the Revit Application.Idling handler
    /// — element ownership is a document-thread mutation, and the ledger is
    /// only defined on that thread.
    /// </summary>
    public void PreBind(
        Document document,
        ModelSnapshot model,
        IReadOnlyDictionary<string, long>? tagMap,
        IReadOnlyDictionary<string, long>? exportedElementIds = null,
        Action<Document>? persistAcceptedBundle = null,
        AcceptedCheckpointOutcome? outcome = null,
        Action<Action>? acceptCurrent = null,
        CancellationToken cancellationToken = default,
        ReconnectRequest? recovery = null,
        ProjectBindingData? recoveryBinding = null)
    {
        // Arguments and the write guard are checked before any transaction exists, so a failure
        // here leaves nothing to roll back.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(model);
        RevitDocumentWriteGuard.Demand(document);
        // Require the complete set of identities up front; one invalid item
        // blocks the whole snapshot.
        ElementBindingIdentity.ValidateSnapshot(model);

        // The same key drives the coordinator, the imported observations, the baseline stamps and
        // the in-memory reverse-read baseline.
        var documentKey = RevitDocumentKeys.KeyFor(document, _log)
            ?? throw new InvalidOperationException(
                "Cannot identify the document being imported.");

        // One preservation instance is shared by every staged step and by the scope checks. The
        // observations enlisted into it build the single Contract that the effect audit validates
        // before publication.
        var preservation = new RevitNativePreservation(document, false);
        // The audit is disposed when PreBind returns, on success or failure.
        using var effectAudit = new RevitNativeEffectAudit(document);
        // One operation commit covers identity carriers, source assemblies,
        // binding records and the checkpoint: a failure must leave no entity
        // that a later file import could match by a partially written identity.
        var adoption = RevitDocumentWriteGuard.NewTransactionGroup(
            document,
            FennoRaTransactionName.For(
                TransactionOp.ImportAdoption,
                "Adopt imported native bindings"));
        // The outer finally disposes the group in every case, including when it fails to start.
        try
        {
            // A group that does not start throws here, before the operation commit watch exists.
            if (adoption.Start() != TransactionStatus.Started)
                throw new InvalidOperationException(
                    "Cannot start the native import adoption scope.");
            // The watch ties the operation commit to the group; it is closed either by
            // RevitOperationCommit.Complete inside Publish or by RollBack in the catch.
            using (RevitOperationCommit.Watch(document, adoption))
            {
                try
                {
                    // Recovery needs a stored binding for the same project id as the snapshot; a
                    // missing or mismatched one throws, and the catch turns that into a rollback
                    // and a refused adoption.
                    if (recovery is not null)
                    {
                        if (recoveryBinding is null || recoveryBinding.ProjectId != model.ProjectId)
                            throw new InvalidOperationException(
                                "The fresh import has no matching project connection.");
                        RevitStoredProjectRecovery.PrepareAdoption(
                            document, recovery, recoveryBinding, preservation);
                    }
                    // The identity is set before any work and again in the finally, so the
                    // coordinator ends up with the document's binding as it stands after either
                    // outcome.
                    _coordinator.SetActiveDocumentIdentity(
                        documentKey,
                        ProjectBinding.ReadDocumentBinding(document));

                    // The acceptance of this import's operation; the adoption is
                    // published through it once everything below is recorded.
                    var acceptSource = _coordinator.CaptureImportAcceptance(
                        model, documentKey, cancellationToken);

                    // Commands keyed by source name; ImportAdoptionPlan.SourceFor uses them to
                    // find each entity's command and any refusal attached to it.
                    var commands = ForwardTranslator.CommandsBySourceName(model);
                    // Filled only for sources with a command; Add throws on a repeated entity
                    // name, which aborts the whole adoption.
                    var commandsByName = new Dictionary<string, IElementCommand>(StringComparer.Ordinal);

                    // The one adoption plan: a command without a native
                    // id is accounted for rather than silently dropped.
                    var candidates = new List<ImportAdoptionCandidate>();
                    // An id the export map already names belongs to that entry;
                    // a GlobalId that resolves to the same id through the index
                    // adopts nothing, so one element never gets two feed identities.
                    var claimedIds = exportedElementIds is not null
                        ? new HashSet<long>(exportedElementIds.Values)
                        : [];
                    // Caches the scope refusal per element id and metadata profile. When two
                    // entities resolve to the same element with the same profile,
                    // AdoptionScopeRefusal runs once and the second entity reuses its result.
                    var inSchedule = new Dictionary<(long Id, bool ReceivesMetadata), string?>();
                    // Entities with a blank name, no IFC GlobalId or no source are skipped
                    // silently; every other entity becomes a candidate even when it cannot be
                    // owned.
                    foreach (var entity in model.Entities)
                    {
                        if (string.IsNullOrWhiteSpace(entity.Name)) continue;
                        var ifcGlobalId = ForwardTranslator.TryGetIfcGlobalId(entity);
                        if (ifcGlobalId is null) continue;
                        var source = ImportAdoptionPlan.SourceFor(entity, commands);
                        if (source is null) continue;
                        long? fromMap;
                        // An export map entry is taken as is, without the claimed-id check.
                        // Example: the map gives 42 for G1, and G2 is absent from the map but
                        // resolves to 42 through the index; G2's id is then dropped to null
                        // because 42 is claimed.
                        if (exportedElementIds != null
                            && exportedElementIds.TryGetValue(ifcGlobalId, out var mapped))
                        {
                            fromMap = mapped;
                        }
                        else
                        {
                            fromMap = _index.TryResolve(document, ifcGlobalId);
                            if (fromMap is { } indexedId && claimedIds.Contains(indexedId)) fromMap = null;
                        }
                        // Null when fromMap is null, not positive, names no element, names an
                        // ElementType, or names an element of an incompatible kind.
                        var compatible = CompatibleElementId(document, fromMap, entity);
                        // A tag-map id counts only when it names a compatible element.
                        var compatibleTag = tagMap != null
                                        && tagMap.TryGetValue(ifcGlobalId, out var tagged)
                            ? CompatibleElementId(document, tagged, entity)
                            : null;
                        // A refusal from the source wins; the scope check runs only when there is
                        // none and the resolved element exists.
                        string? refusal = source.Refusal;
                        // The fallback to the raw fromMap id means scope refusals are also
                        // computed for an element that exists but failed the compatibility check.
                        var resolved = compatible ?? fromMap;
                        if (refusal is null && resolved is { } resolvedId
                            && document.GetElement(new ElementId(resolvedId)) is not null)
                        {
                            // True only for walls carrying an assembly source; such elements are
                            // observed with the extra built-in parameter, so they form a separate
                            // cache entry.
                            var writesMetadataParameters =
                                source.Command is CreateWallCommand { AssemblySource: not null };
                            var profileKey = (resolvedId, writesMetadataParameters);
                            // A cached entry overwrites refusal with the stored value, which may
                            // be null when the earlier check passed.
                            if (!inSchedule.TryGetValue(profileKey, out refusal))
                            {
                                refusal = AdoptionScopeRefusal(
                                    document, resolvedId, preservation, writesMetadataParameters);
                                inSchedule.Add(profileKey, refusal);
                            }
                        }
                        // The last argument is true only when the compatible element exists and is
                        // being monitored; an incompatible id always yields false.
                        candidates.Add(new ImportAdoptionCandidate(
                            entity.Name, ifcGlobalId, compatible, compatibleTag,
                            refusal,
                            compatible is { } ownerId
                            && document.GetElement(new ElementId(ownerId)) is { } owner
                            && RevitMonitoredElements.IsMonitoring(owner)));
                        if (source.Command is not null)
                            commandsByName.Add(entity.Name, source.Command);
                    }
                    // Each decision carries its candidate, the element id it adopts or null, and a
                    // reason; the steps below read only these fields.
                    var plan = ImportAdoptionPlan.Build(candidates);
                    // Before anything is written, every candidate's GlobalId is marked as not
                    // accepted. Publish later replaces this with the observations of the unowned
                    // entities only.
                    _coordinator.SetImportedObservations(
                        documentKey,
                        plan.ToDictionary(
                            decision => decision.Candidate.IfcGlobalId,
                            _ => "The imported native bindings have not been accepted.",
                            StringComparer.Ordinal));

                    // The adopted elements are observed for identity carriers and for baseline
                    // stamps in the stages below.
                    var adopted = plan
                        .Where(decision => decision.ElementId is not null)
                        .Select(decision => document.GetElement(
                            new ElementId(decision.ElementId!.Value)))
                        .ToArray();

                    // Each native write is staged as one step of the multi-step
                    // operation commit so none can strand or interleave with the
                    // rest of the work.
                    bool Stage(string name, Action write) => preservation.Execute(
                        FennoRaTransactionName.For(TransactionOp.ImportAdoption, name),
                        () =>
                        {
                            write();
                            return true;
                        },
                        landed => landed,
                        reason => throw new InvalidOperationException(reason));

                    // Identity carriers are written first, because every later record refers to
                    // the adopted elements by their GlobalId.
                    Stage("Accept imported identities", () =>
                    {
                        // The identity carriers' prior state is observed before the
                        // write, and enlisted once the write is confirmed.
                        var carrierObservation = preservation.CaptureMetadataObservation(
                            adopted,
                            new HashSet<Guid> { FennoRaElementIdentity.SchemaGuid });
                        using var identityTransaction = RevitDocumentWriteGuard.NewTransaction(
                            document,
                            FennoRaTransactionName.For(
                                TransactionOp.ImportAdoption,
                                "Record imported identity carriers"));
                        // A transaction that fails to start throws, and Stage passes the exception
                        // on to the catch.
                        if (identityTransaction.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException(
                                "The imported identity transaction did not start.");
                        // A node whose element already carries another identity is an
                        // input error.
                        foreach (var decision in plan)
                        {
                            // Decisions without an element id write no carrier.
                            if (decision.ElementId is not { } id) continue;
                            var element = document.GetElement(new ElementId(id));
                            var existing = FennoRaElementIdentity.Read(element);
                            // An element already carrying the same GlobalId passes and is written
                            // again; only a different GlobalId is refused.
                            if (existing is not null && existing != decision.Candidate.IfcGlobalId)
                                throw new InvalidOperationException(
                                    "The import conflicts with an existing native identity carrier.");
                            FennoRaElementIdentity.Write(element, decision.Candidate.IfcGlobalId);
                        }
                        // A rolled-back commit throws with the rollback description instead of
                        // being treated as success.
                        var identityStatus = identityTransaction.Commit();
                        if (identityStatus != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "The imported native identities were not recorded: " +
                                    RevitCreatorSupport.DescribeRollback(
                                        identityTransaction, identityStatus));
                        // Every carrier is read back after the commit, so a value changed or
                        // dropped during commit stops the adoption.
                        if (plan.Any(decision => decision.ElementId is { } id &&
                            FennoRaElementIdentity.Read(
                                document.GetElement(new ElementId(id))) !=
                                decision.Candidate.IfcGlobalId))
                            throw new InvalidOperationException(
                                "The imported native identities were not confirmed.");
                        preservation.Enlist(carrierObservation);
                    });

                    // A wall with a source assembly has its source layers stamped
                    // on the adopted element.
                    var assemblies = plan
                        .Where(decision => decision.ElementId is not null)
                        .Select(decision => (
                            Decision: decision,
                            Command: commandsByName.GetValueOrDefault(decision.Candidate.SourceName)))
                        .Where(pair => pair.Command is CreateWallCommand { AssemblySource: not null })
                        .Select(pair => (
                            Element: document.GetElement(
                                new ElementId(pair.Decision.ElementId!.Value)),
                            Spec: ((CreateWallCommand)pair.Command!).AssemblySource!))
                        .ToArray();
                    // When no adopted wall has an assembly source, both stages are skipped.
                    if (assemblies.Length > 0)
                    {
                        // Stage owns its write's transaction and throws with the real
                        // cause when the native change is refused.
                        Stage("Bind imported source metadata",
                            () => RevitIfcPsetParameters.EnsureBoundBeforeWriting(document, _log, null!));
                        Stage("Record imported source assemblies", () =>
                        {
                            RecordSourceAssemblies(document, preservation, assemblies);
                        });
                    }

                    // The records and baselines describe the binding state minted in
                    // the steps above.
                    var records = plan
                        .Select(decision =>
                        {
                            var globalId = decision.Candidate.IfcGlobalId;
                            string? uniqueId = decision.ElementId is { } id
                                ? document.GetElement(new ElementId(id)).UniqueId
                                : null;
                            return new ImportedRevitElement(globalId, uniqueId, decision.Reason);
                        })
                        .ToArray();
                    // Entities without native ownership stay preserved with their
                    // recorded reason.
                    var observations = plan
                        .Where(decision => decision.ElementId is null)
                        .ToDictionary(
                            decision => decision.Candidate.IfcGlobalId,
                            decision => decision.Reason,
                            StringComparer.Ordinal);
                    // Keyed by source name. The commandsByName indexer throws if an adopted
                    // decision has no command, and the fingerprint marks the command state the
                    // adoption accepted.
                    var baselines = plan
                        .Where(decision => decision.ElementId is not null)
                        .ToDictionary(
                            decision => decision.Candidate.SourceName,
                            decision => new AppliedBaselineRecord(
                                decision.ElementId!.Value,
                                CommandFingerprint.Compute(commandsByName[decision.Candidate.SourceName]),
                                Refused: null,
                                Adopted: true,
                                Held: null),
                            StringComparer.Ordinal);
                    // Stamps are computed before the saving stage, so they can be stored together
                    // with the records and baselines.
                    var stamps = ReadImportedBaselines(
                        document, documentKey, plan, commandsByName);
                    Stage("Accept imported bindings", () =>
                    {
                        // Both observations are captured before Save, so the project information
                        // schemas and the element stamps are observed in their prior state.
                        var pendingObservation = preservation.CaptureMetadataObservation(
                            new[] { document.ProjectInformation },
                            new HashSet<Guid>
                            {
                                RevitImportBindings.SchemaGuid,
                                AppliedBaselineStorage.SchemaGuid
                            });
                        var stampObservation = preservation.CaptureMetadataObservation(
                            adopted,
                            new HashSet<Guid>
                            {
                                FennoRaReverseReadBaselineStamp.SchemaGuid
                            });
                        // Records, baselines and stamps are saved in one call and then read back.
                        RevitImportBindings.Save(
                            document, records, baselines, stamps);
                        var storedRecords = RevitImportBindings.Read(document);
                        var storedBaselines = AppliedBaselineStorage.Read(
                            document,
                            warning => throw new InvalidOperationException(warning));
                        // Records are compared through their JSON form and baselines through their
                        // codec form; any difference after commit throws.
                        if (System.Text.Json.JsonSerializer.Serialize(storedRecords) !=
                                System.Text.Json.JsonSerializer.Serialize(records) ||
                            AppliedBaselineCodec.Serialize(storedBaselines) !=
                                AppliedBaselineCodec.Serialize(baselines))
                            throw new InvalidOperationException(
                                "The imported binding records changed during commit.");
                        preservation.Enlist(pendingObservation);
                        preservation.Enlist(stampObservation);
                    });

                    // The accepted exchange version is stored in the SAME operation
                    // commit as the bindings it accepts, so a file import
                    // followed by sync resumption does not replay that version's
                    // changes to Revit.
                    var outcomeId = Guid.NewGuid().ToString("N");
                    // A caller-supplied outcome is kept; otherwise one is built from the new id,
                    // the snapshot's operation id, a hash of the serialized snapshot and its base
                    // hash.
                    outcome ??= new AcceptedCheckpointOutcome(
                        outcomeId,
                        model.OperationId ?? outcomeId,
                        AcceptedCheckpoint.SourceHash(System.Text.Json.JsonSerializer.Serialize(model)),
                        model.BaseHash);
                    // Unique ids of the adopted elements, keyed by source name like the baselines,
                    // feed the checkpoint capture.
                    var adoptedUniqueIds = plan
                        .Where(decision => decision.ElementId is not null)
                        .ToDictionary(
                            decision => decision.Candidate.SourceName,
                            decision => document.GetElement(
                                new ElementId(decision.ElementId!.Value)).UniqueId,
                            StringComparer.Ordinal);

                    // The checkpoint is captured from the baselines just saved and from fields
                    // read through the field reader.
                    var accepted = RevitAcceptedCheckpointCoordinator.CaptureAdoptedBindings(
                        document,
                        model,
                        baselines,
                        adoptedUniqueIds,
                        _fieldReader,
                        outcome);
                    Stage("Accept imported checkpoint", () =>
                    {
                        // The observation is taken before the bundle callback and the transaction
                        // run, so it covers whatever either writes to those schemas.
                        var storageObservation = preservation.CaptureMetadataObservation(
                            new[] { document.ProjectInformation },
                            AcceptedCheckpointStorage.SchemaGuids);
                        // The optional bundle writer runs inside this stage, ahead of the
                        // checkpoint transaction.
                        persistAcceptedBundle?.Invoke(document);
                        using var transaction = RevitDocumentWriteGuard.NewTransaction(
                            document,
                            FennoRaTransactionName.For(
                                TransactionOp.ImportAdoption,
                                "Record imported checkpoint"));
                        if (transaction.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException(
                                "The import checkpoint transaction did not start.");
                        AcceptedCheckpointStorage.Write(document, accepted);
                        var status = transaction.Commit();
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "The import checkpoint transaction did not commit: " +
                                    RevitCreatorSupport.DescribeRollback(transaction, status));
                        // The stored checkpoint is compared through its JSON form, and a missing
                        // one also counts as changed.
                        if (AcceptedCheckpointStorage.Read(document)?.ToJson() !=
                            accepted.ToJson())
                            throw new InvalidOperationException(
                                "The imported checkpoint changed during commit.");
                        preservation.Enlist(storageObservation);
                    });

                    // The audit runs once, before publication; a null refusal means it validated,
                    // and Publish hands the result to Complete.
                    var auditRefusal = effectAudit.Validate(
                        [preservation.Contract], out var auditDetail)
                        ? null
                        : auditDetail;

                    // Publication completes the operation commit and binds the
                    // adopted elements; it runs only through the acceptance of
                    // exactly this operation.
                    var published = false;
                    void Publish()
                    {
                        // Complete receives the audit result as its refusal; if it throws, the
                        // catch decides from the group's status whether rollback is still
                        // possible.
                        RevitOperationCommit.Complete(
                            document,
                            adoption,
                            () => { },
                            () => auditRefusal,
                            null);

                        // Replaces the earlier all-candidates marking with the unowned entities
                        // only, so adopted GlobalIds are no longer reported as unaccepted.
                        _coordinator.SetImportedObservations(documentKey, observations);

                        var bound = 0;
                        foreach (var decision in plan)
                        {
                            if (decision.ElementId is not { } id)
                            {
                                // Unowned entities are logged with their reason and are neither
                                // pre-bound nor entered in the ledger.
                                _log.Warning("[prebind] preserving {Name} without native ownership: {Reason}",
                                    decision.Candidate.SourceName, decision.Reason);
                                continue;
                            }
                            var sourceName = decision.Candidate.SourceName;
                            // Only a patched wall-hosted covering receives an obligation; the
                            // coordinator gets null for every other command.
                            var nativeWallObligation =
                                commandsByName[sourceName] is CreateWallHostedCoveringCommand
                                    { Patch: not null }
                                ? "The native source assembly is preserved. Its semantic " +
                                  "metadata needs a qualified adoption contract before " +
                                  "automated changes."
                                : null;
                            _coordinator.PreBind(
                                sourceName, id, commandsByName[sourceName],
                                document.GetElement(new ElementId(id)).UniqueId,
                                nativeWallObligation);
                            // Recording in the real ledger here is what lets IdentityForElement
                            // resolve each stamp's element below.
                            _ledger.RecordCreated(id, ElementBindingIdentity.From(sourceName, decision.Candidate.IfcGlobalId));
                            bound++;
                        }
                        // The checkpoint above stored these same stamps, so the
                        // durable record and the in-memory baseline cannot diverge.
                        foreach (var stamp in stamps)
                        {
                            // Every stamp's element was recorded in the loop above, because stamps
                            // come only from adopted decisions.
                            var identity = _ledger.IdentityForElement(stamp.ElementId);
                            _readBaseline.LoadPersisted(
                                documentKey,
                                stamp.ElementId,
                                [identity.ServerKey],
                                stamp.Stamp,
                                false,
                                false);
                        }
                        _log.Information("[prebind] adopted {Bound} imported entities; preserved {Observed} without native ownership",
                            bound, observations.Count);
                        published = true;
                    }

                    // A supplied acceptCurrent wraps the acceptance; it must eventually invoke the
                    // inner action, or published stays false.
                    if (acceptCurrent is null)
                        acceptSource(Publish);
                    else
                        acceptCurrent(() => acceptSource(Publish));
                    if (!published)
                        throw new InvalidOperationException(
                            "The import acceptance callback did not accept the operation.");
                }
                catch (Exception failure)
                {
                    // A committed group means Complete already assembled the native changes, so
                    // they can no longer be rolled back. The document is marked as holding
                    // uncertain evidence, and the original failure is kept as the inner exception.
                    if (adoption.GetStatus() == TransactionStatus.Committed)
                    {
                        // The native import committed and the local publication
                        // then failed: the document kept native bindings the ledger
                        // and storage do not connect. Refuse to certify the document
                        // rather than pretend the rollback succeeded.
                        RevitDocumentWriteGuard.RefuseUncertainEvidence(document);
                        throw new InvalidOperationException(
                            "The native import committed but its local publication was not " +
                            "confirmed. Lanlafen AI changes remain on hold.",
                            failure);
                    }

                    // Before the group commits, every staged change is rolled back and the failure
                    // is rethrown as a refused adoption.
                    RevitOperationCommit.RollBack(document, adoption);
                    throw new RevitImportAdoptionRefusedException(failure);
                }
                finally
                {
                    // Runs on success and failure, so the coordinator's identity is refreshed from
                    // the document after any recovery or rollback.
                    _coordinator.SetActiveDocumentIdentity(
                        documentKey,
                        ProjectBinding.ReadDocumentBinding(document));
                }
            }
        }
        finally
        {
            // The group is disposed after the watch has closed.
            adoption.Dispose();
        }
    }

    /// <summary>
    /// Stamps each adopted wall with its source layers in one transaction, then confirms every
    /// stamp with Matches before enlisting the observation taken beforehand. Any failure throws,
    /// and the calling stage passes it on to PreBind's rollback.
    /// </summary>
    internal static void RecordSourceAssemblies(
        Document document,
        RevitNativePreservation preservation,
        IReadOnlyList<(Element Element, SourceWallAssemblySpec Spec)> assemblies)
    {
        // Collects the GUIDs of integration parameters whose names are source metadata parameters,
        // across all the walls. Together with the built-in parameter, these bound what the
        // observation covers; no schema GUIDs are included.
        var metadataParameterIds = assemblies
            .SelectMany(assembly => assembly.Element.Parameters.Cast<Parameter>())
            .Where(parameter => RevitIfcPsetParameters.IsIntegrationParameter(parameter) &&
                SourceWallAssemblySpec.IsMetadataParameter(parameter.Definition.Name))
            .Select(parameter => parameter.GUID)
            .ToHashSet();
        // Captured before the transaction, so it records the parameters' prior values.
        var observation = preservation.CaptureMetadataObservation(
            assemblies.Select(assembly => assembly.Element),
            new HashSet<Guid>(),
            metadataParameterIds,
            new HashSet<long>
            {
                SourceAssemblyBuiltInParameterId
            });

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            document,
            FennoRaTransactionName.For(
                TransactionOp.ImportAdoption,
                "Record imported source assemblies"));
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException(
                "The imported source assembly transaction did not start.");
        // Each wall is stamped with the same instance and IFC class labels that Matches checks
        // after commit.
        foreach (var (element, spec) in assemblies)
        {
            RevitSourceWallAssembly.Stamp(
                element,
                spec,
                "WallInstance",
                "IfcWall");
        }
        var status = transaction.Commit();
        // A rolled-back commit throws with its rollback description.
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException(
                "The imported source assemblies were not recorded: " +
                RevitCreatorSupport.DescribeRollback(transaction, status));
        // One wall whose stamp does not match after commit fails the whole step.
        if (assemblies.Any(assembly =>
            !RevitSourceWallAssembly.Matches(assembly.Element, assembly.Spec, "WallInstance")))
            throw new InvalidOperationException(
                "The imported source assemblies were not confirmed.");
        // The observation is enlisted only after every stamp is confirmed.
        preservation.Enlist(observation);
    }

    /// <summary>
    /// Read every adopted element once and turn its changes into a writable
    /// reverse-read baseline stamp. A throwaway ledger holds the
    /// planned bindings, so the stamps can travel with the checkpoint in one
    /// operation commit before the real ledger records anything.
    /// </summary>
    private IReadOnlyList<ReverseReadStampWrite> ReadImportedBaselines(
        Autodesk.Revit.DB.Document document,
        string documentKey,
        IReadOnlyList<ImportAdoptionDecision> plan,
        IReadOnlyDictionary<string, IElementCommand> commands)
    {
        // Mirrors only the planned bindings; the real ledger stays untouched until Publish.
        var ledger = new BindingLedger();
        foreach (var decision in plan)
        {
            if (decision.ElementId is not { } id) continue;
            ledger.RecordCreated(
                id,
                ElementBindingIdentity.From(
                    decision.Candidate.SourceName,
                    decision.Candidate.IfcGlobalId));
        }
        // The reader is bound to this document, the throwaway ledger and the commands, so reads
        // resolve identities from the plan.
        var reader = _fieldReader.ForImportedBindings(document, ledger, commands);
        var baseline = new ReverseReadBaseline();
        // The fresh baseline is marked drained for this key before any element is recorded into
        // it.
        baseline.HumanChangesDrained(documentKey);
        foreach (var decision in plan)
        {
            if (decision.ElementId is not { } id) continue;
            // Only adopted elements are read, so stamps exist only for decisions with an element
            // id.
            baseline.Record(documentKey, id, reader.ReadChanges(id));
        }
        // Each recorded element yields a pending stamp write, and PreBind saves them with the
        // binding records.
        return baseline.PendingStampWrites(documentKey).ToArray();
    }

    /// <summary>
    /// Returns null when the element may be owned, otherwise the reason it stays preserved without
    /// ownership. Checks run in order: group, design option or nested family; curtain component;
    /// metadata profile; trial observation. Example: a mullion inside a group gets the group
    /// reason. The caller has already confirmed the element exists.
    /// </summary>
    private static string? AdoptionScopeRefusal(
        Document document,
        long id,
        RevitNativePreservation preservation,
        bool writesParameters)
    {
        var element = document.GetElement(new ElementId(id));
        if (element.GroupId != ElementId.InvalidElementId ||
            element.DesignOption is not null ||
            element is FamilyInstance { SuperComponent: not null })
        {
            return "The native element belongs to a group, design option or " +
                "nested family; its containing scope is preserved without " +
                "automated ownership.";
        }
        // Panels, mullions, grid lines and family instances hosted on a wall with a curtain grid
        // are all refused.
        if (element is Panel or Mullion or CurtainGridLine ||
            element is FamilyInstance { Host: Wall { CurtainGrid: not null } })
        {
            return "A curtain system component is preserved with its native host, " +
                "without independent automated ownership.";
        }
        // An element without a metadata profile is refused before any observation is attempted.
        if (!RevitNativePreservation.HasElementMetadataProfile(element))
            return "The native element has no qualified metadata preservation " +
                "profile; it is preserved without automated ownership.";
        try
        {
            // Only checks that the element's metadata can be observed; the
            // observation itself is taken again by the adoption step.
            preservation.CaptureMetadataObservation(
                new[] { element },
                new HashSet<Guid>(),
                null,
                writesParameters
                    ? new HashSet<long> { SourceAssemblyBuiltInParameterId }
                    : null);
            return null;
        }
        catch (InvalidOperationException failure)
        {
            return "Native metadata preservation cannot be qualified: " +
                failure.Message + " The element is preserved without automated ownership.";
        }
    }

    /// <summary>
    /// An id adopts only when it names an element that could hold the entity's
    /// identity and geometry. A stale id from a reopened document (ids are not
    /// stable across sessions) or a snapshot recorded for an element of another
    /// kind would otherwise bind the import to whatever happens to own that number.
    /// </summary>
    internal static long? CompatibleElementId(
        Document document, long? id, WireEntity entity)
    {
        // A null, zero or negative id yields no element; for example an id of 0 returns null
        // without a lookup.
        var element = id is > 0
            ? document.GetElement(new ElementId(id.Value))
            : null;
        // Element types are never adopted, whatever the entity kind.
        if (element is null or ElementType) return null;
        bool compatible;
        // The decision uses the entity's wire type; the parsed command narrows the placeholder and
        // covering cases.
        switch (entity.Type)
        {
            case "OpeningElement":
                // An imported opening is adopted by its native class.
                compatible = element is Opening;
                break;
            case "FamilyInstance":
                // A format-3 placeholder is owned only as a Generic Model
                // DirectShape; any other family instance stays incompatible.
                compatible = ForwardTranslator.TryParse(entity) is CreateImportPlaceholderCommand &&
                    element is DirectShape &&
                    element.Category is { } placeholderCategory &&
                    placeholderCategory.BuiltInCategory == BuiltInCategory.OST_GenericModel;
                break;
            case "CoveringInstance":
                // Patched wall-hosted coverings are tried first, then floor commands with a
                // covering frame.
                if (ForwardTranslator.TryParse(entity) is CreateWallHostedCoveringCommand
                    { Patch: not null })
                {
                    // A native Wall preserves a patched source layer without a
                    // parametric or form edit.
                    compatible = element is Wall;
                }
                else if (ForwardTranslator.TryParse(entity) is CreateFloorCommand
                         { CoveringFrame: not null })
                {
                    compatible = RevitFlooringCovering.IsFlooring(element);
                }
                else
                {
                    // Remaining coverings need a Generic Model element and a wall-hosted covering
                    // command; any other command is incompatible.
                    compatible = element.Category is { } coveringCategory &&
                        coveringCategory.BuiltInCategory == BuiltInCategory.OST_GenericModel &&
                        ForwardTranslator.TryParse(entity) is CreateWallHostedCoveringCommand;
                }
                break;
            default:
                // The export path's own ownership check: kind
                // identity, not equality to the current command. A native of a
                // foreign category still refuses.
                compatible = ReconcileCoverage.Coverage.TryGetValue(entity.Type, out var coverage) &&
                    coverage.ReboundKind is { } reboundKind &&
                    element.Category is { } ownedCategory &&
                    RevitOwnedCategories.ForReboundKind(reboundKind).Contains(
                        ownedCategory.BuiltInCategory);
                break;
        }
        // The caller's id is returned unchanged when compatible, so the result is either that id
        // or null.
        return compatible ? id : null;
    }
}
