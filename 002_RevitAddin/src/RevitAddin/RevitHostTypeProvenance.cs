using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;
/// <summary>
/// The reading and writing of <see cref="Core.HostTypeProvenance"/> against a live document:
/// two extensible-storage entities — one on a host type (the layers FennoRa wrote), one on an
/// instance (the type FennoRa assigned) — and the first-sight job that gives a type without one
/// (<see cref="PlanFirstSight"/> during a sweep, <see cref="StampFirstSight"/> after the commit).
/// The pure decision is <see cref="Core.HostTypeProvenance"/>; this file only reads and writes
/// Revit and carries its names.
/// </summary>
internal static partial class RevitHostTypeProvenance
{
    /// <summary>
    /// Reads find these schemas only by guid, so changing a guid leaves every entity already stored
    /// under the old one unread.
    /// </summary>
    internal static readonly Guid LayerStampSchemaGuid = new("E3381096-0EFF-43C2-BAFC-0DF9BCC4CC19");
    internal static readonly Guid AssignmentSchemaGuid = new("491B9C09-1908-4BAB-9A71-EE9C4D28AD87");
    private const string LayerStampSchemaName = "FennoRaHostTypeLayerStamp";
    private const string AssignmentSchemaName = "FennoRaHostTypeAssignedType";
    private const string VersionField = "SchemaVersion";
    private const int CurrentVersion = 1;

    private const string StampedTypeUniqueIdField = "StampedTypeUniqueId";
    private const string LayerFingerprintField = "LayerFingerprint";
    private const string IsDesignBuildUpField = "IsDesignBuildUp";

    private const string AssignedTypeUniqueIdField = "AssignedTypeUniqueId";
    private const string AssignedTypeNameField = "AssignedTypeName";
    private const string PlaceholderFingerprintField = "PlaceholderLayerFingerprint";

    /// <summary>
    /// An element's duplicate is stamped before the design's layers are written into it: Layered
    /// type-matches only layer-exact host types (its <c>TypeLayoutIsExact</c> gate), so its
    /// native parameters see the duplicate holding the design — and the duplicate's element
    /// type mark, which Revit copied from its source, follows. Its stamp is the source's,
    /// deliberately: the duplicate holds nothing the tool did not write.
    /// </summary>
    public static void StampDuplicate(HostObjAttributes duplicate, ILayeredHostCommand design)
    {
        // This records whatever layers the duplicate holds right now. It writes nothing if the
        // reader finds no layered structure, and the type mark below is still set either way.
        StampLiveLayers(duplicate, design);
        var typeMark = duplicate.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
        // A missing or read-only type mark is skipped silently.
        if (typeMark != null && !typeMark.IsReadOnly)
            typeMark.Set(design.TypeMark);
    }

    /// <summary>
    /// Restamps a FennoRa-stamped type after the caller's save-revert write produced layers
    /// that still match its stamp. <paramref name="write"/> reports the native write's own
    /// outcome, whose refusal messages were already recorded when they came — and the host
    /// type's restamp is conditional on them too: a genuine user reply to one of them lost
    /// that write, and their edits must not land under a FennoRa stamp.
    /// </summary>
    public static bool WriteInPlace(HostObjAttributes type, ILayeredHostCommand design, Func<bool> write)
    {
        // An unstamped type is never written here. False means neither the write nor a restamp
        // happened.
        if (!IsStampedByFennoRa(type))
            return false;
        // This must be read before the write, because after it the live layers no longer match the
        // old stamp and the check could not tell whether the type held only the tool's layers.
        var restampsExisting = HoldsOnlyFennoRaLayers(type);
        RevitNativePreservation.PermitLayerWrite(type);
        // A refused write returns without restamping, so the previous stamp stays as it was.
        if (!write())
            return false;
        // A type that already held other layers keeps its old stamp, yet this still returns true
        // because the write itself landed.
        if (restampsExisting)
            StampLiveLayers(type, design);
        return true;
    }

