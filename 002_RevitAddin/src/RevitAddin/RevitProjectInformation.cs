using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;
using Parameter = Autodesk.Revit.DB.Parameter;

namespace RevitAddin;

/// <summary>
/// Seventh singleton-SnapshotFacts producer. Creates-only: the schemas'
/// own first values seed absent keys with their original/default
/// provenance, modified files arrive as edits, and read-back is the
/// landing oracle for every changed key. Values live in ProjectInfo's
/// stock and shared-parameter carriers and survive IFC export through
/// the copy-param pass—never values-as-geometry.
/// </summary>
public static class RevitProjectInformation
{
    /// <summary>
    /// The stamp is located by this GUID and read by this field name, so changing either leaves
    /// stamps already saved in files unread.
    /// </summary>
    public const string StampSchemaName = "FennoRaProjectInformationStamp";
    public const string StampFieldName = "stamp_json";
    public static readonly Guid StampSchemaGuid = new("6e2a9c41-0b7d-4f3e-9a58-2c1d7e4b8f06");
    private const long ClientNameParameterId = -1006317;
    /// <summary>
    /// The first sight recorded under a key wins. A later call never replaces it, so whichever of
    /// template defaults or opened values is remembered first fixes the origin. The dictionary is
    /// static and shared across all open documents.
    /// </summary>
    private static readonly Dictionary<string, ProjectInformationFirstSight> FirstSights =
        new(StringComparer.Ordinal);

    public static void RememberTemplateDefaults(Document document)
    {
        RememberFirstSight(document, ProjectInformationOrigin.TemplateDefault);
    }

    public static void RememberOpenedValues(Document document)
    {
        RememberFirstSight(document, ProjectInformationOrigin.OpenedModel);
    }

    public static ProjectInformationFirstSight? FirstSight(Document document)
    {
        // Asking for a first sight records one if none exists yet, with the opened-model origin.
        RememberFirstSight(document, ProjectInformationOrigin.OpenedModel);
        var key = SaveInvariantKey(document);

        return key is null
            ? null
            : FirstSights.GetValueOrDefault(key);
    }

    private static void RememberFirstSight(
        Document document,
        ProjectInformationOrigin origin)
    {
        // Family documents never get a first sight.
        if (document.IsFamilyDocument)
        {
            return;
        }

        var key = SaveInvariantKey(document);
        // Duplicate keys are ignored, and a null key records nothing.
        if (key is not null && !FirstSights.ContainsKey(key))
        {
            FirstSights.Add(key, new(origin, ReadLive(document)));
        }
    }

    private static string? SaveInvariantKey(Document document)
    {
        try
        {
            return RevitAcceptedCheckpointCoordinator.RequiredNativeDocumentKey(document) + "/" +
                document.ActiveProjectLocation.UniqueId;
        }
        catch (InvalidOperationException)
        {
            // Without a saved document identity there is no sound place to own
            // the first sight; publishing current values is safer than attaching
            // ownership to a transient transaction/session key.
            return null;
        }
    }

    /// <summary>Current carrier values (null = unreadable/unbound).</summary>
    public static IReadOnlyDictionary<string, string?> ReadLive(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var live = new Dictionary<string, string?>(StringComparer.Ordinal);
        var info = document.ProjectInformation;
        var site = document.SiteLocation;
        var stamp = ReadStamp(document);
        foreach (var carrier in ProjectInformationCarriers.Carriers)
        {
            live[carrier.Field] = carrier.Kind switch
            {
                ProjectCarrierKind.SiteAngle =>
                    ReadAngle(site, carrier),
                ProjectCarrierKind.SurveyFrame => SurveyFrameCarrier.Text(
                    RevitSurveyFrame.Read(document, stamp)),
                _ => ReadParameter(info, carrier),
            };
            // A key the stamp records, whose carrier now reads null, is reported as empty text. It
            // then reads as cleared rather than unreadable.
            if (live[carrier.Field] is null && stamp?.ContainsKey(carrier.Field) == true)
            {
                live[carrier.Field] = string.Empty;
            }
        }

        if (ProjectInformationCarriers.MayReadLegacyConstructionType(
                live["project_context.construction_type"],
                stamp?.GetValueOrDefault("project_context.construction_type")))
        {
            // Files touched before the shared parameter existed still carry the
            // model signal in the older ConstructionType parameter. Read it in
            // place; do not write the older name into new Project Information.
            var legacyText = ReadText(info.LookupParameter("ConstructionType"));
            // An empty or absent legacy value leaves the shared-parameter reading as it was.
            if (!string.IsNullOrEmpty(legacyText))
            {
                live["project_context.construction_type"] = legacyText;
            }
        }

        return live;
    }

