using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin
{
    public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
    {
        // Rewrite a legacy framing member's section justification to Center so its section sits
        // on its design line. Only a member that is unpinned, structural framing, has a location
        // line and is judged by ElementUpdatePlan.CentersLegacyFraming qualifies; the write runs
        // in its own preserved step and reports whether it landed.
        public bool CenterLegacyFraming(long elementId, IElementCommand target, UpdateContext context)
        {
            ArgumentNullException.ThrowIfNull(target);
            try
            {
                // The chain short-circuits, so the plan's judgement runs last and only sees an
                // unpinned structural framing member that has a location line.
                if (FramingDesign.Of(target) is not null &&
                    _activeDocument is { } doc &&
                    doc.GetElement(new ElementId(elementId)) is FamilyInstance framing &&
                    !framing.Pinned &&
                    RevitTrackedFieldReader.CategoryOf(framing) is BuiltInCategory.OST_StructuralFraming &&
                    RevitLocationLine.Read(framing) is { } curve &&
                    ElementUpdatePlan.CentersLegacyFraming(target, context, new FramingRawPlacement(
                        RevitFramingAxis.JustificationOf(framing), curve,
                        RevitFramingAxis.OffsetOf(framing, null), RevitCreatorSupport.LevelCandidatesOf(doc))))
                {
                    // Only a true result from the step counts as centred. A refusal of the step
                    // maps to false.
                    var centered = ExecutePreservedStep(
                        FennoRaTransactionName.For(TransactionOp.Update, "Structural Framing", target.SourceName),
                        () => CenterInStep(doc, framing, curve, target.SourceName),
                        landed => landed,
                        _ => false);
                    if (centered)
                    {
                        // The step wrote outside the line-apply's scope, so record the edit as ours.
                        NoteWritten(new long[] { elementId });
                        _log.Information(
                            "forward apply: {Kind} {Name} (ElementId={Id}) was Top-justified from an earlier Lanlafen AI create; set its z Justification to Center, its curve kept, so its section now sits on its design line",
                            target.Kind, target.SourceName, elementId);
                    }
                    else
                    {
                        _log.Warning("forward apply: {Kind} {Name} (ElementId={Id}) could not be centered; its line is kept as Revit holds it",
                            target.Kind, target.SourceName, elementId);
                    }
                    return centered;
                }
                // A member that fails any check is left alone without a write or a log entry.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the step, yields false and leaves the member
                // unchanged.
                _log.Error(ex, "forward apply: centering legacy framing {Name} threw; it is left as it stands", target.SourceName);
                return false;
            }
        }

        // The centering's own transaction: the justification write must commit, the curve must
        // stay where it was, and the captured metadata must verify before the observation is accepted.
        private bool CenterInStep(Document document, FamilyInstance framing, ElementAxis curve, string subject)
        {
            // The observation is captured before the transaction starts, so it holds the member's
            // state from before the justification write.
            var capture = _preservation.CaptureMetadataObservation(
                [framing],
                new HashSet<Guid>(),
                null,
                new HashSet<long> { -1152364L });
            using var t = RevitDocumentWriteGuard.NewTransaction(document,
                FennoRaTransactionName.For(TransactionOp.Update, "Structural Framing", subject));
            t.Start();
            RevitInPlaceWrite.Suppress(t);
            // The order matters: commit is attempted only after the justification write reported
            // no error, and the curve and metadata are checked only after commit. Any failure
            // returns false, and disposing a started transaction that never committed rolls it
            // back, so a failed centering leaves the member unchanged.
            if (RevitFramingAxis.PlaceSection(framing, FramingZJustification.Center, curve) is not null
                || t.Commit() != TransactionStatus.Committed
                || !curve.Matches(RevitLocationLine.Read(framing), LocationCurveToleranceFeet)
                || !capture.Verify())
                return false;
            // The observation is accepted only once the commit, the curve check and the metadata
            // check have all passed.
            AcceptNativeObservation(capture);
            return true;
        }

        // A member's deletion closure joined with its proven parts (piping systems excluded). When
        // the original is a pipe, its piping system is taken out of the closure and only put back,
        // and named in `generatedSystem`, when its removal is not refused.
        internal HashSet<long> QualifiedDeletionClosure(
            Document document,
            Element original,
            IReadOnlySet<long> provenParts,
            out PipingSystem? generatedSystem)
        {
            var closure = RevitReplacementProtection.DeletionClosure(document, original);
            // Proven parts that are piping systems are filtered out so the pipe branch below alone
            // decides the system's fate. A null set counts as empty, and an id with no element in
            // the document is kept.
            closure.UnionWith((provenParts ?? new HashSet<long>()).Where(id => document.GetElement(new ElementId(id)) is not PipingSystem));
            generatedSystem = null;
            if (original is Autodesk.Revit.DB.Plumbing.Pipe replaced &&
                replaced.MEPSystem is PipingSystem system)
            {
                // The system is taken out even when the deletion closure itself brought it in. It
                // is put back only when its removal is not refused, so a refused piping system is
                // never deleted alongside the pipe.
                closure.Remove(system.Id.Value);
                if (_mepCurves.GeneratedSystemRemovalRefusal(replaced) is null)
                {
                    generatedSystem = system; closure.Add(system.Id.Value);
                }
            }
            return closure;
        }

        // The target's "held when the plan was made" result, or null when nothing refused it.
        private CreateResult? HeldBehindARefusedPlan(IElementCommand command)
        {
            CreateRoomCommand? room;
            Document? document;
            // Null covers three cases: a non-room command, no active document, or a room that no
            // refusal holds.
            if ((room = command as CreateRoomCommand) is null ||
                (document = _activeDocument) is null ||
                FloorPlanRefusals.HeldRoom(document, room) is not { } held)
                return null;
            return CreateResult.HeldOutWith(held);
        }

        // Capture the walls a wall command may disturb: walls within the wall's reach and, for an
        // update, walls joined to the updated wall. A neighbor with releases has its current ends
        // recorded in `slidable` so a later slide can be reported. Non-wall commands capture the
        // rooms they bound instead.
        private RevitNativePreservation.Observation[] CaptureJoinNeighbors(
            IElementCommand command, Wall? updated = null,
            List<(Wall Wall, XYZ PreviousStart, XYZ PreviousEnd)>? slidable = null)
        {
            if (_preservation is null || _activeDocument is not { } doc)
                return Array.Empty<RevitNativePreservation.Observation>();
            // A non-wall command captures the rooms it bounds instead of walls.
            if (command is not CreateWallCommand wall)
                return CaptureRoomsBoundedBy(doc, command);
            var owned = OwnedInActiveDocument();
            // The filter is disposable and is freed when the method returns.
            using var boundingBoxIntersects = new BoundingBoxIntersectsFilter(WallReach(wall, updated, false));
            var updatedElement = updated is null
                ? (IEnumerable<Autodesk.Revit.DB.Element>)Array.Empty<Autodesk.Revit.DB.Wall>()
                : JoinGeometryUtils.GetJoinedElements(doc, updated).Select(doc.GetElement).OfType<Autodesk.Revit.DB.Wall>();

            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Wall))
                .WherePasses(boundingBoxIntersects)
                .ToElements()
                .Concat(updatedElement)
                .Where(neighbor => neighbor.Id != updated?.Id)
                .DistinctBy(neighbor => neighbor.Id)
                .Select(neighbor =>
                {
                    // The releases depend on whether the neighbor is ours and whether it is
                    // pinned. Only a neighbor with at least one release has its ends recorded.
                    var releases = NativeRelations.Releases(NativeRelation.Connectivity, null, owned(neighbor.Id.Value), neighbor.Pinned);

                    // Record the ends of a released neighbor so its slide can be reported later.
                    if (releases.Length > 0
                        && slidable is not null
                        && neighbor is Autodesk.Revit.DB.Wall ends
                        && RevitWallCreator.Ends(ends) is { } sides)
                        slidable.Add((ends, sides.Item1, sides.Item2));
                    // A refusal is logged under the command's source name, not the neighbor's.
                    return _preservation.Capture(neighbor, releases,
                        reason => _log.Warning(
                            "forward apply: join neighbor preservation refused {Name}: {Reason}",
                            wall.SourceName, reason),
                        null, null, null, false, null, false, null, false);
                })
                .ToArray();
        }

        // Report every named wall whose end moved away from its recorded position.
        private void ReportSlidNeighborEnds(IEnumerable<(Wall Wall, XYZ PreviousStart, XYZ PreviousEnd)> slidable)
        {
            // A wall deleted since its ends were recorded, or one carrying no source name, is
            // skipped. Only a wall whose end actually moved produces a finding.
            foreach (var (wall, start, end) in slidable)
                if (wall.IsValidObject && RevitElementIdentityStamp.ReadSourceName(wall) is { } name &&
                    RevitWallCreator.MovedEnd(wall, name, start, end) is { } moved)
                    _inapplicableIntents?.Report(WallEndDisplacement.Finding(moved.Item1, moved.Item2, moved.Item3, moved.Item4));
        }

        // The walls the member's deletion disturbs: walls joined to it and walls joined at either
        // end of its location curve, one observation per neighbor.
        private RevitNativePreservation.Observation[] CaptureDeletedWallNeighbors(
            Document document,
            Autodesk.Revit.DB.Wall deleted,
            string sourceName)
        {
            if (_preservation is null)
                return Array.Empty<RevitNativePreservation.Observation>();
            var owned = OwnedInActiveDocument();
            var neighbors = JoinGeometryUtils.GetJoinedElements(document, deleted)
                .Select(document.GetElement)
                .OfType<Autodesk.Revit.DB.Wall>();
            if (deleted.Location is LocationCurve location)
            {
                // Ends 0 and 1 are the two ends of the location curve, so walls joined end-to-end
                // are caught even when they are not geometry-joined.
                var extents = Enumerable.Range(0, 2)
                    .SelectMany(end => location.get_ElementsAtJoin(end).Cast<Autodesk.Revit.DB.Element>());
                neighbors = neighbors.Concat(extents.OfType<Autodesk.Revit.DB.Wall>());
            }
            return neighbors
                .Where(neighbor => neighbor.Id != deleted.Id)
                .DistinctBy(neighbor => neighbor.Id.Value)
                .Select(neighbor =>
                {
                    var releases = NativeRelations.Releases(
                        NativeRelation.Connectivity,
                        null,
                        owned(neighbor.Id.Value),
                        neighbor.Pinned);
                    return _preservation.Capture(
                        neighbor,
                        releases,
                        reason => _log.Warning(
                            "forward apply: deleted wall neighbor preservation refused {Name}: {Reason}",
                            sourceName,
                            reason),
                        null, null, null, false, null, false, null, false);
                })
                .ToArray();
        }

        // After a replacement opening has landed, check its family type against the authored one:
        // null when the type is not authorized or fits, otherwise the refusal and the type gap.
        private static (string Family, string Type)? LandedTypeRefusal(
            Document document, IElementCommand target, UpdateContext context,
            ReplacePlan plan, CreateResult created)
        {
            // The check is skipped unless the target is an opening, the family type is an
            // authorized field, and the created id resolves to a family instance.
            if (target is not CreateOpeningCommand opening
                || !plan.AuthorizedFields.Contains(ElementField.FamilyType)
                || document.GetElement(new ElementId(created.ElementId)) is not FamilyInstance instance)
                return null;
            var loaded = OpeningSymbolSelection.AuthoredTypeLoaded(
                opening,
                (family, type) => RevitCreatorSupport.FamilySymbolsOf(document)
                    .Any(symbol => symbol.Family.Name == family && symbol.Name == type));
            var refusal = OpeningTypeFit.LandedTypeRefusal(
                RevitFamilyParams.ToInstanceSymbolInfo(instance), opening,
                context.LastWritten as CreateOpeningCommand,
                // a wired opening fills its curtain grid cell
                !opening.IsWindow && RevitCurtainGridCells.FillsACell(instance),
                "rebuild", loaded);
            // The gap is computed only when there is a refusal, and it uses the same loaded-type
            // test as the refusal.
            return refusal is null
                ? null
                : (refusal, OpeningTypeFit.LandedTypeGap(opening, loaded));
        }

        // The live read of a covered kind; null when the element is not of the expected type.
        private ElementLive? ReadCovered(Document doc, Element element, IElementCommand target, UpdateContext context)
            => target switch
            {
                CreateCeilingCommand ceiling => element is Ceiling live
                    ? RevitCeilingCreator.ReadLive(doc, live, ceiling, context) : null,
                CreateRoofCommand roof => element is RoofBase live
                    ? RevitRoofCreator.ReadLive(doc, live, roof, context) : null,
                CreateWindowWellCommand => element is Floor live
                    ? RevitWindowWellCreator.ReadLive(doc, live) : null,
                CreateColumnCommand => element is FamilyInstance live
                    ? RevitColumnCreator.ReadLive(doc, live) : null,
                CreateFootingCommand => RevitFootingCreator.ReadLive(doc, element),
                CreateElevatorCommand elevator => element is FamilyInstance live
                    ? RevitElevatorCreator.ReadLive(doc, live, elevator) : null,
                CreateBeamCommand or CreateMemberCommand => element is FamilyInstance live
                    ? RevitFramingUpdate.ReadLive(doc, live) : null,
                CreateCurtainWallCommand => element is Autodesk.Revit.DB.Wall live
                    ? RevitCurtainWallCreator.ReadLive(doc, live) : null,
                CreateRoomSeparatorCommand => element is CurveElement live
                    ? RevitRoomSeparatorCreator.ReadLive(doc, live) : null,
                CreateStairCommand => element is Autodesk.Revit.DB.Architecture.Stairs live
                    ? _stairs.ReadLive(doc, live, context.LastWritten as CreateStairCommand
                        ?? (context.RevitShowsLastWrite ? context.UnobservedBaseline as CreateStairCommand : null))
                    : null,
                CreateRailingCommand railing => element is Autodesk.Revit.DB.Architecture.Railing live
                    ? _railings.ReadLiveForUpdate(doc, live, railing, context) : null,
                CreateMepCurveCommand run => element is MEPCurve live
                    ? ReadMepCurve(doc, live, run, context) : null,
                _ => throw new InvalidOperationException("no live read for covered kind " + target.Kind),
            };

        // An MEP curve's live read, marked with whether its fixture joints can be disconnected.
        private MepCurveLive ReadMepCurve(Document doc, MEPCurve curve, CreateMepCurveCommand run, UpdateContext context)
        {
            var live = RevitMepCurveCreator.ReadLive(doc, curve, run, context, _hostResolver);
            // Fixture joints count as disconnectable exactly when the disconnection read returns a
            // value.
            var canDisconnect = RevitMepFixtureDisconnection.Read(
                curve, run, context, _hostResolver, OwnedInActiveDocument(), MepPeerMayWrite,
                _preservation, _identitySnapshot?.ProjectId) is not null;
            // The flag is set on a copy made with `with`, leaving the rest of the live read as
            // ReadLive returned it.
            return live with { CanDisconnectFixtureJoints = canDisconnect };
        }

        private void LogWrongElementType(Element element, IElementCommand target)
            => _log.Error(
                "forward apply: element {Id} is a {LiveType}, not a {Kind} — bound id reused; reporting wrong element type",
                element.Id.Value, element.GetType().Name, target.Kind);

        // Write an in-place update inside a rollback scope; a curtain wall the qualification
        // observes as inapplicable is reported without writing.
        public UpdateResult WriteInPlace(long elementId, IElementCommand target, UpdateContext context, UpdateInPlace plan)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(plan);
            // This check runs before the rollback scope opens, so an inapplicable curtain wall is
            // reported without opening a scope or writing.
            if (CurtainWallQualification.Observe(target, _inapplicableIntents) is { } inapplicable)
                return new UpdateResult(UpdateOutcome.Inapplicable, default, inapplicable.Reason, null, null, false, false);
            // The rollback scope lives until the method returns, covering the guarded write and
            // the NoteWritten call.
            using var rollback = RevitCreatorSupport.Rollbacks.Begin();
            var updated = rollback.Explained(Scoped(
                () => WriteInPlaceGuarded(elementId, target, context, plan),
                result => result.Outcome == UpdateOutcome.Updated,
                refusal => new UpdateResult(
                    RefusedStep(target, false, refusal, UpdateOutcome.Inapplicable),
                    default, refusal.Message, null, null, false, false),
                target.SourceName,
                StepOwnership(target)));
            // An update, or a refusal turned into Inapplicable inside the scope, marks the element
            // as ours. The curtain-wall return above writes nothing and never marks it.
            if (updated.Outcome is UpdateOutcome.Updated or UpdateOutcome.Inapplicable)
                NoteWritten(new long[] { elementId });
            return updated;
        }
    }
}