    /// <summary>
    /// Whether a stamped type still holds FennoRa's own layers — read before the write, so the
    /// restamp that follows records the merged build-up as this design's rather than asserting
    /// the design over layers it then learns it wrote.
    /// </summary>
    /// <summary>Whether the type carries FennoRa's layer stamp for its own unique id.</summary>
    public static bool IsStampedByFennoRa(HostObjAttributes type) => ReadLayerStamp(type) is not null;

    public static bool HoldsOnlyFennoRaLayers(HostObjAttributes type) =>
        HostTypeProvenance.RestampsExistingType(ReadLayerStamp(type), RevitHostTypeStructureReader.ReadType(type)?.Fingerprint);

    /// <summary>
    /// Stamps a minted or placeholder assignment: the instance reads back as FennoRa's
    /// even though its type no longer carries the typed structure, and names for the
    /// sweep the only type the structure proof could have chosen for it — the
    /// placeholder's own stamp and fingerprint; the first-sight pass completes them
    /// once the edit commits.
    /// </summary>
    public static void StampAssignment(Element element, ILayeredHostCommand design)
    {
        // An element whose type is missing or is not a host type gets no assignment at all.
        if (element.Document.GetElement(element.GetTypeId()) is not HostObjAttributes placeholderType)
            return;
        var live = RevitHostTypeStructureReader.ReadType(placeholderType);
        // A placeholder with no readable structure is stored with an empty fingerprint (see
        // WriteAssignment).
        var placeholderFingerprint = live is null
            ? null
            : HostTypeProvenance.PlaceholderFingerprint(
                live.LayerStamp, DesignNames(design, placeholderType), live.Fingerprint);
        WriteAssignment(element, placeholderType, placeholderFingerprint);
    }

    /// <summary>
    /// Whether an element's current layers were written by FennoRa (<see cref="Core.HostTypeProvenance"/>).
    /// A save-revert reading — <paramref name="restoredByUndoRedo"/> — adds the restore
    /// undo/redo left behind as active-document evidence. Null when the element has no real
    /// host type.
    /// </summary>
    public static bool? LayersWrittenByFennoRa(
        Element instance, LiveHostTypeStructure live, bool restoredByUndoRedo, ILayeredHostCommand? design)
    {
        var assignment = ReadAssignment(instance);
        return HostTypeProvenance.LayersWrittenByFennoRa(
            live.LayerStamp, live.Fingerprint, assignment, live.Type.UniqueId, restoredByUndoRedo,
            typeContradictsDesign: ContradictsDesign(live.Type, assignment, design));
    }

    /// <summary>Whether the design's name could not describe this type on its own terms.</summary>
    private static bool ContradictsDesign(HostObjAttributes type, HostTypeAssignment? assignment, ILayeredHostCommand? design) =>
        assignment is null && design is not null
        && !HostTypeProvenance.TypeFitsDesign(
            design, type.Name, RevitHostTypeMinter.ThicknessSatisfied(type, design.ThicknessMeters));

    /// <summary>
    /// The extensible storage a type name can carry, read against the element right
    /// there — stamp provenance and placeholder assignment decide together
    /// (<see cref="HostTypeProvenance.TypeNameAssociation"/>).
    /// </summary>
    public static Dictionary<string, object?> TypeNameAssociation(
        Element instance, HostObjAttributes type, LiveHostTypeStructure? live, ILayeredHostCommand? design,
        HostTypesByName types)
    {
        var assignment = ReadAssignment(instance);
        return HostTypeProvenance.TypeNameAssociation(
            type.Name, assignment, type.UniqueId, IsStampedByFennoRa(type),
            ContradictsDesign(type, assignment, design), design?.TypeName ?? default,
            design is not null && RevitHostTypeMinter.AdoptsAnotherType(type, design, types),
            live is not null, type.FamilyName);
    }

