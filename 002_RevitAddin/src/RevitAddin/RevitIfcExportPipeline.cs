/*
 * Prepares a Revit document for IFC export, runs the export and collects its failures, then undoes
 * every preparation step. All stamping runs inside one transaction group that is handed to
 * RevitOperationCommit.RollBack on every exit, so the exported file carries the stamped values
 * while the document's own changes are not kept. PhaseGroups turns the exported
 * GlobalId-to-element-id map into groups of elements sharing created and demolished phases.
 * ProjectPhases then writes those groups, plus the project's phase list, into an opened IFC file
 * as property sets. Failure ids built here come from a hash of a kind and a key, so the same kind
 * and key always give the same id.
 */
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

internal static class RevitIfcExportPipeline
{
    /// <summary>
    /// Names both the project-level phase-list set and each per-group phase set.
    /// </summary>
    private const string PhasingPset = "FennoRa_Phasing";

    /// <summary>
    /// Discards the exported ids and failures, treats no element as owned and skips recovery.
    /// </summary>
    public static string ExportWithFennoRaPsets(Document document, string outputDir, ILogger log) =>
        ExportWithFennoRaPsets(document, outputDir, log, out _, out _, null, null);

    /// <summary>
    /// Both out values are assigned only once the export has returned a path; if any step throws,
    /// the exception propagates after the rollback.
    /// </summary>
    public static string ExportWithFennoRaPsets(
        Document document,
        string outputDir,
        ILogger log,
        out IReadOnlyDictionary<string, long> exportedElementIds,
        out IReadOnlyList<IfcExportFailure> exportFailures,
        Func<long, bool>? ownsElement = null,
        ReconnectRequest? recovery = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrEmpty(outputDir);
        ArgumentNullException.ThrowIfNull(log);
        RevitDocumentWriteGuard.Demand(document);

        using var audit = new RevitNativeEffectAudit(document, null);
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(
            document,
            FennoRaTransactionName.For(TransactionOp.Export, "Prepare IFC export", null));
        // Throws before any change is made, so nothing runs outside a scope that can be rolled
        // back.
        if (group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("The IFC export preparation could not start a rollback scope.");

        using var commit = RevitOperationCommit.Watch(document, group, null);
        try
        {
            // Recovery runs first and inside the group, so its changes are rolled back with the
            // stamps.
            if (recovery is not null)
                RevitStoredProjectRecovery.PrepareExport(document, recovery);

            var exporter = new RevitIfcExporter(document, log, ownsElement);
            var refusals = new ListInapplicableIntentSink();
            new RevitIfcPsetParameters(document, log, refusals).EnsureBoundForExport();
            RevitProjectInformation.CarryLegacyConstructionTypeForExport(document, log);
            RevitSurveyFrame.MarkForExport(document);
            // With no ownership predicate, every element is treated as not owned.
            FireRatingParameter.PrepareClearsForExport(document, log, ownsElement ?? (_ => false));
            OpeningMark.MirrorMarkIntoIfcTag(document, log);
            new RevitRoomPropertyStamper(document, log).StampProperties();
            new RevitWallPropertyStamper(document, log).StampProperties();
            new RevitColumnPropertyStamper(document, log).StampProperties();
            new DoorEvacuationExitExtractor(document, log).StampExitRoles();
            new DoorOrientationExtractor(document, log).StampOrientations();
            new WindowHandExtractor(document, log).StampHands();
            RevitFamilyPlanRotation.StampForExport(document, log);
            // Yields a notice string or null; a non-null value becomes a warning failure below.
            var routedDistanceNotice = new RoutedDistanceExtractor(document, log).StampRoutedDistances();

            // The export runs after every stamp so the written file sees the stamped values.
            var path = exporter.ExportToIfc(outputDir);
            exportedElementIds = exporter.ExportedElementIds;
            // Order is exporter failures, then binding refusals as errors, then at most one
            // routed-distance warning.
            exportFailures =
            [
                .. exporter.ExportFailures,
                .. refusals.Drain().InapplicableIntents.Select(BindingRefusalFailure),
                .. RoutedDistanceNotice(routedDistanceNotice),
            ];
            return path;
        }
        finally
        {
            RevitOperationCommit.RollBack(document, group);
        }
    }

    /// <summary>
    /// Element ids that no longer resolve, elements without phases and rooms are dropped before
    /// grouping; the string keys are the GlobalIds that ProjectPhases matches against the IFC file.
    /// </summary>
    internal static IReadOnlyDictionary<PhaseNames, IReadOnlyList<string>> PhaseGroups(
        Document document,
        IReadOnlyDictionary<string, long> exportedIds) =>
        PhasePlan.CarrierGroups(
            exportedIds
                .Select(pair => (pair.Key, Element: document.GetElement(new ElementId(pair.Value))))
                .Where(pair => pair.Element is { } element && element.HasPhases() && element is not Room)
                .Select(pair => (pair.Key, RevitTrackedFieldReader.PhasesOf(pair.Element))),
            RevitTrackedFieldReader.PhaseNamesOf(document));

    internal static void ProjectPhases(
        IFCFile file,
        Document document,
        IReadOnlyDictionary<PhaseNames, IReadOnlyList<string>> groups)
    {
        var phaseNames = RevitTrackedFieldReader.PhaseNamesOf(document);
        // GlobalIds held by more than one IfcObject are discarded: if two instances share "X", the
        // group count is 2 and "X" maps to nothing.
        var products = file.GetInstances("IfcObject", true)
            .GroupBy(item => RevitIfcFileProjection.Text(item, "GlobalId"), StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);

        // Single throws unless the file holds exactly one IfcProject.
        var project = file.GetInstances("IfcProject", false).Single();
        RevitIfcFileProjection.AddPropertySet(
            file,
            project,
            PhasingPset,
            [RevitIfcFileProjection.Property(file, "FennoRa_Phases", IFCData.CreateStringOfType(PhasePlan.PhaseListText(phaseNames), "IfcText"))]);

        foreach (var (phases, ids) in groups)
        {
            // Ids missing from the file are skipped, and a group with no matching product adds no
            // relation.
            HashSet<IFCAnyHandle> related = [.. ids.Where(products.ContainsKey).Select(id => products[id])];
            if (related.Count == 0)
                continue;

            // When a group has neither phase, its set is still written with no properties.
            HashSet<IFCAnyHandle> properties = [];
            if (phases.Created is { } created)
                properties.Add(RevitIfcFileProjection.TextProperty(file, "PhaseCreated", created));
            if (phases.Demolished is { } demolished)
                properties.Add(RevitIfcFileProjection.TextProperty(file, "PhaseDemolished", demolished));

            var pset = RevitIfcFileProjection.Root(file, "IfcPropertySet");
            pset.SetAttribute("Name", PhasingPset);
            pset.SetAttribute("HasProperties", properties);
            var relation = RevitIfcFileProjection.Root(file, "IfcRelDefinesByProperties");
            relation.SetAttribute("RelatingPropertyDefinition", pset);
            relation.SetAttribute("RelatedObjects", related);
        }
    }

    /// <summary>
    /// A binding refusal becomes an error keyed by the refusal's key, carrying no element ids.
    /// </summary>
    private static IfcExportFailure BindingRefusalFailure(InapplicableIntent refusal) =>
        ExportFailure("binding", refusal.Key, "Error", refusal.Reason);

    private static IfcExportFailure[] RoutedDistanceNotice(string? notice) =>
        notice is null ? [] : [ExportFailure("routed-distance", notice, "Warning", notice)];

    private static IfcExportFailure ExportFailure(string kind, string key, string severity, string description) => new()
    {
        FailureId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("FennoRa:ifc-export-" + kind + ":" + key))).ToString(),
        Severity = severity,
        Description = description,
        ElementIds = [],
    };
}
