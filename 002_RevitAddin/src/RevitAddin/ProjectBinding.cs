/*
 * Stores a project binding as a JSON string in an extensible-storage entity on the document's
 * ProjectInformation element, and reads it back. ReadStamp is the single reader: the other read
 * methods and ReadDocumentBinding build on it, and each treats a family document as unstamped.
 * Write replaces the entity, creating the schema on first use. WritePreserved wraps Write in a
 * transaction inside a preservation run, re-marks levels left by a previously bound project, and
 * checks the result by reading it back. Disconnect and ReconnectRequestFor derive their actions
 * from the current stamp, and the static log-once set is shared by every document in the process.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

public sealed class ProjectBinding
{
    /// <summary>
    /// Saved stamps are located only through SchemaGuid and DataFieldName; SchemaName is applied
    /// only when CreateSchema first builds the schema.
    /// </summary>
    public const string SchemaName = "FennoRaProjectBinding";
    public const string DataFieldName = "binding_json";
    public static readonly Guid SchemaGuid = new("8b3f6f2a-7d41-4c9e-9a1b-2e6c5f0d1a47");
    internal static readonly HostDocumentClaims Claims = new();
    /// <summary>
    /// Holds the document keys, or titles, whose unreadable stamp has already been logged. It is
    /// locked on itself and never cleared, so each key is reported at most once per process.
    /// </summary>
    static readonly HashSet<string> UnreadableStampsLogged = new(StringComparer.Ordinal);

    /// <summary>
    /// Combines the stamp with the stored-state problem, the claim verdict for the document key and
    /// the central connection state. Any exception on the way is rethrown as one
    /// InvalidOperationException that keeps the cause as its inner exception.
    /// </summary>
    internal static DocumentBinding ReadDocumentBinding(Document document)
    {
        if (document is null || document.IsFamilyDocument)
            return DocumentBinding.Unstamped;
        try { return DocumentBinding.Of(Read(document)).WithStoredProblem(RevitStoredProjectRecovery.ReadProblem(document)).WithClaim(Claims.VerdictFor(RevitDocumentKeys.KeyFor(document, Log.Logger))).WithCentralConnection(RevitCentralConnection.IsConnected(document)); }
        catch (Exception error) { throw new InvalidOperationException("The native project binding could not be verified.", error); }
    }
    /// <summary>
    /// Schema.Lookup returns null when no schema with this GUID is registered in the session, and a
    /// missing or invalid entity also means unstamped. A blank string is reported as unreadable
    /// with a FormatException rather than as unstamped. Parsing of a non-blank string is left to
    /// ProjectStampReading.Of.
    /// </summary>
    public static ProjectStampReading ReadStamp(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var schema = Schema.Lookup(SchemaGuid); if (schema is null) return ProjectStampReading.Unstamped;
        var entity = document.ProjectInformation.GetEntity(schema); if (entity is null || !entity.IsValid()) return ProjectStampReading.Unstamped;
        var json = entity.Get<string>(DataFieldName);
        if (!string.IsNullOrWhiteSpace(json)) return ProjectStampReading.Of(json);
        return new ProjectStampReading(null, new FormatException("The saved project binding is empty."));
    }
    /// <summary>
    /// The failure is dropped here, so callers get null both for an unreadable stamp and for a
    /// missing one.
    /// </summary>
    public static ProjectBindingData? Read(Document document)
    {
        return ReadStamp(document).Stamp;
    }
    public static string? ReadBoundProjectId(Document document) => Read(document)?.BoundProjectId;

    // A family document never carries the project stamp; an unreadable
    // stamp reads as absent and its failure is logged.
    public static ProjectBindingData? ReadForDisplay(Document document, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.IsFamilyDocument) return null;
        var reading = ReadStamp(document);
        if (reading.Unreadable is { } failure)
        {
            // Logged once per document key, not on every read.
            var id = RevitDocumentKeys.KeyFor(document, log) ?? document.Title;
            bool firstTime;
            // Add returns false for a key already present, and the lock keeps the check-and-add
            // together if reads happen on several threads.
            lock (UnreadableStampsLogged) firstTime = UnreadableStampsLogged.Add(id);
            if (firstTime) log.Error(failure,
                "[project-binding] the Lanlafen AI project stamp of '{Title}' cannot be read; synchronization and automatic attachment are stopped until an explicit fresh-project import succeeds",
                document.Title);
        }
        return reading.Stamp;
    }

    // Returns the project document whose stamp was changed by an undo or
    // redo, or null. Family documents never carry the project stamp.
    public static Document? StampUndoneOrRedoneIn(DocumentChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var operation = e.Operation;
        // Ordinary transactions that change the stamp return null; only undo and redo are
        // reported.
        if (operation is not (UndoOperation.TransactionUndone or UndoOperation.TransactionRedone))
            return null;
        var document = e.GetDocument();
        // Detection rests on the ProjectInformation element id being among the modified ids, so
        // any undone or redone change to that element counts, not only a change to the stamp
        // field.
        return document is not null
            && !document.IsFamilyDocument
            && e.GetModifiedElementIds().Contains(document.ProjectInformation.Id)
                ? document
                : null;
    }

    /// <summary>
    /// SetEntity modifies the document, so this must run inside an open transaction. It replaces
    /// any earlier entity of this schema wholesale, and it does not verify the result;
    /// WritePreserved does that by reading back.
    /// </summary>
    public static void Write(Document document, ProjectBindingData data)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(data);
        var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
        var entity = new Entity(schema);
        entity.Set(DataFieldName, data.ToJson());
        document.ProjectInformation.SetEntity(entity);
    }

    internal static void WritePreserved(
        Document document,
        ProjectBindingData data,
        string transactionName,
        RevitNativePreservation? sharedPreservation = null,
        bool freshImportRecovery = false)
    {
        // Levels that carry any of these schemas belong to some project. Inherited levels have all
        // of them cleared and are then marked as inherited.
        var inheritedLevelSchemas = new HashSet<Guid>
        {
            FennoRaLevelIdentity.SchemaGuid,
            FennoRaLevelBaseline.SchemaGuid,
            FennoRaStamp.OwnedLevel.SchemaGuid,
            FennoRaStamp.AdoptedLevel.SchemaGuid,
        };
        Level[] inheritedLevels;
        // On fresh-import recovery, every unmonitored level carrying one of these schemas is
        // taken, whichever project wrote it.
        if (freshImportRecovery)
        {
            inheritedLevels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(level =>
                    inheritedLevelSchemas.Overlaps(level.GetEntitySchemaGuids())
                    && !RevitMonitoredElements.IsMonitoring(level))
                .ToArray();
        }
        else
        {
            // Levels are inherited only when the document was bound to a
            // different project than the one being written.
            var bound = data.BoundProjectId;
            // The stored ProjectId is compared with the new BoundProjectId. For example, a stamp
            // with ProjectId "A" written with data bound to "B" collects the levels. Data bound to
            // "A", unbound data, or no readable stamp gives an empty array.
            var readBack = bound is null ? null : Read(document)?.ProjectId;
            inheritedLevels = bound is not null && readBack is not null &&
                !string.Equals(readBack, bound, StringComparison.Ordinal)
                    ? new FilteredElementCollector(document)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .Where(level =>
                            inheritedLevelSchemas.Overlaps(level.GetEntitySchemaGuids())
                            && !RevitMonitoredElements.IsMonitoring(level))
                        .ToArray()
                    : [];
        }
        // A supplied preservation runs this write as part of the caller's run; otherwise the
        // method starts its own.
        var preservation = sharedPreservation ??
            new RevitNativePreservation(document, false);
        // The lambda returns null on success or a failure message. A message is thrown as
        // InvalidOperationException once the run ends.
        var failure = preservation.Execute(transactionName, () =>
        {
            var preserved = new HashSet<Guid> { SchemaGuid };
            if (freshImportRecovery)
                preserved.UnionWith(AcceptedCheckpointStorage.SchemaGuids);
            // Metadata is captured before the transaction opens, so it observes the elements as
            // they were before this write.
            var metadata = preservation.CaptureMetadataObservation(
                [document.ProjectInformation], preserved);
            var inheritedLevelMetadata = inheritedLevels.Length == 0
                ? null
                : preservation.CaptureMetadataObservation(
                    inheritedLevels,
                    new HashSet<Guid>(inheritedLevelSchemas) { FennoRaStamp.InheritedLevel.SchemaGuid });
            using (var transaction = RevitDocumentWriteGuard.NewTransaction(document, transactionName))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    return "The project-binding transaction did not start.";
                // For each level, the old schemas are cleared and the adoption released before the
                // inherited mark is set. The check after commit requires that none of the four
                // schemas remain and that the mark is present.
                foreach (Level level in inheritedLevels)
                {
                    FennoRaLevelIdentity.Clear(level);
                    FennoRaLevelBaseline.Clear(level);
                    FennoRaStamp.OwnedLevel.Clear(level);
                    FennoRaAdoptedLevel.Release(level);
                    FennoRaStamp.InheritedLevel.Stamp(level);
                }
                Write(document, data);
                if (freshImportRecovery)
                    AcceptedCheckpointStorage.RetireForFreshImport(document);
                if (transaction.Commit() != TransactionStatus.Committed)
                    return "The project-binding transaction did not commit.";
            }
            // The check compares JSON strings after commit, so any difference in the serialized
            // form counts as a failure.
            if (Read(document)?.ToJson() != data.ToJson())
                return "The intended project binding did not read back.";
            if (inheritedLevels.Any(level =>
                    inheritedLevelSchemas.Overlaps(level.GetEntitySchemaGuids()) ||
                    !FennoRaStamp.InheritedLevel.IsMarked(level)))
                return "The previous project's level stamps could not be cleared.";
            // Captured metadata is enlisted only after every read-back check has passed.
            preservation.Enlist(metadata);
            if (inheritedLevelMetadata is not null)
                preservation.Enlist(inheritedLevelMetadata);
            return null;
        }, reason => reason is null, reason => reason);
        if (failure is not null) throw new InvalidOperationException(failure);
        // Inherited levels changed ownership; refresh the level caches once.
        if (inheritedLevels.Length != 0) RevitCreatorSupport.InvalidateLevels();
    }

    /// <summary>
    /// Only a project document whose stamp has a BoundProjectId can disconnect. A family document
    /// or a missing stamp throws NotConnected. The unbound record is written through WritePreserved
    /// in its own preservation run.
    /// </summary>
    public static ProjectBindingData Disconnect(
        Document document, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(document);
        var current = document.IsFamilyDocument ? null : Read(document);
        if (current?.BoundProjectId is null)
            throw new InvalidOperationException(
                ProjectDisconnectPrompts.NotConnected(document.Title));
        var disconnected = current.Unbind(now);
        WritePreserved(document, disconnected, FennoRaTransactionName.DisconnectProject);
        return disconnected;
    }

    /// <summary>
    /// There are two paths. A stamped, keyed document whose stored state has a read problem
    /// reconnects by recovery, whatever its State. Otherwise the stamp must be Unbound and a
    /// document key must exist.
    /// </summary>
    public static ReconnectRequest ReconnectRequestFor(
        Document document, ReconnectTarget target, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(document);
        var current = document.IsFamilyDocument ? null : Read(document);
        var documentKey = RevitDocumentKeys.KeyFor(document, log);
        // A stamped document whose checkpoint cannot be read (the pane shows its Reconnect card)
        // reconnects by recovering its stored state: a fresh-project import replaces it.
        if (current is not null && documentKey is not null && RevitStoredProjectRecovery.ReadProblem(document) is not null)
            return ReconnectRequest.For(documentKey, current, target) with { RecoversStoredState = true };
        // A missing stamp makes current?.State null, which is not Unbound, so it also throws
        // NotDisconnected.
        if (current?.State != ProjectBindingState.Unbound || documentKey is null)
            throw new InvalidOperationException(ProjectDisconnectPrompts.NotDisconnected(document.Title));
        return ReconnectRequest.For(documentKey, current, target);
    }
    /// <summary>
    /// Builds a schema with public read and write access and a single string field. Finish
    /// registers it, so later Schema.Lookup calls with SchemaGuid find it.
    /// </summary>
    static Schema CreateSchema()
    {
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(DataFieldName, typeof(string));
        return builder.Finish();
    }
}