    /// <summary>
    /// Plans the first-sight stamp for a laidup FennoRa edit: a type the shared structure proof
    /// resolved from name evidence (placeholder assignment, or no design to cross-check it) has
    /// no FennoRa stamp, so the design's layers are stamped onto it once the edit commits and the
    /// live layers are the design's. Null for the common case — a type already stamped, an
    /// assigned placeholder (not the name's own type), a type the design's build-up contradicts
    /// (the geometry chose, or a forced mint placed a type outside the name), or an edit that left
    /// the element's family type unsettled. Later elements of the same sweep see the first
    /// element's plan as a reused Minted type (<see cref="Core.HostTypeChoreography.KeyTypes"/>),
    /// hence the one-live-type-per-id memo.
    /// </summary>
    /// <param name="design">
    /// The revision's build-up: a name the live structure proof could not decide (an unmatchable
    /// typographic dialect, or a suffixed reading the mint declined) is settled by the revision's
    /// own <see cref="RevitAddin.Core.HostTypeKey"/>, which can key that type exactly. Null knows
    /// no build-up to key it by.
    /// </param>
    public static FirstSightStamp? PlanFirstSight(
        Element instance, ILayeredHostCommand? design, Dictionary<ElementId, LiveHostTypeStructure> liveTypes)
    {
        if (instance.Document.GetElement(instance.GetTypeId()) is not HostObjAttributes type
            || !RevitHostTypeStructureReader.IsLayeredHostType(type)
            || LiveTypeOf(type, liveTypes) is not { } live)
            return null;
        // Planning never counts undo/redo evidence, so only the stored stamp and assignment can
        // prove the layers.
        var written = LayersWrittenByFennoRa(instance, live, restoredByUndoRedo: false, design);
        var sight = HostTypeProvenance.FirstSight(written, ReadAssignment(instance), design is not null);
        if (!sight.WritesAnything)
            return null;
        return new FirstSightStamp(instance, live, design, sight);
    }

    private static LiveHostTypeStructure? LiveTypeOf(HostObjAttributes type, Dictionary<ElementId, LiveHostTypeStructure> liveTypes)
    {
        // Elements that share a type share one read, so every plan for that type refers to the
        // same live structure.
        if (!liveTypes.TryGetValue(type.Id, out var live))
        {
            live = RevitHostTypeStructureReader.ReadType(type);
            liveTypes[type.Id] = live; // null too: read each traced type once
        }
        return live;
    }

