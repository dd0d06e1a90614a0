/*
 * Turns element commands into new model elements and removes elements without losing native data a
 * person entered. Create screens a command for declined intents and refused plans, then runs one
 * attempt. It retries once without the identity attempt when the native create itself failed,
 * settles wall join reporting, and records only applied results with preservation. DeleteGuarded
 * finds the ids a delete may take and refuses when native data would be lost. It captures the
 * piping system, neighboring walls and curtain facets, then deletes inside a transaction that
 * rolls back when Revit removes more than the allowed ids. The remaining helpers capture hosts and
 * bounded rooms for preservation and convert between meters and Revit's feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates the model elements the rules compile to, and deletes them under guards that keep
/// the native data a person entered.
/// </summary>
public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
{
    /// <summary>The state one create shares with its attempts.</summary>
    private sealed partial class CreateAttempt
    {
        public RevitElementCreator Creator = null!;
        public UpdateContext Context = default!;
        /// <summary>
        /// Holds the inapplicable-intent report mark taken before the first attempt, or 0 when no
        /// intent tracker is set.
        /// </summary>
        public long FirstAttempt;
        /// <summary>
        /// Begun in Create before any attempt and disposed in its finally block, so it spans both
        /// attempts and any throw between them.
        /// </summary>
        public IDisposable? Rollbacks;
        /// <summary>
        /// Create resets this and SettleReason once, before the first attempt; a retry shares
        /// whatever the first attempt left in them.
        /// </summary>
        public bool JoinsKeptMoving;
        public string? SettleReason;
    }

    public CreateResult Create(IElementCommand command, UpdateContext context)
    {
        var that = new CreateAttempt { Creator = this, Context = context };
        ArgumentNullException.ThrowIfNull(command);
        // A declined curtain wall command returns without writing anything; the `with` copy
        // relabels the declined intent's field as "create".
        if (CurtainWallQualification.Observe(command, _inapplicableIntents) is { } declined)
            return CreateResult.HeldOutWith(declined with { Field = "create" });
        if (HeldBehindARefusedPlan(command) is { } held)
            return held;
        // The stopwatch exists only when verbose opening tracing is on; otherwise sw stays null
        // and TraceApply is skipped below.
        var sw = RevitCreatorSupport.OpeningOutcomes.Verbose ? System.Diagnostics.Stopwatch.StartNew() : null;
        // Only a wall create under active preservation gets an identity attempt; every other
        // command lands without one.
        WallIdentityAttempt? identity = command is CreateWallCommand && _preservation is not null ? new() : null;
        that.FirstAttempt = _inapplicableIntents?.ReportMark ?? 0;
        that.Rollbacks = RevitCreatorSupport.Rollbacks.Begin();
        try
        {
            that.JoinsKeptMoving = false;
            that.SettleReason = null;
            var result = that.AttemptCore(command, identity);
            // The retry runs only when the first attempt failed and its identity attempt both ran
            // and saw the native create fail. The second attempt passes no identity, so it cannot
            // loop.
            if (result.Status == CreateStatus.Failed && identity is { Attempted: true, NativeCreateFailed: true })
            {
                result = that.AttemptCore(command, null);
            }
            // A wall that did not apply goes through join-held-square qualification. An applied
            // wall instead clears any earlier join_held_square report for its source name.
            if (result.Status != CreateStatus.Applied && command is CreateWallCommand wall)
            {
                result = that.QualifyJoinHeldSquare(wall, result);
            }
            else if (result.Status == CreateStatus.Applied && command is CreateWallCommand)
            {
                _inapplicableIntents?.ReportClean(command.SourceName, "join_held_square");
            }
            // Only an applied result is recorded as this pass's creation (the evidence its later
            // delete is judged by) and marked as written. Held-out, refused and failed results
            // record nothing.
            if (result.Status == CreateStatus.Applied)
            {
                _preservation?.RecordCreated(result.ElementId);
                NoteWritten(result.ElementId);
            }
            if (sw is { })
                TraceApply(sw, "create", command, result.Status.ToString(), result.Status == CreateStatus.Applied);
            return result;
        }
        finally
        {
            // Disposing here ends the rollback scope whether the attempts return, fail or throw.
            that.Rollbacks?.Dispose();
        }
    }

    /// <summary>
    /// Returns a predicate that says whether an element id counts as owned for this command's step.
    /// By default it is the named-survival check of the active document.
    /// </summary>
    private Func<long, bool> StepOwnership(IElementCommand command)
    {
        var namedSurvived = OwnedInActiveDocument();
        // The plain check is kept when preservation is off, no document is active, or
        // HostedWriteOwnership does not apply. Whether the declared host is currently a Wall is
        // passed in to decide that.
        if (_preservation is not { } p || _activeDocument is not { } doc
            || !HostedWriteOwnership.Applies(command, DeclaredHost(doc, command) is Wall))
            return namedSurvived;
        // A hosted write under a declared wall: ownership weighs whether the id is still a wall
        // and whether preservation created it, and falls back to the named check.
        return id => HostedWriteOwnership.Owns(doc.GetElement(new ElementId(id)) is Wall, p.OwnsCreated(id), () => namedSurvived(id));
    }

    /// <summary>
    /// Resolves the command's host source name to an element id through the resolver. Returns null
    /// when the command names no host, no resolver is set, or the resolver gives no id.
    /// </summary>
    private Element? DeclaredHost(Document document, IElementCommand command)
    {
        if (command.HostSourceName is not { } name || _hostResolver?.Invoke(name) is not { } hostId)
            return null;
        return document.GetElement(new ElementId(hostId));
    }

    /// <summary>
    /// Captures the declared host, and the host of the element just written, so preservation can
    /// refuse a change to their protected state. Null when preservation is off, no document is
    /// active, or the command names no host.
    /// </summary>
    private RevitNativePreservation.Observation? CaptureDeclaredHost(IElementCommand command, long? written = null)
    {
        if (_preservation is null || _activeDocument is not { } document || command.HostSourceName is null)
            return null;
        var named = DeclaredHost(document, command);
        // For a family instance the host counts only when it is not a Level, so level-based
        // placements capture no host. An opening's host always counts, and any other element
        // yields none.
        var written_host = written is { } id
            ? document.GetElement(new ElementId(id)) switch
            {
                FamilyInstance instance => instance.Host is Level ? null : instance.Host,
                Opening opening => opening.Host,
                _ => null,
            }
            : null;
        // The declared and written hosts are merged after nulls are dropped, duplicates removed by
        // id and the written element itself excluded. The final flag is true only for slab
        // opening, opening and family commands.
        return RevitNativePreservation.Combine([.. new[] { named, written_host }
            .OfType<Element>().DistinctBy(host => host.Id.Value).Where(host => host.Id.Value != written)
            .Select(host => _preservation.CaptureHost(host, written, reason =>
                _log.Warning("forward apply: {Name} changed its host's protected state: {Reason}",
                    command.SourceName, reason),
                command is CreateSlabOpeningCommand or CreateOpeningCommand or CreateFamilyCommand))]);
    }

    /// <summary>Records the elements written in the active document.</summary>
    private void NoteWritten(params long[] elementIds)
    {
        // Without an active document the written ids are not passed to the stairs tracker at all.
        if (_activeDocument is { } document)
            _stairs.ElementsWritten(document, elementIds);
    }

    private RevitNativePreservation.Observation[] CaptureRoomsBoundedBy(Document document, IElementCommand command)
    {
        // The reach comes from the command and the bounding box its host has before the write;
        // with no reach, no room is captured.
        if (BoundedRoomReach.Of(command, StandsNow(document, command)) is not { } reach)
            return [];
        // The reach is in meters, but Revit filters work in feet, so both corners are converted
        // before building the outline.
        using var byReach = new BoundingBoxIntersectsFilter(new Outline(Feet(reach.Min), Feet(reach.Max)));
        var owned = OwnedInActiveDocument();
        return new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .WherePasses(byReach)
            .ToElements()
            .Select(room => _preservation!.Capture(room, NativeRelations.Releases(NativeRelation.Program, null, owned(room.Id.Value), room.Pinned), reason =>
                _log.Warning("forward apply: bounded room preservation refused {Name}: {Reason}", command.SourceName, reason)))
            .ToArray();

        static XYZ Feet(PointXYZ meters) => new(
            RevitLengthUnits.ToFeet(meters.X),
            RevitLengthUnits.ToFeet(meters.Y),
            RevitLengthUnits.ToFeet(meters.Z));
    }

    /// <summary>
    /// Where the command's resolved host stands now, in meters, read before the write. Null when
    /// no resolver, no host or no bounding box is there.
    /// </summary>
    private MeterBox? StandsNow(Document document, IElementCommand command)
    {
        // The resolver is asked for the command's own source name here, not its host source name.
        if (_hostResolver?.Invoke(command.SourceName) is not { } hostId)
            return null;
        // Passing null to get_BoundingBox asks for the model box rather than one tied to a view.
        var box = document.GetElement(new ElementId(hostId))?.get_BoundingBox(null);
        if (box is null)
            return null;

        static PointXYZ Meters(XYZ feet) => new(
            RevitLengthUnits.ToMeters(feet.X),
            RevitLengthUnits.ToMeters(feet.Y),
            RevitLengthUnits.ToMeters(feet.Z));

        return new MeterBox(Meters(box.Min), Meters(box.Max));
    }

    /// <summary>
    /// The reach a wall command bounds, in feet. <paramref name="updated"/>'s location curve
    /// supplies the endpoints; without one the request alone bounds the reach.
    /// </summary>
    private static Outline WallReach(CreateWallCommand wall, Wall? updated, bool belowBase = false)
    {
        static PointXYZ Meters(XYZ feet) => new(
            RevitLengthUnits.ToMeters(feet.X),
            RevitLengthUnits.ToMeters(feet.Y),
            RevitLengthUnits.ToMeters(feet.Z));

        // The span holds the two endpoints of the updated wall's location curve in meters. It is
        // empty when no wall is given or the wall has no location curve, and the request alone
        // then bounds the reach.
        var span = updated?.Location is LocationCurve curve && curve.Curve is { } line
            ? new[] { Meters(line.GetEndPoint(0)), Meters(line.GetEndPoint(1)) }
            : [];

        // The reach is computed in meters from the request and the span, then turned back into
        // feet for the outline.
        var reach = PreexistingWallReach.ReachOf(wall, span, belowBase);

        static XYZ Feet(double x, double y, double z) => new(
            RevitLengthUnits.ToFeet(x),
            RevitLengthUnits.ToFeet(y),
            RevitLengthUnits.ToFeet(z));

        return new Outline(
            Feet(reach.MinX, reach.MinY, reach.MinZ),
            Feet(reach.MaxX, reach.MaxY, reach.MaxZ));
    }

    /// <summary>
    /// A curved curtain wall's replacement must keep the original panels' native type. Any other
    /// pair keeps <paramref name="preservesRoot"/>. Null, with <paramref name="reason"/> set, when
    /// the original panels have no single readable type to keep.
    /// </summary>
    private Func<Element, bool>? PreserveCurvedPanelTypes(Element original, IElementCommand target, Func<Element, bool> preservesRoot, out string reason)
    {
        reason = string.Empty;
        // The extra rule applies only when an existing curtain wall with a grid meets a curtain
        // wall command. Either the requested curve must be curved or the existing location must be
        // an arc or ellipse; every other pair returns preservesRoot unchanged and leaves reason
        // empty.
        if (original is not Wall { CurtainGrid: not null } wall || target is not CreateCurtainWallCommand curtain
            || (!curtain.LocationCurveIsCurved && wall.Location is not LocationCurve { Curve: Arc or Ellipse }))
            return preservesRoot;
        // Panel types are compared by the UniqueId of each panel's type element.
        var panelType = CurtainPanelTypePreservation.UniformType(NativePanelTypes(wall));
        if (panelType is null)
        {
            reason = "The existing curtain panels do not have one readable native type that a geometric rebuild can preserve.";
            return null;
        }
        // The returned predicate requires the root rule first, then a rebuilt curtain wall whose
        // panels retain the captured type. A match clears the report, and a mismatch records a
        // high-severity inapplicable intent and rejects the replacement.
        return replacement =>
        {
            if (!preservesRoot(replacement))
                return false;
            if (replacement is Wall { CurtainGrid: not null } rebuilt
                && CurtainPanelTypePreservation.Retains(panelType, NativePanelTypes(rebuilt)))
            {
                _inapplicableIntents?.ReportClean(curtain.SourceName, "family_type.panel_type");
                return true;
            }
            _inapplicableIntents?.Report(new InapplicableIntent(
                curtain.SourceName, "family_type.panel_type",
                "a geometric rebuild retaining the existing native panel type",
                "the original wall and panels retained",
                "The generated replacement would change the existing native panel type. Lanlafen AI kept the original wall and panels.",
                "high", null, null, null));
            return false;
        };
    }

    /// <summary>
    /// Grid members that are not Panels map to null entries, and the null-forgiving operator only
    /// silences the compiler, so the array can hold nulls.
    /// </summary>
    private static string[] NativePanelTypes(Wall wall) =>
        wall.CurtainGrid.GetPanelIds()
            .Select(id => wall.Document.GetElement(id) is Panel panel
                ? wall.Document.GetElement(panel.GetTypeId())?.UniqueId
                : null)
            .ToArray()!;

    /// <summary>
    /// Deletes one element with its parts, refusing when that would lose native data a person
    /// entered, and rolling back when Revit's delete also takes what is not its parts.
    /// </summary>
    private RevitAddin.Core.DeleteOutcome DeleteGuarded(long elementId, string sourceName, bool replaced,
        IReadOnlySet<long>? provenParts = null, RevitReadOnlyFamilyValues? requiredOnReplacement = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceName);
        var doc = _activeDocument;
        // With no active document the delete is deferred, not failed, and nothing is written.
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring delete {Id} ({Name})", elementId, sourceName);
            return RevitAddin.Core.DeleteOutcome.Deferred;
        }
        var target = new ElementId(elementId);
        // An id that already resolves to nothing counts as an applied delete that removed no ids.
        if (doc.GetElement(target) is null)
        {
            _log.Debug("forward apply: element {Id} ({Name}) already gone; delete is a no-op", elementId, sourceName);
            return RevitAddin.Core.DeleteOutcome.Applied(Array.Empty<long>());
        }
        // The element is noted as written before any guard runs, so a refused or rolled-back
        // delete is still noted.
        NoteWritten(elementId);
        try
        {
            var element = doc.GetElement(target);
            // The closure holds the ids this delete may take: the element and its qualified parts.
            // It also yields any piping system that must be watched.
            var allowed = QualifiedDeletionClosure(doc, element, provenParts, out var pipingSystem);
            var pipingSystemId = pipingSystem?.Id.Value;
            var refusal = NativeDeletionRefusal(doc, element, allowed, replaced, requiredOnReplacement);
            if (refusal != RevitAddin.Core.ReplacementRefusal.None)
            {
                // On refusal, the dependents outside the closure are logged, and their category
                // names are returned with the refusal.
                var beyond = element.GetDependentElements(null)
                    .Select(dependent => dependent.Value)
                    .Where(dependent => !allowed.Contains(dependent))
                    .ToArray();
                _log.Warning("forward apply: delete {Id} ({Name}) refused: it would lose native data of a person's ({Refusal}); {Loss}",
                    elementId, sourceName, refusal, DescribeLoss(doc, beyond, allowed, elementId));
                return RevitAddin.Core.DeleteOutcome.NotPreserved(refusal, CategoriesOf(doc, beyond));
            }
            // The piping system is captured before the delete, with only its own id in scope.
            var systemCapture = pipingSystem is not null
                ? _preservation!.Capture(pipingSystem, Array.Empty<ElementField>(), null, new HashSet<long> { pipingSystem.Id.Value })
                : null;
            // A door that fills a curtain grid cell is not deleted here; EmptyCurtainCell handles
            // it instead.
            if (element is FamilyInstance door && RevitCurtainGridCells.IsDoor(door) && RevitCurtainGridCells.FillsACell(door))
                return EmptyCurtainCell(doc, door, sourceName);
            var neighbors = element is Wall wall
                ? CaptureDeletedWallNeighbors(doc, wall, sourceName)
                : Array.Empty<RevitNativePreservation.Observation>();
            // The panel facet shapes of a curtain wall are added to the allowed closure and
            // deleted together with the wall, so their removal is not treated as unexpected.
            IReadOnlyList<ElementId> facets = element is Wall curtainWall && RevitCurtainGridCells.IsCurtainWall(curtainWall)
                ? RevitCurtainWallCreator.FindPanelFacetIds(doc, curtainWall)
                : Array.Empty<ElementId>();
            foreach (var facet in facets)
                allowed.Add(facet.Value);
            var facetCaptures = facets
                .Select(facet => doc.GetElement(facet))
                .OfType<DirectShape>()
                .Select(shape => _preservation!.Capture(shape, Array.Empty<ElementField>(), null, new HashSet<long> { shape.Id.Value }))
                .ToArray();

            ICollection<ElementId> removed;
            using (var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Delete, "Element", sourceName)))
            {
                transaction.Start();
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
                // Clearing failures after a rollback keeps suppressed failure messages from
                // surviving the rollback below.
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                // Document.Delete returns every id it removed, including dependents Revit removed
                // along with the target.
                removed = facets.Count > 0 ? doc.Delete(facets.Prepend(target).ToList()) : doc.Delete(target);
                // Every removed id must be in the closure. For example, with allowed {10, 11} and
                // removed {10, 11, 42}, id 42 is unexpected and the whole delete is rolled back as
                // DependentData.
                var unexpected = removed
                    .Select(deleted => deleted.Value)
                    .Where(deleted => !allowed.Contains(deleted))
                    .ToArray();
                if (unexpected.Length != 0)
                {
                    transaction.RollBack();
                    _log.Warning("forward apply: delete {Id} ({Name}) rolled back: Revit's delete also took what is not its parts: [{Unexpected}]",
                        elementId, sourceName, string.Join(", ", unexpected.Select(unexpectedId => DescribeElement(doc, unexpectedId))));
                    return RevitAddin.Core.DeleteOutcome.NotPreserved(
                        RevitAddin.Core.ReplacementRefusal.DependentData, CategoriesOf(doc, unexpected));
                }
                var status = transaction.Commit();
                // A commit that does not report Committed is a failed delete, and nothing is
                // recorded with preservation.
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning("forward apply: delete {Id} ({Name}) not committed (status={Status})", elementId, sourceName, status);
                    return RevitAddin.Core.DeleteOutcome.Failed;
                }
            }

            var removedIds = removed.Select(removedId => removedId.Value);
            // The piping system's id is added only when that system no longer exists after the
            // commit; Distinct keeps it from appearing twice.
            IEnumerable<long> removedSystem = pipingSystemId is { } systemId && doc.GetElement(new ElementId(systemId)) is null
                ? [systemId]
                : [];
            var committed = removedIds.Concat(removedSystem).Distinct().ToArray();
            _log.Information("forward apply: deleted {Id} ({Name}); removed [{Removed}]; unjoined [{Unjoined}]",
                elementId, sourceName, string.Join(", ", committed),
                string.Join(", ", neighbors.SelectMany(neighbor => neighbor.Scope).Distinct()));
            // Preservation records the deletion and enlists the system, neighbor and facet
            // captures. It also gets a requirement, checked later, that every committed id still
            // resolves to nothing.
            _preservation!.RecordDeleted(committed);
            if (systemCapture is not null)
                _preservation.Enlist(systemCapture);
            foreach (var neighbor in neighbors)
                _preservation.Enlist(neighbor);
            foreach (var facetCapture in facetCaptures)
                _preservation.Enlist(facetCapture);
            _preservation.Require(() => committed.All(removedId => doc.GetElement(new ElementId(removedId)) is null));
            return RevitAddin.Core.DeleteOutcome.Applied(committed);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown inside the transaction block after the using
            // block disposes the transaction, is logged and returned as Failed.
            _log.Error(ex, "forward apply: Document.Delete failed for {Id} ({Name})", elementId, sourceName);
            return RevitAddin.Core.DeleteOutcome.Failed;
        }
    }

    private static string DescribeLoss(Document document, IEnumerable<long> beyond, IReadOnlySet<long> closure, long originalId)
    {
        // Lists each part other than the original: a part that no longer exists shows as gone, and
        // a part with no person's data is dropped.
        var parts = closure
            .Where(part => part != originalId)
            .Select(part =>
            {
                var element = document.GetElement(new ElementId(part));
                if (element is null)
                    return $"{part}: gone";
                var data = RevitReplacementProtection.HumanDataOfAPart(element);
                return data is null ? null : DescribeElement(document, part) + ": " + data;
            })
            .OfType<string>()
            .ToArray();
        return $"dependents beyond its parts: [{string.Join(", ", beyond.Select(dependent => DescribeElement(document, dependent)))}]; "
            + $"parts with a person's data: [{string.Join(", ", parts)}]";
    }

    /// <summary>
    /// Gives the distinct, non-empty category names of the ids in ordinal order, skipping missing
    /// elements and elements without a category.
    /// </summary>
    private static string[] CategoriesOf(Document document, IEnumerable<long> ids) =>
        ids.Select(id => document.GetElement(new ElementId(id))?.Category?.Name)
            .OfType<string>()
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
}
