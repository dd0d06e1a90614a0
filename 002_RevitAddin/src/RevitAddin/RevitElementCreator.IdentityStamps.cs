using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Forward-apply side of the Wire (design.md §15.2): executes the
/// idempotent create/update/delete command set against the active model
/// document and keeps the identity stamps of the elements it writes.
/// </summary>
public sealed partial class RevitElementCreator : IElementCreator, IWallRunReach, IIdentityStampRepairHost
{
    private DeleteOutcome EmptyCurtainCell(Document doc, FamilyInstance door, string sourceName)
    {
        // The curtain host is observed before the cell takes its panel back,
        // so a change to its protected state is reported.
        var host = door.Host as Wall;
        // Only a wall with a curtain grid is observed; any other host gives no observation.
        var hostObservation = host?.CurtainGrid is not null
            ? _preservation!.CaptureHost(host, null,
                reason => _log.Warning("forward apply: delete of curtain door {Name} changed its host's protected state: {Reason}", sourceName, reason), besideItsInserts: true)
            : null;
        // CaptureCellSwap hands back an action instead of registering at once. It is held until
        // the cell has committed its panel.
        var release = _preservation!.CaptureCellSwap(door, reason => _log.Warning("forward apply: curtain door {Name} preservation refused: {Reason}", sourceName, reason),
            RevitElementIdentityStamp.IdentityRelease(door));
        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Delete, "Element", sourceName));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        if (!RevitOpeningCreator.TryEmptyCurtainCell(doc, door, _log)
            || transaction.Commit() != TransactionStatus.Committed)
        {
            _log.Warning("forward apply: delete of curtain door {Id} ({Name}) refused: its cell did not take its panel back", door.Id.Value, sourceName);
            return DeleteOutcome.Failed;
        }
        // Revit has now committed the cell's panel. Register the swap only
        // then; a refusal must leave no transaction edit behind.
        release();
        if (hostObservation is not null) _preservation.Enlist(hostObservation);
        _log.Information("forward apply: curtain door {Id} ({Name}) removed; its cell holds the panel it held before again", door.Id.Value, sourceName);
        return DeleteOutcome.AppliedInPlace;
    }

    /// <summary>
    /// With no preservation the result is a no-op, so callers can always invoke it.
    /// </summary>
    private Action AuthorizeCellSwap(FamilyInstance panel)
    {
        var preservation = _preservation;
        return preservation is null ? () => { }
            : preservation.CaptureCellSwap(panel, reason => _log.Warning("forward apply: curtain cell {Id} preservation refused: {Reason}", panel.Id.Value, reason), null);
    }

    /// <summary>
    /// This carries pending stair-run children between updates; UpdateOwnedRun reads from it and
    /// StampOwnedRun settles it.
    /// </summary>
    public IdentityStampRepairs IdentityRepairs { get; }

    /// <summary>
    /// Builds the stair, then stamps each native run with its exact source
    /// once Revit reports it created. The creator correlates the runs
    /// returned by Revit with the authored flight identities of the command.
    /// </summary>
    private long? CreateStairWithIdentities(CreateStairCommand command)
    {
        var identities = command.UniqueFlightIdentities();
        // The map is stored before the stair is built because stamping each run goes through
        // IsCurrentOwnedRun, which looks up this stair's flights by source name while the creation
        // callbacks are still running.
        _stairIdentities[command.SourceName] = identities;
        bool creationQualified = false;
        return _stairs.CreateStair(command, (parentId, runId, identity) =>
        {
            // A flight name that is missing from the map, or that maps to a different identity, is
            // refused rather than stamped.
            if (!identities.TryGetValue(identity.Binding.SourceName, out var current) || current != identity)
            {
                RefuseStairIdentity(command.SourceName, identity.Binding.SourceName, "the authored flight identity is ambiguous within its stair");
                return;
            }

            // The stair is recorded as created once, on the first accepted run, even though the
            // callback runs once per run. Refused runs never record it.
            if (!creationQualified)
            {
                // The committed creation event is the first point at which Revit
                // has reported the parent as created in this operation.
                _preservation?.RecordCreated(parentId);
                creationQualified = true;
            }

            // This is null when the run is missing or reading it throws, and that refuses the
            // stamp.
            var live = ReadIdentityStamp(runId);
            string? parentUniqueId = TryGetUniqueId(parentId);
            if (live is null || parentUniqueId is null)
            {
                RefuseStairIdentity(command.SourceName, identity.Binding.SourceName,
                    "the committed native run or its stair could not be identified");
                return;
            }
            StampOwnedRun(new IdentityStampTarget(identity.Binding, identity.DslTypeName, live.DocumentKey,
                runId, live.UniqueId, live.Values)
            {
                Owner = new IdentityStampOwner(command.SourceName, parentId, parentUniqueId, command.Kind),
                Uid = identity.Uid,
            });
        });
    }

    /// <summary>
    /// Identity-only stair updates do not change Revit's builder dimensions, so
    /// the measured creator must not rebuild/retype the staircase. Structural
    /// changes continue to use delete + create; this path keeps the stable
    /// Revit element while applying the ordinary identity parameter repair.
    /// </summary>
    private UpdateResult UpdateStairIdentities(long elementId, CreateStairCommand target, CreateStairCommand prior)
    {
        // An identical command returns Unchanged without reading the document.
        if (target.Equals(prior))
            return UpdateOutcome.Unchanged;

        Element? existing = _activeDocument?.GetElement(new ElementId(elementId));
        if (existing is not Stairs stair)
            return UpdateOutcome.Failed;

        // Keep the current measured bindings so the same Revit run (and its
        // native name) can be matched and re-stamped if the next update changes
        // identity again. The new bindings are both the creator's correlation
        // universe and the retained bindings after a successful repair.
        var identities = target.UniqueFlightIdentities();
        // The prior map is used only to check that the previously written identity was unique.
        var prior_identities = prior.UniqueFlightIdentities();
        _stairIdentities[target.SourceName] = identities;
        // Only runs whose stamped source name is non-empty and unique within the stair are
        // indexed. For runs stamped A, A and B, only B maps, so a name carried by two runs matches
        // no run.
        var runsBySource = stair.GetStairsRuns()
            .Select(id => stair.Document.GetElement(id)).OfType<StairsRun>()
            .Select(run => new { run, name = RevitElementIdentityStamp.ReadSourceName(run) ?? string.Empty })
            .Where(value => value.name.Length > 0)
            .GroupBy(value => value.name, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().run, StringComparer.Ordinal);
        var owner = new IdentityStampOwner(target.SourceName, elementId, stair.UniqueId, target.Kind);

        bool stale = false;
        // Flights are paired by position between target and prior. A refused or failed flight
        // marks the result Stale, but the remaining flights are still written.
        for (int index = 0; index < target.Flights.Count; ++index)
        {
            var wanted = target.Flights[index].Identity;
            var written = prior.Flights[index].Identity;
            // This also skips flights whose identity is null on both sides.
            if (wanted == written) continue;
            if (wanted is null || written is null || !identities.ContainsKey(wanted.Binding.SourceName) || !prior_identities.ContainsKey(written.Binding.SourceName))
            {
                RefuseStairIdentity(target.SourceName, wanted?.Binding.SourceName ?? written?.Binding.SourceName ?? "flight",
                    "the previous or requested flight identity is missing or ambiguous");
                stale = true;
                continue;
            }
            // One flight's failure sets Stale, and later successes never clear it.
            stale |= !UpdateOwnedRun(owner, wanted, written, runsBySource);
        }
        return stale ? UpdateOutcome.Failed : UpdateOutcome.Applied;
    }

    /// <summary>Updates one formerly identified run while preserving absent/colliding state explicitly.</summary>
    private bool UpdateOwnedRun(IdentityStampOwner owner, StairFlightIdentity wanted, StairFlightIdentity written,
        IReadOnlyDictionary<string, StairsRun> runs)
    {
        // The pending child is looked up under the old flight name first, then under the new one.
        var pending = IdentityRepairs.PendingChildTarget(owner.SourceName, written.Binding.SourceName)
            ?? IdentityRepairs.PendingChildTarget(owner.SourceName, wanted.Binding.SourceName);
        // The run is looked up by its old name first, since it still carries that name until the
        // write lands. The new name is the fallback for a run whose earlier write already landed.
        var run = runs.GetValueOrDefault(written.Binding.SourceName)
            ?? runs.GetValueOrDefault(wanted.Binding.SourceName);
        // A run created earlier in this operation is reused only when its recorded owner matches
        // and its unique id is unchanged. A reused element id alone is not enough.
        if (run is null && pending?.Owner == owner)
        {
            var created = _activeDocument?.GetElement(new ElementId(pending.ElementId)) as StairsRun;
            if (created is not null && created.UniqueId == pending.UniqueId)
                run = created;
        }
        if (run is null)
        {
            // A changed identity with no prior uniquely-stamped run cannot be
            // inferred. Do not write a replacement that could collide with a
            // human or third-party run, and do not invent a new flight.
            RefuseStairIdentity(owner.SourceName, wanted.Binding.SourceName,
                "no unique previously stamped run belongs to this flight; human and unknown runs are preserved");
            return false;
        }
        var live = ReadIdentityStamp(run.Id.Value);
        if (live is null)
        {
            RefuseStairIdentity(owner.SourceName, wanted.Binding.SourceName, "the previously identified run could not be read");
            return false;
        }
        // The pending baseline applies only when the pending record names this exact run in this
        // document. Anything looser could carry another run's baseline onto this one.
        var baseline = pending?.Owner == owner && pending.ElementId == run.Id.Value
            && pending.DocumentKey == live.DocumentKey && pending.UniqueId == live.UniqueId
            ? pending.Baseline
            // Without a pending child for this exact run, the previously
            // written binding is the baseline.
            : new IdentityStampValues(written.Binding.IfcGlobalId, written.Binding.SourceName, written.Uid);
        bool complete = StampOwnedRun(new IdentityStampTarget(wanted.Binding, wanted.DslTypeName, live.DocumentKey, run.Id.Value, live.UniqueId, baseline)
        {
            Owner = owner,
            Uid = wanted.Uid,
        });
        // `StampOwnedRun` completes the new child only once it is exact; a
        // renamed flight's old child is settled here.
        if (written.Binding.SourceName != wanted.Binding.SourceName)
            IdentityRepairs.CompleteChild(owner.SourceName, written.Binding.SourceName);
        // True only when the new identity was written.
        return complete;
    }

    /// <summary>
    /// A failed write is captured as a pending child so a later update can find the run and its
    /// baseline again.
    /// </summary>
    private bool StampOwnedRun(IdentityStampTarget target)
    {
        var stamped = RepairIdentityStamp(target);
        if (stamped.Outcome == IdentityStampOutcome.Written)
        {
            IdentityRepairs.CompleteChild(target.Owner.SourceName, target.SourceName);
            _inapplicableIntents?.ReportClean(target.FindingName, "identity");
            return true;
        }
        IdentityRepairs.CaptureFailedCreation(target, stamped);
        return false;
    }

    private void RefuseStairIdentity(string parent, string child, string reason) =>
        _inapplicableIntents?.Report(new InapplicableIntent(
            FanOutKey.Of(parent, child), "identity", "preserve the authored stair flight identity",
            "the native run identity is unchanged", reason, "high"));

    public LiveIdentityStamp? ReadIdentityStamp(long elementId)
    {
        try
        {
            var document = _activeDocument;
            if (document is null || document.GetElement(new ElementId(elementId)) is not { } element)
                return null;
            return new LiveIdentityStamp(
                RevitDocumentKeys.KeyFor(document, _log), element.UniqueId,
                new IdentityStampValues(RevitIfcExporter.TryGlobalIdFor(element, _log, includeUnstamped: false),
                    RevitElementIdentityStamp.ReadSourceName(element), RevitElementIdentityStamp.ReadUid(element)),
                RevitMonitoredElements.IsMonitoring(element));
        }
        catch (Exception exception)
        {
            // Application can run asynchronously after the transaction that
            // created the element. Leave repair as an explicit needed retry.
            _log.Warning(exception, "forward apply: could not confirm identity for element {Id}", elementId);
            // Returning null makes every caller treat the element as unconfirmed.
            return null;
        }
    }

    public IdentityStampAttempt RepairIdentityStamp(IdentityStampTarget target)
    {
        return WritePreservedIdentity(target);
    }

    /// <summary>
    /// Writes the accepted identity in a preserved step, only when this
    /// operation provably owns the element in the active document. The
    /// identity parameters being written are excluded from the metadata
    /// observation; a confirmed write is reported back with its committed values.
    /// </summary>
    private IdentityStampAttempt WritePreservedIdentity(IdentityStampTarget target)
    {
        IdentityStampValues? committedValues = null;
        // Computed before the step. Both the owner and the element itself must have been added by
        // the current audit. With no owner, the element is checked twice.
        bool createdByThisOperation = IsCreatedByCurrentOperation(target.Owner?.ElementId ?? target.ElementId)
            && IsCreatedByCurrentOperation(target.ElementId);
        var result = this.ExecutePreservedStep(
            FennoRaTransactionName.For(TransactionOp.Create, "Write accepted identity", target.SourceName),
            () =>
            {
                // Only an element created in this operation, or one owned in the
                // active document, may be written; a stamp that no longer matches
                // the target's document and unique id is refused.
                var live = ReadIdentityStamp(target.ElementId);
                var document = _activeDocument;
                // An empty document key or unique id can never prove ownership. For a stair run,
                // ownership is checked on its owning stair.
                bool provenOwner = document is not null && live is not null
                    && !string.IsNullOrEmpty(target.DocumentKey)
                    && live.DocumentKey == target.DocumentKey
                    && !string.IsNullOrEmpty(target.UniqueId)
                    && live.UniqueId == target.UniqueId
                    && IdentityStampRepairs.PreservesHumanIdentity(target, live.Values)
                    && (createdByThisOperation || OwnedInActiveDocument()(target.Owner?.ElementId ?? target.ElementId))
                    && document.GetElement(new ElementId(target.ElementId)) is Element provenanceElement
                    && RevitWorksharing.WriteRefusal(document, provenanceElement) == StampTarget.Writable
                    && (target.Owner is null || IsCurrentOwnedRun(document, target));
                // A refusal reports Absent with no join ids.
                if (!provenOwner)
                    return new IdentityStampAttempt(IdentityStampOutcome.Absent, Array.Empty<long>());
                var element = document!.GetElement(new ElementId(target.ElementId))!;
                // Only the identity parameters this write actually changes are excluded from
                // observation. The source name is excluded only when it is stamped, and the uid
                // only when the target carries one. Any other change to them is still observed.
                var preservedIdentityParameters = element.Parameters.Cast<Parameter>()
                    .Where(parameter => RevitIfcPsetParameters.IsIntegrationParameter(parameter)
                        && (parameter.Definition.Name == "FennoRa_Element_SourceName"
                            && ElementIdentityStamp.StampsSourceName(target.SourceName)
                            || parameter.Definition.Name == "FennoRa_Element_Uid"
                                && target.Uid is not null))
                    .Select(parameter => parameter.GUID).ToHashSet();
                var metadataObservation = Preservation.CaptureMetadataObservation(
                    [element], new HashSet<Guid> { FennoRaElementIdentity.SchemaGuid }, preservedIdentityParameters,
                    new HashSet<long> { -1019000 });
                // A stair run's owning stair is observed too, so its metadata
                // change is accepted together with the run's.
                RevitNativePreservation.Observation? ownerMetadataObservation =
                    target.Owner is { } owner
                    && document.GetElement(new ElementId(owner.ElementId)) is Stairs ownerStair
                        ? Preservation.CaptureMetadataObservation([ownerStair], new HashSet<Guid>(), null, null)
                        : null;
                RevitCreatorSupport.SuppressApplyFailures preservationSuppression =
                    RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
                        OwnedInActiveDocument(), null);
                var stamp = RevitElementIdentityStamp.Stamp(document, target.ElementId, target.Identity, target.Uid, _log, preservationSuppression);
                // A reported write is trusted only when the stamp and the exporter's global id
                // both read back as the target's. Otherwise it becomes Absent.
                if (stamp == IdentityStampOutcome.Written && !IdentityMatches(target, element))
                    stamp = IdentityStampOutcome.Absent;
                if (stamp == IdentityStampOutcome.Written)
                {
                    // When the committed values cannot be read back, the write counts as Absent
                    // and neither metadata observation is accepted.
                    committedValues = ReadIdentityStamp(target.ElementId)?.Values;
                    if (committedValues is null)
                        return new IdentityStampAttempt(IdentityStampOutcome.Absent, Array.Empty<long>());
                    // Metadata changes are accepted only after the write has been confirmed.
                    AcceptNativeObservation(metadataObservation);
                    if (ownerMetadataObservation is not null)
                        AcceptNativeObservation(ownerMetadataObservation);
                }
                // The ids of unowned joined elements met while writing are returned to the caller.
                return new IdentityStampAttempt(stamp, preservationSuppression.LastUnownedJoinElementIds.ToArray());
            }, result => result.Outcome == IdentityStampOutcome.Written,
            _ => new IdentityStampAttempt(IdentityStampOutcome.Absent, Array.Empty<long>()));
        // Confirmation happens only for a written outcome with read-back values, so nothing is
        // confirmed from a step that fell back.
        if (result.Outcome == IdentityStampOutcome.Written && committedValues is not null)
            _confirmIdentityWrite?.Invoke(target.DocumentKey, target.ElementId, target.UniqueId,
                IdentityStampRepairs.AcceptedAfterWrite(target, committedValues));
        return result;
    }

    /// <summary>Whether the Wire's creation ledger owns the element in its active document.</summary>
    private bool IsCreatedByCurrentOperation(long elementId) => _activeDocument is { } document
        && RevitDocumentWriteGuard.CurrentAudit(document)?.WasAdded(elementId) == true;

    /// <summary>
    /// The source name is checked only when it is stamped and its parameter exists, and the uid
    /// only when the target has one and the element carries it. For a stair run (Owner set), the
    /// source name and uid must both read back exactly, with a missing uid read as empty.
    /// </summary>
    private static bool IdentityMatches(IdentityStampTarget target, Element element) =>
        element.UniqueId == target.UniqueId
        && FennoRaElementIdentity.Read(element) == target.Identity.IfcGlobalId
        && RevitIfcExporter.GlobalIdFor(element) == target.Identity.IfcGlobalId
        && (!ElementIdentityStamp.StampsSourceName(target.SourceName)
            || element.LookupParameter("FennoRa_Element_SourceName") is null
            || RevitElementIdentityStamp.ReadSourceName(element) == target.SourceName)
        && (target.Uid is null
            || RevitElementIdentityStamp.UidCarrier(element) is null
            || (RevitElementIdentityStamp.ReadUid(element) ?? string.Empty) == target.Uid)
        && (target.Owner is null
            || RevitElementIdentityStamp.ReadSourceName(element) == target.SourceName
            && (RevitElementIdentityStamp.ReadUid(element) ?? string.Empty) == target.Uid);

    /// <summary>Whether the live native owner still has the exact stair authored flight identity.</summary>
    private bool IsCurrentOwnedRun(Document document, IdentityStampTarget target)
    {
        var owner = target.Owner!;
        if (document.GetElement(new ElementId(target.ElementId)) is not StairsRun run)
            return false;
        var stair = run.GetStairs();
        // The run must still belong to the same stair, by both element id and unique id. Its
        // flight in the last stored map for that stair must also match the binding, uid and type
        // name.
        if (stair is null || stair.Id.Value != owner.ElementId || stair.UniqueId != owner.UniqueId
            || !_stairIdentities.TryGetValue(owner.SourceName, out var flights)
            || !flights.TryGetValue(target.SourceName, out var flight) || flight.Binding != target.Identity
            || flight.Uid != target.Uid || flight.DslTypeName != target.Kind)
            return false;
        return RevitWorksharing.WriteRefusal(document, run) == StampTarget.Writable;
    }

    /// <summary>Writes the world-owned identity fields only, for accepted bindings read back after source equivalence.</summary>
    public bool RestampIdentity(long elementId, string sourceName, string elementKind, IdentityStampValues? acceptedIdentity = null)
    {
        var document = _activeDocument;
        // Without an accepted identity, or for an element not owned in the active document,
        // nothing is written.
        if (document is null || acceptedIdentity is null || !OwnedInActiveDocument()(elementId)
            || document.GetElement(new ElementId(elementId)) is not { } element)
            return false;
        // This has no Owner, so the stair-run checks do not apply. The accepted identity becomes
        // the baseline.
        var target = new IdentityStampTarget(ElementBindingIdentity.ForSnapshot(
                _identitySnapshot, sourceName), elementKind, RevitDocumentKeys.KeyFor(document, _log), elementId,
            element.UniqueId, acceptedIdentity)
        {
            Uid = ElementBindingIdentity.UidForSnapshot(_identitySnapshot, sourceName),
        };
        if (WritePreservedIdentity(target).Outcome != IdentityStampOutcome.Written)
            return false;
        _inapplicableIntents?.ReportClean(sourceName, "identity");
        return true;
    }

    /// <summary>
    /// Writes the canonical source name and identity onto a just-created
    /// element (design.md §7.2 step 5). Returns null on success; on refusal
    /// returns the hold-out under which the new element is rolled back.
    /// </summary>
    private InapplicableIntent? StampIdentity(
        long elementId, string sourceName, string elementKind)
    {
        Document? document = _activeDocument;
        if (document is null) return null;
        // The element being created counts as owned, so its own joins can be released while the
        // stamp is written.
        var jointFailurePolicy = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
            JoinFailurePolicy.OwnedOrBeingCreated(OwnedInActiveDocument(), () => elementId),
            null);
        var identity = ElementBindingIdentity.ForSnapshot(
            _identitySnapshot, sourceName);
        string? uid = ElementBindingIdentity.UidForSnapshot(_identitySnapshot, sourceName);
        // A run carrying a name the pass's snapshot does not hold leaves its
        // uid unset; say so in the log rather than in silence.
        if (document.GetElement(new ElementId(elementId)) is { } identified
            && RevitElementIdentityStamp.CarriageOf(identified, sourceName, uid)
                == UidCarriage.NotWrittenNoSnapshot)
            _log.Warning("forward apply: the pass's design snapshot does not hold {Name} ({Id}){NoSnapshot}; its {Parameter} is left unset until a uid refresh writes it",
                sourceName, elementId,
                _identitySnapshot is null ? " (no snapshot)" : "", "FennoRa_Element_Uid");
        var outcome = RevitElementIdentityStamp.Stamp(
            document, elementId, identity, uid, _log, jointFailurePolicy);
        if (outcome == IdentityStampOutcome.Written)
        {
            ReportStampedIdentity(sourceName, document.GetElement(new ElementId(elementId)));
            return null;
        }
        // The refusal carries the unowned join ids so the hold-out names what blocked the stamp.
        var inapplicable = ElementIdentityStamp.UnstampedCreateRefusal(
            sourceName, elementKind, outcome, RevitElementIdentityStamp.RefusalReason(sourceName, outcome),
            jointFailurePolicy.LastUnownedJoinElementIds);
        _log.Warning(
            "forward apply: identity stamp for {Name} ({Id}) did not land ({Outcome}); the new {Kind} is rolled back and held out: {Reason}",
            sourceName, elementId, outcome, elementKind, inapplicable.Reason);
        return inapplicable;
    }

    /// <summary>
    /// Clears the identity finding for a stamped element and, inside a pass
    /// with a snapshot, reports an unreadable source name or clears that
    /// finding when the name reads back cleanly.
    /// </summary>
    private void ReportStampedIdentity(string sourceName, Element? stamped)
    {
        // The identity finding is cleared first. The source-name finding is then reported or
        // cleared on its own.
        _inapplicableIntents?.ReportClean(sourceName, "identity");
        if (_identitySnapshot is not null && RevitElementIdentityStamp.BindsSourceName(stamped))
        {
            if (ElementIdentityStamp.ReadableNameFinding(sourceName, RevitElementIdentityStamp.ReadSourceName(stamped)) is { } finding)
            {
                _inapplicableIntents?.Report(finding);
                return;
            }
            _inapplicableIntents?.ReportClean(sourceName, "source_name");
        }
    }

    /// <summary>
    /// Returns an empty array unless the element is a structural column whose change touches
    /// geometry, placement or rotation and which has a bounding box.
    /// </summary>
    private RevitNativePreservation.Observation[] CaptureFramingJoinedTo(
        Element element, IReadOnlyCollection<ElementField> fields, string sourceName)
    {
        if (element is not FamilyInstance column
            || element.Category is not { } category
            || category.BuiltInCategory != BuiltInCategory.OST_StructuralColumns
            || !fields.Any(static field => field is ElementField.Placement or ElementField.Width or ElementField.Thickness
                or ElementField.Depth or ElementField.Length or ElementField.Height or ElementField.RotationRow)
            || column.get_BoundingBox(null) is not { } box)
            return [];
        Func<long, bool> owned = OwnedInActiveDocument();
        // Revit lengths are in feet, so the search box grows one foot on every side. A 1×1×10
        // column box becomes a 3×3×12 search box, and framing inside it is a candidate rather than
        // a proven join.
        var margin = new XYZ(1, 1, 1);
        using var filter = new BoundingBoxIntersectsFilter(new Outline(box.Min - margin, box.Max + margin));
        return new FilteredElementCollector(column.Document)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType()
            .WherePasses(filter)
            .ToElements()
            .Select(member =>
            {
                // What is carried depends on whether the member is owned and whether it is pinned.
                ElementField[] carried = NativeRelations.Releases(NativeRelation.JoinedFraming, null, owned(member.Id.Value), member.Pinned);
                return _preservation!.Capture(member, carried, reason =>
                    _log.Warning("forward apply: joined framing preservation refused {Name} (FennoRa's to carry: {Carried}): {Reason}",
                        sourceName, carried.Length != 0, reason));
            })
            .ToArray();
    }

    /// <summary>
    /// New framing keeps the justification of the element it replaces. It falls back to Center when
    /// nothing is replaced or the replaced element gives no justification.
    /// </summary>
    private FramingZJustification JustificationForNewFraming(UpdateContext context) =>
        context.ReplacedElementId is { } replacedId
        && RevitFramingAxis.JustificationOf(_activeDocument?.GetElement(new ElementId(replacedId))) is { } justification
            ? justification
            : FramingZJustification.Center;
}