    public static IReadOnlyDictionary<string, string?>? ReadStamp(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var schema = Schema.Lookup(StampSchemaGuid);
        if (schema is null)
        {
            return null;
        }

        var entity = document.ProjectInformation.GetEntity(schema);
        if (entity is null || !entity.IsValid())
        {
            return null;
        }

        return RevitSurveyFrame.ForActiveLocation(
            document,
            ProjectInformationCarriers.DeserializeStamp(
                entity.Get<string>(StampFieldName)));
    }

    public sealed record ApplyOutcome(int Written, IReadOnlyList<long> ReadBack);

    /// <summary>Applies keys the authoritative root snapshot carries into
    /// ProjectInfo and IfcProjectSite, under the create-only contract
    /// (qualified root-only model): never touches a key the user changed
    /// since their last landing, the first-ever brief value seeds only keys
    /// ABSENT from a pre-Project-Information qualified root, and a failed
    /// write is reported (never fatal — one bad value must not roll back the
    /// rest). Write and stamp commit in a single document transaction; nothing
    /// is written when nothing applies.</summary>
    public static ApplyOutcome Apply(
        Document document,
        ModelSnapshot snapshot,
        RevitElementCreator creator,
        IInapplicableIntentSink? findings,
        ILogger log,
        Func<string, bool>? held = null)
    {
        var stamp = ReadStamp(document);
        var live = ReadLive(document);
        var candidates = ProjectInformationCarriers.FromSnapshot(snapshot);
        var plan = ProjectInformationCarriers.Plan(
            candidates,
            live,
            stamp,
            findings,
            FirstSight(document));
        // The ProjectInformation id is returned for read-back whenever the plan absorbs anything,
        // even when nothing is written.
        var readBack = plan.Absorb.Count > 0
            ? new[] { document.ProjectInformation.Id.Value }
            : [];
        // Nothing is written and Written is 0 when the plan leaves the document unchanged, or when
        // the held callback returns true for this step's inputs.
        if (!plan.ChangesDocument(stamp) ||
            held?.Invoke(ProjectInformationStep.Inputs(plan)) == true)
        {
            return new(0, readBack);
        }

        // Build the compensation snapshot before mutating ProjectInformation.
        // The SurveyPoint is only preserved if this step's mutable root facts
        // are present while we capture it; otherwise the ordinary root
        // translation could accept our own Project Information edit as if an
        // operator had moved Project Base Point.
        return creator.ExecutePreservedStepKeepingRefusal(
            FennoRaTransactionName.For(TransactionOp.ProjectInformation, "Project Information"),
            () =>
            {
                var mutatesSurveyFrame = plan.Writes.Any(
                    write => write.Carrier.Kind == ProjectCarrierKind.SurveyFrame);
                // Read before any write. The recorded writes and the read-back comparison both use
                // the state from before this step, not the state a survey-frame write leaves
                // behind.
                var hadGeoCoordinateSystem = RevitSurveyFrame.HasGeoCoordinateSystem(document);
                var preserve = creator.Preservation.CaptureRootFacts(mutatesSurveyFrame);

                // Runs before this step's transaction is started.
                new RevitIfcPsetParameters(document, log, findings).EnsureRootBound();

                using var trans = RevitDocumentWriteGuard.NewTransaction(
                    document,
                    FennoRaTransactionName.For(TransactionOp.ProjectInformation, "Project Information"));
                // If the transaction did not start, throw rather than write outside it.
                if (trans.Start() != TransactionStatus.Started)
                {
                    throw new InvalidOperationException(
                        "Could not begin the Project Information write.");
                }

                // Captured before any write, so the restore after angle writes puts back the
                // pre-step values.
                var originalPlaceName = document.SiteLocation.PlaceName;
                var originalTimeZone = document.SiteLocation.TimeZone;
                foreach (var write in plan.Writes)
                {
                    // Throwing here leaves the transaction uncommitted when it is disposed, so
                    // neither these writes nor the stamp commit.
                    if (!Write(document, write))
                    {
                        throw new InvalidOperationException(
                            $"Project Information {write.Carrier.Parameter} could not represent the requested value or clear; its definition and value were preserved.");
                    }
                }

                if (plan.Writes.Any(
                        write => write.Carrier.Kind == ProjectCarrierKind.SiteAngle))
                {
                    // A latitude/longitude transfer normalizes Revit's
                    // site-location name and time zone. The existing IFC
                    // vocabulary treats site name as SPECIAL metadata, so a
                    // composite must not erase serialized text merely while
                    // setting the unrelated root angles.
                    document.SiteLocation.PlaceName = originalPlaceName;
                    document.SiteLocation.TimeZone = originalTimeZone;
                }

                // Landed merges this step's writes into the existing stamp. The whole merged stamp
                // is written because the stamp field is replaced as a unit.
                var recordedWrites =
                    ProjectInformationCarriers.RecordedWrites(plan, hadGeoCoordinateSystem);
                var updatedStamp = RevitSurveyFrame.Stamp(
                    document,
                    ProjectInformationCarriers.Landed(stamp, recordedWrites),
                    recordedWrites);
                // The stamp is set inside the same transaction as the values, so both commit or
                // neither does.
                WriteStamp(document, updatedStamp);
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(
                        "The Project Information write did not commit.");
                }

                // Read only after commit, so the comparison sees what the document kept. It is
                // checked against the plan and against the values read before the step.
                var actualValues = ReadLive(document);
                var mismatches = ProjectInformationCarriers.UnexpectedReadBackMismatches(
                    plan,
                    live,
                    actualValues,
                    hadGeoCoordinateSystem);
                if (mismatches.Count > 0)
                {
                    log.Warning(
                        "Project Information read-back mismatch: {Mismatches}",
                        string.Join("; ", mismatches));
                    throw new InvalidOperationException(
                        "Project Information read-back differs from the qualified root plan: " +
                        string.Join("; ", mismatches));
                }

                // This internal write must not become a later model Edit.
                creator.AcceptNativeObservation(preserve);

                // Only when a survey frame was written into a document that already had a
                // geographic coordinate system before this step.
                if (mutatesSurveyFrame && hadGeoCoordinateSystem)
                {
                    // A normal build intentionally evaluates the composite export
                    // once while the first-sight ledger is in its conservative
                    // pending state, declining an edit whose only key is
                    // latitude/longitude. Once the synchronized values are
                    // read back, advance the latitude/longitude baseline to the
                    // redefined map-equivalent value. The map-derived serialized
                    // siblings remain at their first Revit sight; every true
                    // edit carrier is preserved.
                    var exportKey = SaveInvariantKey(document);
                    if (exportKey is not null &&
                        FirstSights.TryGetValue(exportKey, out var firstSight))
                    {
                        // Ordinal set of every field written in this step.
                        var changed = new HashSet<string>(
                            plan.Writes.Select(write => write.Carrier.Field),
                            StringComparer.Ordinal);
                        FirstSights[exportKey] = firstSight.WithGisReprojectedAngles(
                            actualValues,
                            changed,
                            updatedStamp);
                    }
                }

                // Landed exactly: one confirmation per root field, no pending
                // [root] notice.
                ProjectInformationCarriers.ReportLanded(plan.Writes, findings);
                // Reported only after every write landed and read back as planned.
                findings?.ReportClean("Model[root]", "create");
                return new ApplyOutcome(plan.Writes.Count, readBack);
            },
            _ => true,
            refusal =>
            {
                // The plan, not the document, owns refusals: each
                // declined or unwritable field keeps its ordinary warning,
                // then one rejected batch error selects REFUSED.
                throw ProjectInformationStep.Refusal(plan, refusal);
            });
    }

    /// <summary>Keeps the old qualified-model `ConstructionType` signal usable
    /// without making it durable model state. Publish reads it from RAM only.
    /// Before opening Revit's native IFC exporter, copy that value directly
    /// into the FennoRa Project Information parameter for this pass.</summary>
    public static void CarryLegacyConstructionTypeForExport(
        Document document,
        ILogger log)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(log);

        var info = document.ProjectInformation;
        var newValue = ReadText(info.LookupParameter("FennoRa_ConstructionType"));
        var acceptedValue = ReadStamp(document)?.GetValueOrDefault(
            "project_context.construction_type");
        var legacyValue = ProjectInformationCarriers.MayReadLegacyConstructionType(
            newValue,
            acceptedValue)
            ? ReadText(info.LookupParameter("ConstructionType"))
            : null;
        // A null or empty legacy value opens no transaction.
        if (string.IsNullOrEmpty(legacyValue))
        {
            return;
        }

        using var trans = RevitDocumentWriteGuard.NewTransaction(
            document,
            FennoRaTransactionName.For(
                TransactionOp.ProjectInformation,
                "Legacy Construction Type"));
        if (trans.Start() != TransactionStatus.Started)
        {
            throw new InvalidOperationException(
                "Could not preserve the legacy ConstructionType for IFC export.");
        }

        var written = SharedParameterStamping.SetString(
            info,
            "FennoRa_ConstructionType",
            legacyValue);
        if (!written || trans.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(
                "The legacy ConstructionType copy did not commit for IFC export.");
        }

        log.Information(
            "[project-information] legacy ConstructionType {Value} {Outcome} {Parameter} for the export",
            legacyValue,
            written ? "copied onto" : "could not be copied onto (unbound)",
            "FennoRa_ConstructionType");
    }

    private static bool Write(Document document, ProjectCarrierWrite write)
    {
        var info = document.ProjectInformation;
        // Project Information has no native Unused value. Logical absence from
        // the composed snapshot therefore clears a writable shared Yes/No or
        // integer instance without inventing a default.
        if (write.Text.Length == 0)
        {
            // Only Bool and Int carriers handle empty text here. Every other kind falls through
            // and is written with the empty text.
            switch (write.Carrier.Kind)
            {
                case ProjectCarrierKind.Bool:
                case ProjectCarrierKind.Int:
                    {
                        var unusedParameter =
                            info.LookupParameter(write.Carrier.Parameter);
                        // Only a shared, writable parameter is cleared. One that already has no
                        // value counts as cleared without calling ClearValue.
                        if (unusedParameter is { IsShared: true, IsReadOnly: false } &&
                            (!unusedParameter.HasValue || unusedParameter.ClearValue()))
                        {
                            // Report success only when the read-back shows
                            // the value cleared.
                            return !unusedParameter.HasValue;
                        }
                        return false;
                    }
            }
        }

        switch (write.Carrier.Kind)
        {
            case ProjectCarrierKind.SurveyFrame:
                RevitSurveyFrame.Write(document, SurveyFrameCarrier.Parse(write.Text));
                return true;
            case ProjectCarrierKind.SiteAngle:
                // Invariant culture, so "12.5" parses the same under any UI culture. SiteLocation
                // holds radians, so 45 degrees is stored as about 0.7854.
                var degrees = double.Parse(
                    write.Text,
                    System.Globalization.CultureInfo.InvariantCulture);
                var angle = IfcSiteLocationMath.DegreesToRadians(degrees);
                // Any angle field other than latitude is written as longitude.
                if (write.Carrier.Field == "project_context.latitude")
                {
                    document.SiteLocation.Latitude = angle;
                }
                else
                {
                    document.SiteLocation.Longitude = angle;
                }

                return true;
            case ProjectCarrierKind.Bool:
                return SharedParameterStamping.SetBool(
                    info,
                    write.Carrier.Parameter,
                    ProjectInformationCarriers.ParseBool(write.Text));
            case ProjectCarrierKind.Int:
                var integer = info.LookupParameter(write.Carrier.Parameter);
                // Writes only a writable parameter with Integer storage. Otherwise the result is
                // false and nothing is set.
                return integer is not null && !integer.IsReadOnly &&
                    integer.StorageType == StorageType.Integer && integer.Set(
                        int.Parse(
                            write.Text,
                            System.Globalization.CultureInfo.InvariantCulture));
            default:
                // Native carriers always use the built-in parameter id, whatever carrier.Parameter
                // names.
                if (write.Carrier.Native)
                {
                    // The stock client-name parameter, looked up by its
                    // built-in id and set directly.
                    var stock = info.get_Parameter(
                        (BuiltInParameter)ClientNameParameterId);
                    return stock is { IsReadOnly: false } && stock.Set(write.Text);
                }

                return SharedParameterStamping.SetString(
                    info,
                    write.Carrier.Parameter,
                    write.Text);
        }
    }

    private static void WriteStamp(
        Document document,
        IReadOnlyDictionary<string, string?> stamp)
    {
        // The schema is created on the first stamp write and reused afterwards through its GUID.
        var schema = Schema.Lookup(StampSchemaGuid) ?? CreateStampSchema();
        var entity = new Entity(schema);
        entity.Set(
            StampFieldName,
            ProjectInformationCarriers.SerializeStamp(stamp));
        // SetEntity replaces this schema's entity on ProjectInformation, so any previous stamp
        // string is overwritten.
        document.ProjectInformation.SetEntity(entity);
    }

    /// <summary>A lightweight ledger in ProjectInfo. This is not an IFC/export
    /// schema: it holds a single string field and is publicly readable and
    /// writable.</summary>
    private static Schema CreateStampSchema()
    {
        var builder = new SchemaBuilder(StampSchemaGuid);
        builder.SetSchemaName(StampSchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(StampFieldName, typeof(string));
        return builder.Finish();
    }

    private static string? ReadAngle(SiteLocation? site, ProjectCarrier carrier)
    {
        if (site is null)
        {
            return null;
        }

        var value = IfcSiteLocationMath.RadiansToDegrees(
            carrier.Field == "project_context.latitude"
                ? site.Latitude
                : site.Longitude);
        // Formatted by the same helper the plan uses, so live and planned angle text compare in
        // one form.
        return ProjectInformationCarriers.FormatAngle(value);
    }

    private static string? ReadParameter(ProjectInfo info, ProjectCarrier carrier)
    {
        var parameter = carrier.Native
            ? info.get_Parameter((BuiltInParameter)ClientNameParameterId)
            : info.LookupParameter(carrier.Parameter);
        // An unbound parameter, or one without a value, reads as null.
        if (parameter is not { HasValue: true })
        {
            return null;
        }

        return carrier.Kind switch
        {
            ProjectCarrierKind.Bool =>
                ProjectInformationCarriers.FormatBool(
                    RevitBooleanEncoding.FromParameterInteger(parameter.AsInteger())),
            ProjectCarrierKind.Int => parameter.AsInteger().ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            _ => parameter.AsString() ?? string.Empty,
        };
    }

    private static string? ReadText(Parameter? parameter)
    {
        // Parameters with non-string storage read as null, even when they hold a value.
        return parameter is not { HasValue: true, StorageType: StorageType.String }
            ? null
            : parameter.AsString();
    }
}
