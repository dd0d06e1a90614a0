using System.IO;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Parameter = Autodesk.Revit.DB.Parameter;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Level = Autodesk.Revit.DB.Level;
using Element = Autodesk.Revit.DB.Element;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Exports the active Revit model to IFC using Revit's IFCExportOptions.
/// The export runs inside a rolled-back transaction group. The accepted
/// identities and the owned metadata are then projected into the written file.
/// </summary>
public sealed class RevitIfcExporter : IIfcExporter
{
    private readonly Document _doc;
    private readonly ILogger _log;
    // IFC GlobalId -> Revit element id of the last export.
    internal IReadOnlyDictionary<string, long> ExportedElementIds { get; private set; } =
        new Dictionary<string, long>();
    /// <summary>
    /// Holds the element ids of the last export whose GlobalId was shared with another element.
    /// These ids are left out of ExportedElementIds.
    /// </summary>
    private readonly HashSet<long> _sharedIdentityElements = new();
    internal IReadOnlyList<IfcExportFailure> ExportFailures { get; private set; } =
        Array.Empty<IfcExportFailure>();

    /// Tells whether an exported element belongs to this instance and may
    /// therefore carry this instance's metadata. Without a test, no element does.
    private readonly Func<long, bool> _ownsElement;

    public RevitIfcExporter(Document doc, ILogger log, Func<long, bool>? ownsElement = null)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // The default owner test rejects every element. Without a caller-supplied test, no fire
        // rating, group label or owned metadata is projected.
        _ownsElement = ownsElement ?? (_ => false);
    }

    /// Export the model to IFC under outputDir. Returns the absolute path
    /// of the produced .ifc, or null if Revit's exporter produced no file.
    public string? ExportToIfc(string outputDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputDir);
        RevitDocumentWriteGuard.Demand(_doc);

        // Rollback is the observable no-residue contract. The export's own
        // throwaway transaction is nested inside the group; projection then reads
        // only element ids, which stay valid after the rollback.
        using var write = new RevitNativeEffectAudit(_doc);
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(
            _doc,
            FennoRaTransactionName.For(TransactionOp.IfcExport, "Rollback-only IFC export"));
        var groupStarted = group.Start();
        if (groupStarted != TransactionStatus.Started)
        {
            throw new InvalidOperationException("The IFC export rollback scope did not start.");
        }

        using var refreshWrite = RevitOperationCommit.Watch(_doc, group);
        // State is reset only after the group has started. A failed start throws with the previous
        // export's results still in place.
        ExportedElementIds = new Dictionary<string, long>();
        // ReadExportedElementIds only adds to this set, so it must be cleared for each export.
        _sharedIdentityElements.Clear();
        ExportFailures = Array.Empty<IfcExportFailure>();

        Directory.CreateDirectory(outputDir);

        var opts = new IFCExportOptions
        {
            FileVersion = IFCVersion.IFC4x3,
            ExportBaseQuantities = false,
        };

        // Extra Revit-side options.
        foreach (var (revitKey, what) in IfcExportPropertySets.ExportOptions)
        {
            opts.AddOption(revitKey, what);
        }

        // The export runs under the project's newest phase, when it declares one.
        var phaseId = ExportPhaseId(_doc);
        if (phaseId != ElementId.InvalidElementId)
        {
            // The id is formatted with the invariant culture so the option string does not depend
            // on the machine's locale.
            opts.AddOption("ActivePhaseId",
                phaseId.Value.ToString(CultureInfo.InvariantCulture));
        }

        // The property-set definitions go to a temp file. ImportPropertySets
        // loads them into the document, and Document.Export reads the same file.
        var psetFile = Path.Combine(Path.GetTempPath(), $"fennora_userdefined_psets_{Guid.NewGuid():N}.txt");
        File.WriteAllText(psetFile, IfcUserDefinedPsets.RenderDefinitionFile());
        opts.AddOption("ExportUserDefinedPsets", "true");
        opts.AddOption("ExportUserDefinedPsetsFileName", psetFile);

        // Makes the exporter write each element's GlobalId into its IFC_GUID parameter.
        // ReadExportedElementIds later reads that parameter back to learn what went into the file.
        opts.AddOption("StoreIFCGUID", "true");
        try
        {
            // The finally block rolls the group back on every path, including a null return and an
            // exception.
            return ExportWithOptions(outputDir, opts, psetFile);
        }
        finally
        {
            // Roll the whole export session back instead of deleting selected
            // elements, families, types or the added project levels.
            RevitOperationCommit.RollBack(_doc, group);
            // This transient .txt is worthless after the export has read it.
            if (File.Exists(psetFile)) File.Delete(psetFile);
        }
    }

    /// The phase IFC export runs under, or <c>InvalidElementId</c> when the
    /// project declares none.
    internal static ElementId ExportPhaseId(Document document)
        => RevitCreatorSupport.NewestPhaseOf(document)?.Id ?? ElementId.InvalidElementId;

    /// Write the adopted source level identity into every marked native Level's
    /// Uid before export.
    private void CarryLevelIdentities()
    {
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (Level level in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
        {
            var stamp = FennoRaLevelIdentity.Read(level);
            // The schema is attached but its stamp cannot be read. Exporting would silently drop
            // the level's identity, so the export is refused instead.
            if (stamp == null && level.GetEntitySchemaGuids().Contains(FennoRaLevelIdentity.SchemaGuid))
                throw new InvalidOperationException(
                    "The identity of level '" + level.Name + "' cannot be verified for export.");
            var inherited = FennoRaStamp.InheritedLevel.IsMarked(level);
            if (inherited || stamp != null)
            {
                // Two native levels stamped with the same story Uid would bind to one storey, so
                // the export is refused.
                if (stamp != null && !claimed.Add(stamp.Value.Uid))
                    throw new InvalidOperationException(
                        "Multiple native levels claim the same story identity; export was refused.");
                // When the level only inherited an identity, carried is empty. Any Uid it holds is
                // then overwritten with an empty string rather than kept. For example, an
                // inherited level with Uid "X" ends with Uid "" before export.
                var carried = stamp?.Uid ?? string.Empty;
                var current = RevitElementIdentityStamp.ReadUid(level) ?? string.Empty;
                // A Level that only inherited a host identity uses the Uid as a
                // carrier, but it must not become an unverified storey claim.
                if (!inherited)
                    RequireReadableIdentity(level.Name, carried, current);
                WriteIdentityCarrier(
                    level, level.Name, "FennoRa_Element_Uid", carried, current);
            }
        }
    }

    /// Write each accepted element's source name and design identity into its
    /// native element before export, and collect the identities of the accepted
    /// openings.
    internal IReadOnlyList<OpeningIfcIdentity> CarryAcceptedElementIdentities()
    {
        var identities = new List<OpeningIfcIdentity>();
        var accepted = AcceptedCheckpointStorage.Read(_doc);
        if (accepted is null) return identities;
        var snapshot = accepted.Snapshot;
        var declarations = FamilyIfcExportClass.Declarations(snapshot);
        foreach (var candidate in accepted.Inventory)
        {
            var element = _doc.GetElement(candidate.NativeUniqueId);
            // Room separators are left to the separator projection and carry no identity through
            // this pass.
            if (element is null || RevitRoomSeparatorIfcProjection.IsSeparator(element)) continue;
            var identity = ElementBindingIdentity.ForSnapshot(snapshot, candidate.SourceName);
            // Every accepted element must already hold a GlobalId that matches its checkpoint,
            // otherwise the export is refused.
            if (!RevitAcceptedCheckpointCoordinator.HasNativeGlobalId(
                    element, snapshot, candidate.SourceName, candidate.Owned))
                throw new InvalidOperationException(
                    "The accepted identity of '" + candidate.SourceName + "' cannot be projected into IFC.");
            if (candidate.Owned && candidate.Supported &&
                element is FamilyInstance instance &&
                declarations.TryGetValue(candidate.SourceName, out var declaration))
                RevitFamilyIfcExportClass.Carry(instance, declaration);
            if (candidate.Owned && candidate.Supported &&
                element is Floor localFloor && RevitFlooringCovering.IsFlooring(localFloor))
                RevitFlooringCovering.StampFamilyIdentity(localFloor);
            // An opening's identity is only checked here, never written. The continue skips the
            // Uid and source-name writes below. The collected identity is projected into the file
            // after export.
            if (element is Opening exportedOpening)
            {
                RequireReadableIdentity(
                    candidate.SourceName,
                    candidate.SourceName,
                    RevitElementIdentityStamp.ReadSourceName(element));
                RequireReadableIdentity(
                    candidate.SourceName,
                    candidate.DesignUid ?? string.Empty,
                    RevitElementIdentityStamp.ReadUid(element));
                // A host is required because the opening's IFC identity is bound through its
                // host's kind and id.
                var host = exportedOpening.Host
                           ?? throw new InvalidOperationException(
                               "Accepted opening '" + candidate.SourceName + "' has no native host.");
                identities.Add(new OpeningIfcIdentity(
                    exportedOpening.Id.Value,
                    host.Id.Value,
                    RevitIfcOpeningIdentityProjection.HostKindOf(host),
                    identity.IfcGlobalId,
                    candidate.SourceName,
                    candidate.DesignUid));
                continue;
            }
            if (ElementIdentityStamp.StampsSourceName(candidate.SourceName))
                ProjectIdentity(
                    element, candidate.SourceName, "FennoRa_Element_SourceName",
                    candidate.SourceName, RevitElementIdentityStamp.ReadSourceName(element));
            var currentUid = RevitElementIdentityStamp.ReadUid(element);
            // An accepted design UID is written into the element's Uid. This refuses the write if
            // the element already carries a different readable Uid.
            if (!string.IsNullOrEmpty(candidate.DesignUid))
            {
                ProjectIdentity(
                    element, candidate.SourceName, "FennoRa_Element_Uid",
                    candidate.DesignUid, currentUid);
            }
            else if (!string.IsNullOrEmpty(currentUid))
            {
                // No design UID was accepted, so a readable Uid on the element is
                // undesigned and must not become its GlobalId.
                throw new InvalidOperationException(
                    "The readable UID of '" + candidate.SourceName +
                    "' disagrees with its accepted checkpoint.");
            }
        }
        return identities;
    }

    /// A carrier marker is never proof by itself. Refuse an existing readable
    /// parameter that disagrees with the accepted marker before writing.
    private static void RequireReadableIdentity(string name, string accepted, string? current)
    {
        // An empty or missing current value has nothing to contradict, so it passes. Only a
        // differing non-empty value refuses.
        if (!string.IsNullOrEmpty(current) && current != accepted)
            throw new InvalidOperationException(
                "The readable identity of '" + name + "' disagrees with its accepted identity.");
    }

    private static void ProjectIdentity(
        Element element, string name, string parameter, string accepted, string? current)
    {
        RequireReadableIdentity(name, accepted, current);
        WriteIdentityCarrier(element, name, parameter, accepted, current);
    }

    private static void WriteIdentityCarrier(
        Element element, string name, string parameter, string accepted, string? current)
    {
        // Skipping an equal value avoids a parameter write. Null current and empty accepted are
        // not equal, so that case still writes.
        if (current == accepted) return;
        // If two integration parameters share this name, SingleOrDefault throws instead of
        // choosing one.
        var target = element.Parameters.Cast<Parameter>().SingleOrDefault(candidate =>
            candidate.Definition.Name == parameter &&
            RevitIfcPsetParameters.IsIntegrationParameter(candidate));
        // The value is read back after Set, so a set that Revit silently altered is refused.
        if (target is null || target.IsReadOnly ||
            target.StorageType != StorageType.String ||
            !target.Set(accepted) || target.AsString() != accepted)
            throw new InvalidOperationException(
                "'" + name + "' cannot carry " + parameter + " into IFC.");
    }

    /// Run Revit's IFC export once the property-set options are in place,
    /// record which elements ended up in the file, project the carried
    /// identities and metadata into it, and return the file's path.
    private string? ExportWithOptions(string outputDir, IFCExportOptions opts, string psetFile)
    {
        // Projections that run over the written file. Each reads the document
        // before the export transaction rolls back.
        var datumLevels = new RevitIfcDatumLevelProjection(_doc);
        // Separators use the same phase that was passed to the exporter as ActivePhaseId.
        var separators = new RevitRoomSeparatorIfcProjection(_doc, ExportPhaseId(_doc));
        // Fire ratings are read inside the export transaction and carried out
        // keyed by element id.
        var fireRatings = new Dictionary<long, string>();
        RevitCurtainWallIfcProjection curtainSupport;
        IReadOnlyList<OpeningIfcIdentity> openingIdentities;
        using (var transaction = RevitDocumentWriteGuard.NewTransaction(
                   _doc,
                   FennoRaTransactionName.For(TransactionOp.IfcExport, "IFC Export")))
        {
            // The failure preprocessor must be set before Start so it records failures raised
            // during the export.
            var failures = new RevitIfcExportFailureRecorder();
            var handling = transaction.GetFailureHandlingOptions();
            handling.SetFailuresPreprocessor(failures);
            transaction.SetFailureHandlingOptions(handling);
            var status = transaction.Start();
            if (status != TransactionStatus.Started)
            {
                _log.Warning(
                    "[ifc-export] could not open a transaction (status={Status}) — skipping IFC export",
                    status);
                // The transaction never started, so there is nothing to roll back here. The outer
                // group is still rolled back by the caller's finally block.
                return null;
            }

            // Order matters. Property sets, geometry, element identities and level identities must
            // all be in the document before Document.Export reads it. The curtain-wall projection
            // is built after the element identities are carried, so it sees them.
            ImportPropertySets(psetFile);
            RevitImportPlaceholderReader.RefreshExportGeometry(_doc);
            openingIdentities = CarryAcceptedElementIdentities();
            curtainSupport = new RevitCurtainWallIfcProjection(_doc);
            CarryLevelIdentities();
            // A null resource is allowed in a using statement. When the template type is absent,
            // nothing is applied or disposed.
            using (ExporterReadsTheParameterTemplate
                       ? RevitIfcParameterTemplateScope.Apply(_doc)
                       : null)
            {
                // The name "model" is what makes expectedPath below resolve to model.ifc.
                var exportStatus = _doc.Export(outputDir, "model", opts);
                if (!exportStatus)
                {
                    // Revit refused the export: roll back everything it did and
                    // report the elements its exporter left out.
                    if (transaction.RollBack(handling) != TransactionStatus.RolledBack)
                        throw new InvalidOperationException(
                            "The refused IFC export did not finish rolling back.");
                    ExportFailures = failures.Failures;
                    _log.Warning("[ifc-export] Revit refused the IFC export");
                    LogExportFailures();
                    return null;
                }
            }

            // Read the element-to-IFC binding that Revit wrote, then roll the
            // export transaction back.
            ExportedElementIds = ReadExportedElementIds();
            // Every owned element in the file that has a fire rating carries it
            // out of the rolled-back transaction; an unspecified rating is
            // marked as such.
            foreach (var elementId in ExportedElementIds.Values.Distinct())
            {
                if (!_ownsElement(elementId)) continue;
                var element = _doc.GetElement(new ElementId(elementId));
                if (element == null) continue;
                var reading = FireRatingParameter.ReadCarrier(element);
                // None means the element has no rating to carry. NotSpecified is written as the
                // literal text "Not specified".
                if (reading.State != FireRatingState.None)
                    fireRatings.Add(elementId,
                        reading.State == FireRatingState.NotSpecified ? "Not specified" : reading.Text!);
            }

            if (transaction.RollBack(handling) != TransactionStatus.RolledBack)
                throw new InvalidOperationException(
                    "The IFC export did not finish rolling back.");
            var revitFailures = failures.Failures;
            var projectionFailures = separators.Failures;
            ExportFailures = [
                .. revitFailures,
                .. projectionFailures,
            ];
        }

        // The success path logs Revit's and the separator failures here. Projection failures added
        // later are logged where they arise.
        LogExportFailures();

        var expectedPath = Path.Combine(outputDir, "model.ifc");
        if (File.Exists(expectedPath))
        {
            // Each projection that returns a map replaces it, so later projections see the
            // previous one's rebinding. The owned metadata uses the final map.
            ExportedElementIds = curtainSupport.Project(expectedPath, ExportedElementIds);
            var openings = RevitIfcOpeningIdentityProjection.Project(
                expectedPath, openingIdentities, ExportedElementIds);
            ExportedElementIds = openings.ExportedIds;
            // OwnedMisses yields null when there is nothing to report.
            var openingMiss = ExportedProductRule.OwnedMisses("opening identity", openings.Misses);
            if (openingMiss is not null)
            {
                ExportFailures = [.. ExportFailures, openingMiss];
                _log.Warning(
                    "[ifc-export] an accepted opening has no unique exported product: {Failure}",
                    string.Join("; ", IfcExportFailureReport.Lines([openingMiss])));
            }
            // A baked-in opening is logged only and is not counted as an export failure.
            foreach (var baked in openings.BakedIntoHost)
            {
                _log.Debug(
                    "[ifc-export] opening '{Name}' carries no IFC identity: Revit bakes a {Host} cut into the host body and writes no IfcOpeningElement for it",
                    baked.SourceName, baked.HostKind);
            }
            // This projection leaves the map unchanged, so its result is not assigned.
            datumLevels.Project(expectedPath, ExportedElementIds);
            ExportedElementIds = separators.Project(expectedPath, ExportedElementIds);
            ProjectOwnedMetadata(expectedPath, fireRatings);
            _log.Information("[ifc-export] wrote {Path}", expectedPath);
            return expectedPath;
        }

        _log.Warning("[ifc-export] Document.Export produced no file at {Path}", expectedPath);
        return null;
    }

    /// <summary>
    /// Project the owned elements' group labels, fire ratings, phases and
    /// metadata into the written file, and record every projection that found
    /// no unique exported product.
    /// </summary>
    private void ProjectOwnedMetadata(string path, IReadOnlyDictionary<long, string> fireRatings)
    {
        var labels = new Dictionary<string, GroupLabel>(StringComparer.Ordinal);
        foreach (var (guid, elementId) in ExportedElementIds)
        {
            if (!_ownsElement(elementId)) continue;
            var element = _doc.GetElement(new ElementId(elementId));
            if (element == null) continue;
            var label = RevitModelGroupLabel.Read(element);
            // Elements with a null or empty label are not projected.
            if (label != null && label.Length > 0)
                labels.Add(guid, new GroupLabel(elementId, label));
        }
        var unmatched = new List<ExportedProductMiss>();
        // Elements sharing a GlobalId are absent from the map. A labelled owned one among them is
        // reported as a miss rather than dropped silently.
        unmatched.AddRange(_sharedIdentityElements
            .Where(id => _ownsElement(id) &&
                         _doc.GetElement(new ElementId(id)) is { } shared &&
                         RevitModelGroupLabel.Read(shared) is { Length: > 0 })
            .Select(id => new ExportedProductMiss(id, ExportedProductMatch.SharedGuid)));
        // The label projection refuses a label it cannot bind to exactly one
        // product; those refusals reach the export failures, not only the log.
        unmatched.AddRange(RevitIfcGroupLabelProjection.Project(path, labels));
        IReadOnlyList<ExportedProductMiss> unmatchedGroupLabels = [.. unmatched];
        var railingAxisGrids = new RevitIfcRailingAxisProjection(
            _doc, ExportedElementIds, _sharedIdentityElements);
        var cadFamilyGrids = new RevitCadFamilyIfcProjection(
            _doc, ExportedElementIds);
        var elementPinGrids = new RevitIfcElementPinProjection(
            _doc, ExportedElementIds);
        var curvedWallCutGrids = new RevitIfcCurvedWallVoidProjection(
            _doc, ExportedElementIds);

        var phaseGroups = RevitIfcExportPipeline.PhaseGroups(_doc, ExportedElementIds);

        // None of the post-pass changes the element correspondence, so the
        // guid->id map stays.
        var phasedGroups = phaseGroups.Count > 0;
        // The post-pass callback is passed only when at least one projection has work. Otherwise
        // null is passed.
        var needsPostPass = phasedGroups || railingAxisGrids.HasRailings ||
                            cadFamilyGrids.HasReceipts ||
                            elementPinGrids.HasElements ||
                            curvedWallCutGrids.HasCuts;
        RevitStandardPsetProjection.Project(
            path, ExportedElementIds, fireRatings,
            needsPostPass
                ? file =>
                {
                    if (phasedGroups)
                        RevitIfcExportPipeline.ProjectPhases(file, _doc, phaseGroups);
                    if (railingAxisGrids.HasRailings)
                        railingAxisGrids.Project(file);
                    if (cadFamilyGrids.HasReceipts)
                        cadFamilyGrids.Project(file);
                    if (elementPinGrids.HasElements)
                        elementPinGrids.Project(file);
                    if (curvedWallCutGrids.HasCuts)
                        curvedWallCutGrids.Project(file);
                }
                : null);
        var projectionFailures = new List<IfcExportFailure>();
        projectionFailures.AddRange(railingAxisGrids.Failures);
        // OfType drops the null results of OwnedMisses, so only real misses are kept.
        projectionFailures.AddRange(new[]
        {
            ExportedProductRule.OwnedMisses("group label", unmatchedGroupLabels),
            ExportedProductRule.OwnedMisses("CAD provenance", cadFamilyGrids.Misses),
        }.OfType<IfcExportFailure>());
        IReadOnlyList<IfcExportFailure> projectionFailureArray = [.. projectionFailures];
        ExportFailures = [
            .. ExportFailures,
            .. projectionFailureArray,
        ];
        // Only the failures added by this method are logged here. Earlier ones were logged
        // already.
        foreach (var line in IfcExportFailureReport.Lines(projectionFailureArray))
        {
            _log.Warning(
                "[ifc-export] a projection found no unique exported product: {Failure}", line);
        }
    }

    /// <summary>
    /// Whether the running Revit API exposes the IFC parameter template type.
    /// </summary>
    internal static bool ExporterReadsTheParameterTemplate
        => typeof(Document).Assembly.GetType("Autodesk.Revit.DB.IFCParameterTemplate") is not null;

    /// <summary>
    /// Log the elements Revit's IFC exporter left out of the file.
    /// </summary>
    private void LogExportFailures()
    {
        foreach (var line in IfcExportFailureReport.Lines(ExportFailures))
        {
            _log.Warning(
                "[ifc-export] Revit's IFC exporter left elements out of the IFC: {Failure}", line);
        }
    }

    /// <summary>
    /// Collects the IFC GlobalId of every non-type element and maps it to the
    /// element's Revit id. An identity shared by several elements is left
    /// unbound, and its elements are recorded.
    /// </summary>
    private IReadOnlyDictionary<string, long> ReadExportedElementIds()
    {
        var background = new Dictionary<string, long>(StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        using var collector = new FilteredElementCollector(_doc);
        foreach (var e in collector.WhereElementIsNotElementType())
        {
            // A curtain wall's exported identity is Revit's computed export id,
            // not the IFC_GUID parameter.
            string? ifcGuid;
            // A curtain wall's GlobalId comes from the computed export id, so its IFC_GUID
            // parameter is not consulted.
            if (e is Wall { CurtainGrid: not null })
            {
                ifcGuid = RevitAddin.Core.IfcGuidEncoder.ToIfcGuid(
                    ExportUtils.GetExportId(_doc, e.Id));
            }
            else
            {
                ifcGuid = e.get_Parameter(
                    BuiltInParameter.IFC_GUID)?.AsString();
            }
            // A missing or malformed GlobalId is skipped, so that element is left unbound.
            if (ifcGuid == null || !ElementBindingIdentity.IsValidIfcGlobalId(ifcGuid)) continue;
            if (!IfcGuidIndex.AddUnique(
                    background, ambiguous, ifcGuid, e.Id.Value,
                    out var previousElementId))
            {
                _log.Warning(
                    "[ifc-export] duplicate exported IFC identity {Guid}; " +
                    "leaving it unbound",
                    ifcGuid);
                // When AddUnique names an earlier holder, it is recorded too, so every element
                // sharing the GlobalId is reported.
                _sharedIdentityElements.Add(e.Id.Value);
                if (previousElementId is { } previous)
                    _sharedIdentityElements.Add(previous);
            }
        }
        return background;
    }

    /// <summary>
    /// Import the property-set definition file into the document, then restore
    /// the applicable entities, type and properties that each of the plugin's
    /// sets held before the import.
    /// </summary>
    private void ImportPropertySets(string psetFile)
    {
        // This snapshot must be materialised by the ToList below before ImportFromFile runs. A
        // deferred query would read the sets after the import had replaced them, and nothing of
        // the earlier state would be restored.
        var applicable = IfcUserDefinedPsets.Definitions
            .Select(definition =>
                IFCUserDefinedPropertySet.FindPropertySetByName(
                    _doc, IfcUserDefinedPsets.ExportName(definition.Name)))
            .Where(set => set != null)
            .Select(set => new
            {
                Name = set!.Name,
                PropertySetType = set.PropertySetType,
                Entities = set.GetApplicableEntities().ToList(),
                Properties = set.GetProperties().Select(property =>
                    new IFCUserDefinedProperty(
                        property.IFCPropertyName,
                        property.RevitPropertyId,
                        property.RevitPropertyName,
                        property.DataType,
                        property.PropertyType,
                        property.DataTypeDefined)).ToList(),
            })
            .ToList();

        var importedSets = IFCUserDefinedPropertySet.ImportFromFile(
            _doc, psetFile, out bool success);
        // An import that succeeds but loads no sets is treated as a rejection.
        if (!success || importedSets.Count == 0)
            throw new InvalidOperationException(
                "Revit rejected the IFC property-set definitions.");

        foreach (var owned in applicable)
        {
            var set = IFCUserDefinedPropertySet.FindPropertySetByName(
                _doc, owned.Name);
            set.SetApplicableEntities(owned.Entities);
            set.PropertySetType = owned.PropertySetType;

            // Restore each property the set held before the import, replacing
            // the imported property of the same name.
            foreach (var owned_property in owned.Properties)
            {
                // Removing first lets AddProperty put back the earlier definition in place of the
                // imported one of the same name.
                if (set.IsPropertyAMemberOfPropertySet(owned_property.IFCPropertyName))
                    set.RemoveProperty(owned_property.IFCPropertyName);
                set.AddProperty(owned_property);
            }
        }
    }

    /// <summary>Return the GlobalId Revit assigned to <paramref name="elementId"/> at export.</summary>
    public string? GlobalIdFor(long elementId)
    {
        var eid = new ElementId(elementId);
        var el = _doc.GetElement(eid);
        // An unknown element id yields null rather than an exception.
        if (el == null) return null;
        return GlobalIdFor(el);
    }

    /// <summary>
    /// An element's IFC GlobalId: its explicit identity when it carries one,
    /// otherwise the id Revit's exporter computes for it.
    /// </summary>
    internal static string GlobalIdFor(Element element)
        => GlobalIdWithSource(element).Id;

    internal static (string Id, IfcGlobalIdSource Source) GlobalIdWithSource(Element element)
    {
        var explicitId = ExplicitGlobalId(element);
        // A computed id is returned without validation. Only an explicit id is checked below.
        if (explicitId?.Id is not { } id)
        {
            // The computed id Revit's own exporter writes for an element
            // carrying no explicit identity - ExportUtils.GetExportId, encoded
            // as an IFC GUID.
            return (IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(
                    element.Document, element.Id)),
                IfcGlobalIdSource.Computed);
        }
        // An explicit but malformed GlobalId throws instead of falling back to the computed id.
        if (!ElementBindingIdentity.IsValidIfcGlobalId(id))
            throw new InvalidOperationException(
                "The element has an invalid explicit IFC GlobalId.");
        return (id, explicitId.Value.Source);
    }

    private static (string Id, IfcGlobalIdSource Source)? ExplicitGlobalId(Element element)
    {
        var native = element.get_Parameter(
            BuiltInParameter.IFC_GUID)?.AsString();
        (string Id, IfcGlobalIdSource Source)? nativeId =
            string.IsNullOrEmpty(native) ? null : (native!, IfcGlobalIdSource.Native);
        var carrier = FennoRaElementIdentity.Read(element);
        (string Id, IfcGlobalIdSource Source)? carrierId =
            string.IsNullOrEmpty(carrier)
                ? null
                : (carrier!, IfcGlobalIdSource.AdoptedUid);
        // Model curves and openings prefer the adopted Uid. All other elements prefer the native
        // parameter, and each falls back to the other.
        return CarrierFirst(element) ? (carrierId ?? nativeId) : (nativeId ?? carrierId);
    }

    /// <summary>
    /// Model curves and openings prefer their adopted identity over the native
    /// IFC GUID parameter; every other element prefers the native parameter.
    /// </summary>
    private static bool CarrierFirst(Element element)
        => element is Autodesk.Revit.DB.ModelCurve or Autodesk.Revit.DB.Opening;

    /// <summary>
    /// Reads <see cref="GlobalIdFor(Element)"/> for a caller whose side effect is
    /// optional: a read that fails is logged and yields null instead of failing
    /// the operation.
    ///
    /// With <paramref name="includeUnstamped"/> off, an element without an
    /// explicit identity reads as null instead of its computed GlobalId.
    /// </summary>
    internal static string? TryGlobalIdFor(
        Element element, ILogger log, bool includeUnstamped = true)
        => TryGlobalIdWithSource(element, log, includeUnstamped)?.Id;

    internal static (string Id, IfcGlobalIdSource Source)? TryGlobalIdWithSource(
        Element element, ILogger log, bool includeUnstamped = true)
    {
        try
        {
            // With includeUnstamped off, an element that has no explicit identity reads as null.
            // Any exception, including a malformed explicit id, is logged and yields null.
            return includeUnstamped
                ? GlobalIdWithSource(element)
                : ExplicitGlobalId(element);
        }
        catch (Exception exception)
        {
            log.Warning(exception,
                "[identity] cannot read an element's IFC identity; leaving it unbound");
            return null;
        }
    }
}