    /// <summary>
    /// Stamps the planned first-sight writes. Runs after the sweep commit, in its own
    /// transaction, BEFORE the design marker sweep: a converter on the next document life
    /// must never meet a type that already wears the design marker while this pass may still
    /// refuse its job.
    ///
    /// The pass's own document lease presumes exclusive access (it commits alone), and the
    /// main transaction's lease is already closed here — but a user can hold an edited family
    /// instance open between units of the sweep, and a write behind another user's held
    /// element is refused, not merged. Such stamps wait for a later sweep, which by then finds
    /// the placeholder assignment a type-less element keeps after an earlier refusal and
    /// stamps it from there.
    /// </summary>
    public static void StampFirstSight(Document document, IReadOnlyList<FirstSightStamp> stamps, ILogger log)
    {
        if (stamps.Count == 0)
            return;
        // A read-only document cannot take entity writes. An already modifiable one has a
        // transaction open, and this pass needs to start its own group, so both cases defer the
        // stamps.
        if (document.IsReadOnly || document.IsModifiable)
        {
            log.Warning(
                "[reverse] first-sight layer stamps for {Count} element(s) deferred: the document is {State}",
                stamps.Count, document.IsReadOnly ? "read-only" : "mid-transaction");
            return;
        }
        // Probe per element in the sweep's own document session (the commit just closed
        // its lease, so a session and a probe per stamp are cheap here). Probing one,
        // whole-document session up front would also stamp elements a concurrent user
        // firms up while stamping.
        var writable = stamps.Where(stamp => !HeldByAnotherUser(document, stamp)).ToList();
        // Only the held stamps are dropped, and they are logged by instance id. The rest still
        // commit.
        if (writable.Count < stamps.Count)
            log.Warning(
                "[reverse] first-sight layer stamps for {Count} element(s) skipped: another user holds them or their type; their layers stay unproven until a later sweep ({Ids})",
                stamps.Count - writable.Count,
                string.Join(", ", stamps.Except(writable).Select(stamp => stamp.Instance.Id.Value)));
        if (writable.Count == 0)
            return;
        var operationName = FennoRaTransactionName.For(TransactionOp.RecordLayerProvenance, "Record Layer Provenance", $"{writable.Count} element(s)");
        try
        {
            RevitNativeEffectContract stamped;
            using var effects = new RevitNativeEffectAudit(document);
            var preservation = new RevitNativePreservation(document);
            // The metadata is captured before the group starts, so the post-commit validation
            // measures against the state before any stamp. Several stamps can name one instance,
            // so each instance is captured once.
            stamped = preservation.CaptureMetadata(
                writable.Select(stamp => stamp.Instance).DistinctBy(element => element.Id),
                new HashSet<Guid> { LayerStampSchemaGuid, AssignmentSchemaGuid });
            var group = RevitDocumentWriteGuard.NewTransactionGroup(document, operationName);
            try
            {
                if (group.Start() != TransactionStatus.Started)
                {
                    log.Warning("[reverse] first-sight layer stamps for {Count} element(s) could not start; they stay unproven", writable.Count);
                    return;
                }
                using var watch = RevitOperationCommit.Watch(document, group);
                using (var transaction = RevitDocumentWriteGuard.NewTransaction(document, operationName))
                {
                    transaction.Start();
                    // Failures go to the preprocessor and are cleared after a rollback, so a
                    // refused stamp ends as a non-committed status handled below rather than a
                    // pending failure.
                    var options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
                    options.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(options);
                    // Only plans that call for an assignment are written here. They are written
                    // with no placeholder fingerprint, so the record names the live type itself.
                    foreach (var stamp in writable.Where(stamp => stamp.Sight.StampsAssignment))
                        WriteAssignment(stamp.Instance, stamp.Live.Type, placeholderFingerprint: null);
                    // This returns before Complete, so the finally block disposes a group that was
                    // never completed.
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        log.Warning("[reverse] first-sight layer stamps for {Count} element(s) did not commit; they stay unproven", writable.Count);
                        return;
                    }
                }
                // The post-condition passes on null. Otherwise it returns the audit's description
                // of what the stamp changed beyond the capture.
                RevitOperationCommit.Complete(
                    document, group, persistRequired: () => { },
                    verifyEffects: () => effects.Validate([stamped], out var finalProblem) ? null : finalProblem);
                log.Information("[reverse] first-sight layer stamps for {Count} element(s): Committed", writable.Count);
            }
            finally { group.Dispose(); }
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
        {
            log.Warning(ex, "[reverse] first-sight layer stamps for {Count} element(s) refused; they stay unproven", writable.Count);
        }
    }

    public static HostTypeLayerStamp? ReadLayerStamp(HostObjAttributes type)
    {
        // Until a stamp has been written the schema may be unknown, and that reads as no stamp.
        var schema = Schema.Lookup(LayerStampSchemaGuid);
        if (schema is null) return null;
        var entity = type.GetEntity(schema);
        // An entity whose recorded UniqueId is not this type's own reads as no stamp, so storage
        // found on the wrong element never vouches for it.
        if (entity is null || !entity.IsValid() || !string.Equals(entity.Get<string>(StampedTypeUniqueIdField), type.UniqueId, StringComparison.Ordinal))
            return null;
        var fingerprint = entity.Get<string>(LayerFingerprintField);
        // An empty fingerprint also reads as no stamp.
        return string.IsNullOrEmpty(fingerprint) ? null : new HostTypeLayerStamp(fingerprint, entity.Get<bool>(IsDesignBuildUpField));
    }

