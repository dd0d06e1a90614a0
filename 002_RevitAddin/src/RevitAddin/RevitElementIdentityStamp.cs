/*
 * Writes, reads and clears identity stamps on Revit elements: the native IFC GUID parameter, a
 * schema-based native identity carrier, a readable source-name shared parameter and a uid shared
 * parameter. Stamp opens its own transaction, while StampBeforeCommit writes into the caller's
 * open transaction; both go through WriteFields and then read the native carrier back to confirm
 * it. ClearCopiedStamps finds pasted copies that still carry a source's stamps, keeps the writable
 * ones, and clears them in one transaction inside a native-preservation run. The nested uid writer
 * first probes whether an element's uid carrier can take a refreshed uid, then writes a batch of
 * refreshes in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>Revit adapter for idempotent IFC binding fields around one
/// known element outside native TransactionGroup batches.</summary>
internal static class RevitElementIdentityStamp
{
    /// <summary>
    /// The two parameter names treated as copy-inheritable stamps; CopyStampParameters matches a
    /// parameter only by one of these names and only when it is an integration parameter.
    /// </summary>
    private static readonly string[] ReadableStampParameters =
    [
        "FennoRa_Element_SourceName",
        "FennoRa_Element_Uid",
    ];

    /// <summary>
    /// Logged by WriteUid when a non-empty uid could not be written to the carrier.
    /// </summary>
    internal const string UidUnwrittenConsequence =
        "the readable UID is unavailable; IFC export requires verified accepted-checkpoint identity";
    /// <summary>
    /// Logged by WriteUid when the value to write is empty, meaning dropping the uid was refused
    /// and the carrier keeps its old value.
    /// </summary>
    private const string DroppedUidKeptConsequence =
        "the readable UID retains its previous value; IFC export refuses conflicting accepted identity";

    /// <summary>Ensure native/shared BindingId, FennoRa_Element_SourceName and
    /// the native identity carrier on <paramref name="elementId"/>.
    /// Best-effort: logs and returns a non-success outcome rather
    /// than propagating — the geometry is already written and a missing
    /// companion field must not abort the apply.</summary>
    public static IdentityStampOutcome Stamp(
        Document document,
        long elementId,
        ElementBindingIdentity identity,
        string? uid,
        ILogger log,
        IFailuresPreprocessor? failures)
    {
        // Captured before the try so the catch block can still log the source name.
        string name = identity.SourceName;
        try
        {
            // A missing element returns Failed before any transaction is opened.
            Element? element = document.GetElement(new ElementId(elementId));
            if (element is null)
            {
                log.Warning("forward apply: identity stamp found no element {Id} for {Name}", elementId, name);
                return IdentityStampOutcome.Failed;
            }

            using Transaction t = StartTransaction(document, "Stamp identity", name, failures);
            // Runs inside the transaction started above; if WriteFields throws, the transaction is
            // disposed without a commit and Revit rolls it back.
            WriteFields(element, identity, uid, log);
            // A refused commit is reported as DocumentRefused rather than Failed, so RefusalReason
            // can word it from the captured failure.
            if (t.Commit() != TransactionStatus.Committed)
                return IdentityStampOutcome.DocumentRefused;
            // Even a committed write counts as Written only when the native carrier reads back
            // exactly the IFC GlobalId; any other value yields Failed.
            return FennoRaElementIdentity.Read(element) == identity.IfcGlobalId
                ? IdentityStampOutcome.Written
                : IdentityStampOutcome.Failed;
        }
        catch (Exception ex)
        {
            // Any exception, from GetElement, the transaction or a parameter write, is logged and
            // mapped to Failed instead of propagating.
            log.Warning(ex, "forward apply: identity stamp failed for {Name} ({Id})", name, elementId);
            return IdentityStampOutcome.Failed;
        }
    }

    /// <summary>Why the last identity-write transaction failed, worded for the
    /// export audit — the document's own dialog line when it raised one,
    /// else the outcome's description.</summary>
    internal static string RefusalReason(string sourceName, IdentityStampOutcome outcome)
    {
        // LastFailure is whatever RevitCreatorSupport captured most recently; when it is null, the
        // transaction name and reasons pass as null and StampRefusalReason words the reason from
        // the outcome alone.
        RevitCreatorSupport.CapturedFailure? failure = RevitCreatorSupport.LastFailure;
        return ElementIdentityStamp.StampRefusalReason(
            sourceName, outcome, failure?.TransactionName, failure?.Reasons);
    }

    /// <summary>Write the native/shared BindingId, readable placement name
    /// and native identity carrier inside the caller's already
    /// open transaction — the inline-wall path, which folds the fields into
    /// its own geometry commit. A carrier mismatch throws, so the inline
    /// create rolls back.</summary>
    internal static void StampBeforeCommit(
        Element element, ElementBindingIdentity identity, string? uid, ILogger log)
    {
        // The fields land in the caller's transaction; the readback happens before that commit,
        // and the throw below leaves the caller to roll back the inline create.
        WriteFields(element, identity, uid, log);
        if (FennoRaElementIdentity.Read(element) != identity.IfcGlobalId)
            throw new InvalidOperationException(
                "Inline wall identity did not match its mandatory native carrier.");
    }

    /// <summary>
    /// Order of writes: the built-in IFC GUID when present and writable, then the native carrier
    /// unconditionally, then the source name only when StampsSourceName allows, and finally the
    /// uid. The caller must already have a transaction open.
    /// </summary>
    private static void WriteFields(
        Element element, ElementBindingIdentity identity, string? uid, ILogger log)
    {
        Parameter? bindingParam = element.get_Parameter(BuiltInParameter.IFC_GUID);
        // The property pattern also rejects a null parameter, so a missing or read-only IFC GUID
        // is skipped without any warning.
        if (bindingParam is { IsReadOnly: false })
            bindingParam.Set(identity.IfcGlobalId);
        // Always written; both Stamp and StampBeforeCommit judge success by reading this carrier
        // back.
        FennoRaElementIdentity.Write(element, identity.IfcGlobalId);
        if (ElementIdentityStamp.StampsSourceName(identity.SourceName))
            WriteSourceName(element, identity.SourceName, log);

        WriteUid(element, uid, identity.SourceName, log);
    }

    /// <summary>
    /// Categories outside the bindable set take the plain SetString path; bindable categories use
    /// SetStringOrWarn, which is given a consequence message and the logger.
    /// </summary>
    private static void WriteSourceName(Element element, string sourceName, ILogger log)
    {
        if (!BindsSourceName(element))
        {
            SharedParameterStamping.SetString(element, "FennoRa_Element_SourceName", sourceName);
            return;
        }
        SharedParameterStamping.SetStringOrWarn(element, "FennoRa_Element_SourceName",
            sourceName, sourceName,
            "the element will import under its Revit name", log);
    }

    /// <summary>Members of a fixed assembly cannot carry an independent
    /// shared uid without leaving that assembly.</summary>
    internal static bool CannotCarryUid(Element element) =>
        element is Opening ||
        (element is not Level && CategoryCannotCarryUid(element.Category));

    /// <summary>
    /// Returns true (cannot carry) when the category is null, not a model category, or disallows
    /// bound parameters; otherwise it is decided by membership in the unbindable set.
    /// </summary>
    private static bool CategoryCannotCarryUid(Category? elementCategory)
    {
        if (elementCategory is not
            { CategoryType: CategoryType.Model, AllowsBoundParameters: true } subject)
            return true;
        Category current = subject;
        // The category id's long value is cast straight to BuiltInCategory for the set lookup.
        return RevitOwnedCategories.Unbindable.Contains((BuiltInCategory)current.Id.Value!);
    }

    /// <summary>
    /// A null category never binds the source name.
    /// </summary>
    internal static bool BindsSourceName(Element element)
    {
        Category? category = element.Category;
        return category is not null
            && RevitOwnedCategories.Bindable.Contains((BuiltInCategory)category.Id.Value!);
    }

    /// <summary>The Revit writer for the core uid refresh.</summary>
    public static IUidStampWriter UidWriter(Document document, ILogger log)
        => new RevitUidStampWriter(document, log);

    /// <summary>Writes the design-stable Revit FennoRa_Element_Uid
    /// parameter. Out-of-transaction caller contract: the same as
    /// <see cref="Stamp"/>.</summary>
    internal static void WriteUid(Element element, string? uid, string sourceName, ILogger log)
    {
        // UidToWrite compares the requested uid with the carrier's current value; null means there
        // is nothing to write, which Probe reports as AlreadyCurrent.
        string? value = ElementIdentityStamp.UidToWrite(uid, ReadUid(element));
        if (value is null)
            return;

        // A cleared copy returns silently, without a write or a warning.
        UidCarriage carriage = CarriageOf(element, sourceName, value);
        if (carriage == UidCarriage.ClearedCopy)
            return;
        Parameter? shared = UidCarrier(element);
        // Short-circuit order: CleanClaimRefused logs without touching the carrier; otherwise Set
        // must return true and the carrier must read back the exact value, or the warning fires.
        if (carriage == UidCarriage.CleanClaimRefused
            || !shared!.Set(value)
            || shared.AsString() != value)
        {
            log.Warning("Native UID carrier refused {Source}: {Consequence}",
                sourceName, value.Length > 0 ? UidUnwrittenConsequence : DroppedUidKeptConsequence);
        }
    }

    /// <summary>
    /// Feeds UidCarriageRule.Of two facts: whether a writable string carrier exists, and whether
    /// the element cannot carry a uid at all.
    /// </summary>
    internal static UidCarriage CarriageOf(Element element, string bindingKey, string designUid)
    {
        Parameter? uidParam = UidCarrier(element);
        return UidCarriageRule.Of(bindingKey, designUid,
            uidParam is { IsReadOnly: false, StorageType: StorageType.String }, CannotCarryUid(element));
    }

    /// <summary>Reads the stamped readable element identity, or null when absent/unreadable.</summary>
    public static string? ReadSourceName(Element element)
        => ReadString(element, "FennoRa_Element_SourceName");

    /// <summary>Reads the stamped geometry identity, or null when absent/unreadable.</summary>
    public static string? ReadUid(Element element)
    {
        // Unlike ReadSourceName, this goes through UidCarrier rather than LookupParameter, so only
        // the integration parameter counts.
        Parameter? p = UidCarrier(element);
        return p is { StorageType: StorageType.String }
            ? p.AsString()
            : null;
    }

    /// <summary>The uid's shared-parameter carrier: the single integration
    /// parameter named FennoRa_Element_Uid, or null when there is none.</summary>
    internal static Parameter? UidCarrier(Element element)
    {
        // A name match alone is not enough; the parameter must also be an integration parameter.
        // SingleOrDefault throws if two parameters qualify.
        static bool IsUidCarrier(Parameter parameter) =>
            parameter.Definition.Name == "FennoRa_Element_Uid" &&
            RevitIfcPsetParameters.IsIntegrationParameter(parameter);
        return element.Parameters.Cast<Parameter>().SingleOrDefault(IsUidCarrier);
    }

    /// <summary>Ctrl+C/Ctrl+V minted an element wearing the source's stamps: every
    /// <paramref name="added"/> copy whose carried stamp is a copied stamp
    /// is cleared in ONE transaction, so the next apply treats the copies
    /// as fresh instead of rebinding to them. Returns how many were cleared.</summary>
    /// <remarks>Copies another user holds and members of a Revit group keep
    /// their stamps and are logged; writable ones clear now. An unknown
    /// write refusal fails the whole clear before any document transaction.</remarks>
    public static int ClearCopiedStamps(
        Document document, IEnumerable<(Element Element, bool CreatedThisCycle)> added, ILogger log)
    {
        // Selection writes nothing; the transaction runs only when at least one writable copy
        // exists, otherwise 0 is returned.
        List<Element> copies = ClearableCopies(document, added, log);
        return copies.Count > 0 ? ClearSourceNames(document, copies, log) : 0;
    }

    private static List<Element> ClearableCopies(
        Document document, IEnumerable<(Element Element, bool CreatedThisCycle)> added, ILogger log)
    {
        List<Element> copies = [];
        foreach ((Element copy, bool createdThisCycle) in added)
        {
            // Elements with no carried stamp are skipped; IsCopiedStamp decides using whether the
            // element was created this cycle and whether another user created it.
            string? carried = CarriedStamp(copy);
            if (string.IsNullOrEmpty(carried) ||
                !ElementIdentityStamp.IsCopiedStamp(
                    carried, createdThisCycle, CreatedByAnotherUser(document, copy)))
                continue;

            // Group members and elements held by another user are logged and left stamped; any
            // unrecognised refusal throws here, before any document transaction starts.
            switch (RevitWorksharing.WriteRefusal(document, copy))
            {
                case StampTarget.NativeGroupMember:
                    log.Warning("[reverse] the copied identity stamp '{Name}' stays on {Category} {Id}: it is a member of Revit group {Group}, which only Edit Group can change — the copy still carries the design's name and uid",
                        carried, copy.Category?.Name, copy.Id.Value, copy.GroupId.Value);
                    break;
                case StampTarget.ForeignHeld:
                    log.Warning("[reverse] the copied {Param} '{Name}' stays on {Category} {Id}: another user holds it, and one held element would roll back every clear of the batch — the copy still carries the design's name",
                        "FennoRa_Element_SourceName", carried, copy.Category?.Name, copy.Id.Value);
                    break;
                case StampTarget.Writable:
                    copies.Add(copy);
                    break;
                default:
                    throw new InvalidOperationException("Unknown stamp write refusal.");
            }
        }
        return copies;
    }

    private static int ClearSourceNames(
        Document document, List<Element> copies, ILogger log)
    {
        RevitNativePreservation preservation = new(document, false);
        // Holds the refusal reason; it stays null only when the whole clear succeeded.
        string? frozen = null;
        try
        {
            // Execute treats a null reason as success and passes any non-null reason through
            // unchanged; exceptions are caught below and their message becomes the reason.
            frozen = preservation.Execute(
                FennoRaTransactionName.For(TransactionOp.UpdateReverse, "Clear copied identity"),
                () =>
                {
                    // Observations are captured before the transaction, so they record each copy's
                    // pre-clear native identity schema and exact stamp parameters; they are
                    // enlisted only after a verified commit.
                    RevitNativePreservation.Observation[] beforeElements = copies.Select(copy =>
                    {
                        // The exact GUIDs come from the stamp parameters currently present on that
                        // copy.
                        HashSet<Guid> exactGuids = CopyStampParameters(copy)
                            .Select(parameter => parameter.GUID).ToHashSet();
                        return preservation.CaptureMetadataObservation(
                            new ElementTarget<Element>(copy),
                            new HashSet<Guid> { FennoRaElementIdentity.SchemaGuid },
                            exactGuids);
                    }).ToArray();
                    using Transaction t = StartTransaction(document, "Clear copied identity",
                        $"{copies.Count} copies", new RevitCreatorSupport.SuppressApplyFailures());
                    // The first copy that refuses ends the delegate; disposing the uncommitted
                    // transaction then rolls back every clear in the batch.
                    foreach (Element copy in copies)
                        if (!ClearStamp(copy)) return "A canonical copied identity parameter refused to clear.";
                    if (t.Commit() != TransactionStatus.Committed) return "The copied identity transaction did not commit.";
                    // The commit is checked by reading each copy back, not trusted on its own.
                    if (copies.Any(copy => !CopyStampCleared(copy)))
                        return "The intended copied identity clear failed native readback.";
                    // Reached only after every copy has been cleared and read back.
                    foreach (RevitNativePreservation.Observation before in beforeElements)
                        preservation.Enlist(before);
                    return null;
                },
                reason => reason is null, reason => reason);
        }
        catch (Exception ex) { frozen = ex.Message; }
        // On any refusal the batch counts as not cleared: it logs a warning, reports a
        // native-operation hold to the write guard, and returns 0.
        if (frozen is not null)
        {
            log.Warning("[reverse] clearing {Count} copied identity stamps was refused: {Reason}. The copies retain their identity claims.",
                copies.Count, frozen);
            RevitDocumentWriteGuard.ReportNativeOperationHold(document,
                new NativeOperationHoldNotice(NativeOperationHoldReason.CopiedElementsUnmarked,
                    frozen));
            return 0;
        }

        // Each cleared copy is logged individually only after the whole batch succeeded.
        foreach (Element copy in copies)
            log.Information("[reverse] cleared copied identity on {Category} {Id}",
                copy.Category?.Name, copy.Id.Value);
        return copies.Count;
    }

    /// <summary>
    /// Non-workshared documents never report another creator. Otherwise the tooltip creator is
    /// compared with the current user name case-insensitively, so a null creator counts as another
    /// user.
    /// </summary>
    private static bool CreatedByAnotherUser(Document document, Element element)
    {
        if (!document.IsWorkshared)
            return false;

        string? creator = WorksharingUtils.GetWorksharingTooltipInfo(
                document, element.Id).Creator;
        return !string.Equals(
            creator, document.Application.Username, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The transaction is returned already started, with the given failure preprocessor and
    /// clear-after-rollback set; the caller owns its commit and disposal.
    /// </summary>
    private static Transaction StartTransaction(
        Document document, string operation, string subject, IFailuresPreprocessor? failures)
    {
        Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
            document, FennoRaTransactionName.For(TransactionOp.UpdateReverse, operation, subject));
        transaction.Start();
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(failures);
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        return transaction;
    }

    /// <summary>The source stamp a copy Ctrl+V inherited: the readable
    /// element name, else the uid the last application stamped, else the
    /// native identity carrier.</summary>
    private static string? CarriedStamp(Element element)
    {
        // Precedence: a non-empty source name from an integration parameter wins, then a non-empty
        // uid, then whatever the native carrier holds.
        string? sn = CopyStampParameters(element)
            .SingleOrDefault(parameter => parameter.Definition.Name == "FennoRa_Element_SourceName")?.AsString();
        if (!string.IsNullOrEmpty(sn)) return sn;
        string? uid = ReadUid(element);
        return !string.IsNullOrEmpty(uid) ? uid : FennoRaElementIdentity.Read(element);
    }

    private static Parameter[] CopyStampParameters(Element element) => element.Parameters
        .Cast<Parameter>()
        .Where(parameter => ReadableStampParameters.Contains(parameter.Definition.Name) &&
            RevitIfcPsetParameters.IsIntegrationParameter(parameter))
        .ToArray();

    /// <summary>Clears the native IFC GUID and every identity stamp on an
    /// element. Returns false when any carrier refuses to clear.</summary>
    internal static bool ClearIdentity(Element element)
    {
        // The IFC GUID counts as cleared when it is absent or already empty; otherwise it must be
        // writable and accept an empty string. ClearStamp runs only if that step succeeded.
        Parameter? bindingParam = element.get_Parameter(BuiltInParameter.IFC_GUID);
        return (bindingParam is null || string.IsNullOrEmpty(bindingParam.AsString()) ||
                !bindingParam.IsReadOnly && bindingParam.Set(string.Empty))
            && ClearStamp(element);
    }

    /// <summary>Clears every editor-visible copied source stamp on an
    /// element. Revit's shared BindingId is stock native identity, not a
    /// FennoRa claim, and remains untouched.</summary>
    private static bool ClearStamp(Element copy)
    {
        // The native carrier is erased first and unconditionally; each stamp parameter must then
        // be a string, and a non-empty one must be writable and accept an empty string.
        FennoRaElementIdentity.Erase(copy);
        foreach (Parameter parameter in CopyStampParameters(copy))
        {
            if (parameter.StorageType is not StorageType.String)
                return false;
            if (!string.IsNullOrEmpty(parameter.AsString()) &&
                (parameter.IsReadOnly || !parameter.Set(string.Empty)))
                return false;
        }
        // The final verdict rereads the element, including whether the identity schema entity is
        // really gone.
        return CopyStampCleared(copy);
    }

    /// <summary>
    /// Bundles what an identity clear may change: the native carrier schema, the GUIDs of the stamp
    /// parameters currently present, and the IFC GUID built-in id.
    /// </summary>
    internal static RevitNativePreservation.MetadataRelease IdentityRelease(Element element) =>
        new(new HashSet<Guid> { FennoRaElementIdentity.SchemaGuid },
            CopyStampParameters(element).Select(parameter => parameter.GUID).ToHashSet(),
            new HashSet<long> { (long)BuiltInParameter.IFC_GUID });

    private static bool CopyStampCleared(Element copy) =>
        !copy.GetEntitySchemaGuids().Contains(FennoRaElementIdentity.SchemaGuid) &&
        CopyStampParameters(copy).All(parameter =>
            parameter.StorageType is StorageType.String && string.IsNullOrEmpty(parameter.AsString()));

    /// <summary>
    /// LookupParameter matches by name only, with no integration check; a non-string parameter
    /// reads as null.
    /// </summary>
    private static string? ReadString(Element element, string parameter)
    {
        Parameter? p = element.LookupParameter(parameter);
        return p is { StorageType: StorageType.String }
            ? p.AsString()
            : null;
    }

    /// <summary>Clears a removed curtain door's identity from its swap
    /// cell, as long as the cell carries no identity other than the
    /// removed door's.</summary>
    internal static bool ClearRemovedCurtainDoor(
        Document document, FamilyInstance panel, ElementBindingIdentity identity, ILogger log)
    {
        // Clears only a curtain cell panel whose source name and native carrier are each either
        // empty or equal to the removed door's. Any other panel, including one that is not a cell
        // panel, falls through to the warning below.
        if (RevitCurtainGridCells.IsCellPanel(panel) &&
            (ReadSourceName(panel) is not { Length: > 0 } stamp || stamp == identity.SourceName) &&
            (FennoRaElementIdentity.Read(panel) is not { Length: > 0 } uidStamp || uidStamp == identity.IfcGlobalId))
        {
            try
            {
                // When a write audit is already running, the clear joins that audit's preservation
                // instead of starting its own Execute.
                RevitNativePreservation? current = RevitDocumentWriteGuard.CurrentAudit(document)?.Preservation;
                if (current is not null)
                    return ClearWithin(current);
                RevitNativePreservation preservation = new(document, false);
                // Execute succeeds when ClearWithin returns true; a refusal reason is logged and
                // mapped to false.
                return preservation.Execute(
                    FennoRaTransactionName.For(TransactionOp.UpdateReverse,
                        "Clear removed curtain door identity"),
                    () => ClearWithin(preservation), cleared => cleared, reason =>
                    {
                        log.Warning("[reverse] curtain cell {Id} identity cleanup refused: {Reason}",
                            panel.Id.Value, reason);
                        return false;
                    });
            }
            catch (Exception ex)
            {
                log.Warning(ex, "[reverse] curtain cell {Id} identity cleanup failed", panel.Id.Value);
                return false;
            }
        }

        log.Warning("[reverse] curtain cell {Id} no longer carries the removed door {Name}'s identity",
            panel.Id.Value, identity.SourceName);
        return false;

        bool ClearWithin(RevitNativePreservation preservation)
        {
            // True when the panel's IFC GUID still equals the removed door's id; only then is the
            // IFC GUID cleared and observed, otherwise ClearStamp leaves it untouched.
            bool authored = panel.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString() == identity.IfcGlobalId;
            RevitNativePreservation.MetadataRelease release = IdentityRelease(panel);
            RevitNativePreservation.Observation before = preservation.CaptureMetadataObservation(
                new ElementTarget<Element>(panel), release.Schemas, release.Parameters,
                authored ? release.Builtins : new HashSet<long>());
            // The host wall is observed with an empty schema set, so the wall's state is recorded
            // too.
            RevitNativePreservation.Observation? host = panel.Host is { } wall
                ? preservation.CaptureMetadataObservation(
                    new ElementTarget<Element>(wall), new HashSet<Guid>())
                : null;
            using Transaction transaction = StartTransaction(
                document, "Clear removed curtain door identity", identity.SourceName,
                new RevitCreatorSupport.SuppressApplyFailures());
            // Short-circuit: a refused clear skips the commit, and the disposed transaction rolls
            // back; a commit is still checked by reading the panel back.
            if (!(authored ? ClearIdentity(panel) : ClearStamp(panel))
                || transaction.Commit() != TransactionStatus.Committed
                || !CopyStampCleared(panel))
            {
                log.Warning("[reverse] curtain cell {Id} refused to clear the removed door identity",
                    panel.Id.Value);
                return false;
            }
            // Observations are enlisted only after the clear is committed and verified.
            preservation.Enlist(before);
            if (host is not null)
                preservation.Enlist(host);
            return true;
        }
    }

    /// <summary>The Revit side of the export's uid refresh: probes whether
    /// an element's uid carrier can take the refreshed uid, and commits
    /// the refresh in one transaction.</summary>
    private sealed class RevitUidStampWriter(Document document, ILogger log) : IUidStampWriter
    {
        /// <summary>
        /// Checks run in order: element gone, uid already current, carriage rule, monitoring, then
        /// worksharing; the first match decides the target.
        /// </summary>
        public UidStampTarget Probe(UidRefresh refresh)
        {
            try
            {
                Element? element = document.GetElement(new ElementId(refresh.ElementId));
                if (element is null)
                    return UidStampTarget.Gone;
                if (ElementIdentityStamp.UidToWrite(refresh.Uid, ReadUid(element)) is null)
                    return UidStampTarget.AlreadyCurrent;
                UidCarriage carriage = CarriageOf(element, refresh.SourceName, refresh.Uid);
                if (carriage == UidCarriage.ClearedCopy)
                    return UidStampTarget.RestrictedByApplication;
                if (carriage == UidCarriage.CleanClaimRefused)
                    return UidStampTarget.Immutable;
                if (RevitMonitoredElements.IsMonitoring(element))
                    return UidStampTarget.OpenWorkshareLink;
                // The discard arm throws, and the catch below turns that into Unreadable like any
                // other failure.
                return RevitWorksharing.WriteRefusal(document, element) switch {
                    StampTarget.ForeignHeld => UidStampTarget.CheckedOutByOther,
                    StampTarget.NativeGroupMember => UidStampTarget.GroupMember,
                    StampTarget.Writable => UidStampTarget.Writable,
                    var writeRefusal => throw new InvalidOperationException($"Not a write refusal: {writeRefusal}."),
                };
            }
            catch (Exception ex)
            {
                log.Warning(ex,
                    "forward apply: reading {Name} ({Id}) for its uid refresh failed",
                    refresh.SourceName, refresh.ElementId);
                return UidStampTarget.Unreadable;
            }
        }

        /// <remarks>A commit that does not land only withholds the refresh,
        /// so the refusal is logged and reported through the returned
        /// outcome.</remarks>
        public UidWriteOutcome Write(IReadOnlyList<UidRefresh> refreshes)
        {
            // One refresh names its source in the transaction title; for example, three refreshes
            // become "3 elements".
            string subject = refreshes.Count == 1 ? refreshes[0].SourceName : $"{refreshes.Count} elements";
            Transaction transaction;
            try
            {
                // A failure to start the transaction is reported as DocumentRefused, separate from
                // a failed commit.
                transaction = StartTransaction(
                    document, "Refresh uid", subject, new RevitCreatorSupport.SuppressApplyFailures());
            }
            catch (Exception ex)
            {
                log.Warning(ex,
                    "forward apply: the document refused the uid refresh of {Subject}", subject);
                return UidWriteOutcome.DocumentRefused;
            }
            using (transaction)
                try
                {
                    // Elements that no longer exist are skipped; WriteUid logs its own carrier
                    // refusals without failing the batch.
                    foreach (UidRefresh hit in refreshes)
                        if (document.GetElement(new ElementId(hit.ElementId)) is { } target)
                            WriteUid(target, hit.Uid, hit.SourceName, log);
                    if (transaction.Commit() == TransactionStatus.Committed)
                        return UidWriteOutcome.Committed;
                    log.Warning(
                        "forward apply: the uid refresh of {Subject} did not commit",
                        subject);
                }
                catch (Exception ex)
                {
                    log.Warning(ex,
                        "forward apply: the uid refresh of {Subject} failed", subject);
                }
                // Both a non-committed transaction and an exception end here; disposing the
                // uncommitted transaction rolls back all writes in the batch.
                return UidWriteOutcome.NotCommitted;
        }
    }
}