    public static HostTypeAssignment? ReadAssignment(Element element)
    {
        var schema = Schema.Lookup(AssignmentSchemaGuid);
        if (schema is null) return null;
        var entity = element.GetEntity(schema);
        if (entity is null || !entity.IsValid()) return null;
        var uniqueId = entity.Get<string>(AssignedTypeUniqueIdField);
        // An empty type id reads as no assignment. The placeholder fingerprint may be an empty
        // string, since WriteAssignment stores null that way.
        return string.IsNullOrEmpty(uniqueId)
            ? null
            : new HostTypeAssignment(uniqueId, entity.Get<string>(AssignedTypeNameField), entity.Get<string>(PlaceholderFingerprintField));
    }

    /// <summary>Whether the design's name denotes this type — it meant one the structure could not decide.</summary>
    private static bool DesignNames(ILayeredHostCommand design, HostObjAttributes type) =>
        !design.TypeName.IsEmpty && RevitName.FromDsl(type.Name).Equals(design.TypeName);

    /// <summary>
    /// Whether another user holds the stamp's instance — the instance may sit behind an
    /// open Position-tab edit while its type transaction commits unheld.
    /// </summary>
    private static bool HeldByAnotherUser(Document document, FirstSightStamp stamp) =>
        RevitWorksharing.HeldByAnotherUser(document, stamp.Instance.Id);

    private static void StampLiveLayers(HostObjAttributes type, ILayeredHostCommand design)
    {
        if (RevitHostTypeStructureReader.ReadType(type) is not { } live)
            return;
        WriteLayerStamp(type, HostTypeProvenance.LayerStamp(design, live.Layers));
    }

    private static void WriteLayerStamp(HostObjAttributes type, HostTypeLayerStamp stamp)
    {
        // SchemaFor returns an existing schema unchanged, so this field list only takes effect the
        // first time the guid is registered. Adding a field here does not reach a schema that is
        // already registered.
        var entity = new Entity(SchemaFor(LayerStampSchemaGuid, LayerStampSchemaName, builder =>
        {
            builder.AddSimpleField(StampedTypeUniqueIdField, typeof(string));
            builder.AddSimpleField(LayerFingerprintField, typeof(string));
            builder.AddSimpleField(IsDesignBuildUpField, typeof(bool));
        }));
        // Both schemas carry the version field, because SchemaFor adds it to every schema it
        // builds.
        entity.Set<int>(VersionField, CurrentVersion);
        entity.Set<string>(StampedTypeUniqueIdField, type.UniqueId);
        entity.Set<string>(LayerFingerprintField, stamp.Fingerprint);
        entity.Set<bool>(IsDesignBuildUpField, stamp.IsDesignBuildUp);
        type.SetEntity(entity);
    }

    private static void WriteAssignment(Element element, HostObjAttributes type, string? placeholderFingerprint)
    {
        var entity = new Entity(SchemaFor(AssignmentSchemaGuid, AssignmentSchemaName, builder =>
        {
            builder.AddSimpleField(AssignedTypeUniqueIdField, typeof(string));
            builder.AddSimpleField(AssignedTypeNameField, typeof(string));
            builder.AddSimpleField(PlaceholderFingerprintField, typeof(string));
        }));
        entity.Set<int>(VersionField, CurrentVersion);
        entity.Set<string>(AssignedTypeUniqueIdField, type.UniqueId);
        entity.Set<string>(AssignedTypeNameField, type.Name);
        // Null is stored as an empty string, and ReadAssignment hands that empty string back
        // unchanged.
        entity.Set<string>(PlaceholderFingerprintField, placeholderFingerprint ?? string.Empty);
        element.SetEntity(entity);
    }

    /// <summary>Schema lookup or registration, for a guid the storage may already hold.</summary>
    private static Schema SchemaFor(Guid guid, string name, Action<SchemaBuilder> addFields)
    {
        // Fields are only declared when the guid is not yet known, so an existing schema is never
        // rebuilt or checked against addFields.
        var existing = Schema.Lookup(guid);
        if (existing is not null)
            return existing;
        var builder = new SchemaBuilder(guid);
        builder.SetSchemaName(name);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(VersionField, typeof(int));
        addFields(builder);
        return builder.Finish();
    }
}
