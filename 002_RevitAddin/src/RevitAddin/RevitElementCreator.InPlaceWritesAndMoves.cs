/*
 * Applies model changes to existing Revit elements in place and moves batches of elements rigidly.
 * WriteInPlaceGuarded looks up the element and picks a type-matched writer from InPlaceWriter. It
 * gathers the dependent ids the write is expected to redraw or relay and captures preservation
 * observations before writing. It then runs the write and every verification inside one
 * RevitInPlaceWrite group. Only a delivered result enlists those observations with the shared
 * _preservation service; a failed one reports the collected refusals instead. MoveElements times
 * and scopes MoveElementsGuarded, which moves all ids in one transaction and checks afterwards
 * that each point landed on its target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>The Revit side of operations. The add-in owns its document: every operation wraps its own transaction.
/// Transactions live only here; the geometry math lives in Core.</summary>
public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
{
    /// <summary>The update that writes a held element's changes IN PLACE: it finds the element and writes the fields the plan
    /// marked changed, so a geometry edit keeps the element's id and attached children instead of deleting and recreating it.
    /// <see cref="UpdateOutcome.GeometryHeldFor"/> when there is no active document, <see cref="UpdateOutcome.ElementMissing"/>
    /// when the element is gone from the document, <see cref="UpdateOutcome.WrongElementType"/> when its Revit class does not
    /// accept this command's writer.</summary>
    private UpdateResult WriteInPlaceGuarded(long elementId, IElementCommand target, UpdateContext context, UpdateInPlace plan)
    {
        // Without an active document nothing can be looked up, so the update is reported as held
        // rather than as failed.
        if (_activeDocument == null)
        {
            return (UpdateResult)UpdateOutcome.GeometryHeldFor;
        }

        var doc = _activeDocument;
        var element = doc.GetElement(new ElementId(elementId));
        if (element is null)
        {
            return (UpdateResult)UpdateOutcome.ElementMissing;
        }

        // StableIdentity is kept out of the writer's fields and the empty-commit test, and is
        // handled after the write by RestampFlightIdentities. A plan of only {StableIdentity}
        // therefore opens no transaction but still restamps; the other helpers below still receive
        // the full plan.Fields.
        var fields = plan.Fields.Where(field => field != ElementField.StableIdentity).ToList();
        // Only a Wall paired with a curtain wall command gets a datum check; for anything else it
        // is null, and the verification chain treats null as passing.
        var curtainDatum = element is Wall curtainHost && target is CreateCurtainWallCommand curtainWall
            ? RevitCurtainGridStations.TargetDatumCheck(curtainHost, curtainWall, plan.Fields)
            : null;
        // A non-null kind release both tells the opening writer to carry the opening kind and
        // joins the size-driver release in the metadata release given to Capture.
        var kindRelease = RevitOpeningCreator.KindCarryRelease(element, target, fields);
        (string Reason, string Anchor)? standIn = null;
        var held = HeldFields.None;
        // The callbacks fill locals only while the writer runs inside the transaction. standIn
        // keeps the last refused reason and anchor, and held ORs together every reported flag.
        var write = InPlaceWriter(doc, element, target, context, fields, kindRelease is not null, refusedStandIn => standIn = refusedStandIn, heldFields => held |= heldFields);
        if (write is null)
        {
            // Null means the element's class does not match the command; a command kind with no
            // writer throws from InPlaceWriter, outside the try below, so that exception leaves
            // this method.
            LogWrongElementType(element, target);
            return (UpdateResult)UpdateOutcome.WrongElementType;
        }

        var framingJoinedGlass = QualifiedRoofGlazingParts(element, target, context, plan.Fields);
        // A roof command with sloped glazing on either the applied or the last written side skips
        // the curtain retype drops entirely.
        var retypeDrops = target is CreateRoofCommand { SlopedGlazing: not null } || context.LastWritten is CreateRoofCommand { SlopedGlazing: not null }
            ? Array.Empty<long>()
            : CurtainLayoutPartsARetypeDrops(element, plan.Fields);
        // redrawn gathers the ids the write is expected to delete and rebuild, relayed those it is
        // expected to move. Both go to Capture, and after a delivered write their union is
        // recorded as the element's derived dependents.
        var redrawn = RedrawnPathOf(element, plan).Concat(_preservation.RebuiltRailingPathCurvesOf(element, plan.Fields))
            .Concat(retypeDrops).Concat(framingJoinedGlass).Concat(RailingPartsARetypeRebuilds(element, plan.Fields))
            .ToHashSet();
        var relayed = CurtainLayoutPartsAWriteRelays(element, plan.Fields).Concat(RailingPartsARetypeRebuilds(element, plan.Fields))
            .Concat(RevitMepCurveCreator.PartsAWriteMoves(element, plan.Fields)).Concat(framingJoinedGlass)
            .ToHashSet();
        // Filled by the refusal callback during Capture; read only when the outcome is not
        // Delivered.
        var preservationRefusals = new List<string>();

        RevitNativePreservation.Observation observation;
        RevitNativePreservation.Observation? host;
        RevitNativePreservation.Observation[] framing;
        // Only the captures are guarded here; any exception returns FailedForRevit with its
        // message before a transaction opens.
        try
        {
            observation = _preservation.Capture(
                element,
                plan.Fields.ToArray(),
                PreservationRefusal(target.SourceName, preservationRefusals),
                redrawn,
                relayed,
                null,
                false,
                RevitNativePreservation.MetadataRelease.Union(
                    kindRelease,
                    RevitOpeningCreator.SizeDriverRelease(element, target, fields)),
                false,
                null,
                false);
            // When the write starts roof glazing, the element's own id is added to a fresh copy of
            // the Regenerating set, leaving the captured set untouched.
            if (StartsRoofGlazing(element, target, context, plan.Fields))
            {
                observation = observation with
                {
                    Regenerating = new HashSet<long>(observation.Regenerating ?? new HashSet<long>()) { element.Id.Value },
                };
            }

            host = CaptureDeclaredHost(target, elementId);
            // Joined framing members and rooms bounded by the target share one array, so each is
            // verified after the write and enlisted on delivery in the same loops.
            framing = [.. CaptureFramingJoinedTo(element, plan.Fields, target.SourceName), .. CaptureRoomsBoundedBy(doc, target)];
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: native preservation profile is incomplete for {Name}; update held", target.SourceName);
            return new UpdateResult(UpdateOutcome.FailedForRevit, HeldFields.None, ex.Message, null, null, false, false);
        }

        // A command that names no change plans an empty commit; the transaction then has nothing to write, so it neither opens
        // nor commits.
        string? thrown = null;
        var thrownByRevit = false;
        // The && chain short-circuits: a writer returning false skips every check, and the first
        // failing check stops the rest. The order is write, curtain datum, element observation,
        // declared host, then each framing or room observation.
        var outcome = fields.Count == 0
            ? UpdateOutcome.Delivered
            : RevitInPlaceWrite.InOneGroup(doc, target.Kind, target.SourceName, () => write()
                    && (curtainDatum?.Invoke() ?? true) && observation.Verify()
                    && (host?.Verify() ?? true) && framing.All(member => member.Verify()),
                ex =>
                {
                    thrown = ex.Message;
                    // Whether Revit itself refused is kept apart from the message, and reaches the
                    // result only with a FailedForRevit outcome.
                    thrownByRevit = RevitCreatorSupport.IsRevitsRefusal(ex);
                    _log.Error(ex, "forward apply: in-place write of {Kind} {Name} threw; rolled back", target.Kind, target.SourceName);
                });
        // Restamping runs after the write group has finished and can still turn a delivered write
        // into FailedForRevit.
        if (outcome == UpdateOutcome.Delivered && plan.Fields.Contains(ElementField.StableIdentity))
        {
            outcome = RestampFlightIdentities(element, target, context);
        }

        // Observations and requirements are enlisted only for a delivered update, so a failed
        // write leaves nothing registered with _preservation.
        if (outcome == UpdateOutcome.Delivered)
        {
            _preservation.Enlist(observation);
            if (curtainDatum is not null)
            {
                _preservation.Require(curtainDatum);
            }

            if (host is not null)
            {
                _preservation.Enlist(host);
            }

            foreach (var framingMember in framing)
            {
                _preservation.Enlist(framingMember);
            }

            // Example: redrawn {5,6} and relayed {6,7} give a count sum of 4 and record the set
            // {5,6,7}.
            if (redrawn.Count + relayed.Count != 0)
            {
                _preservation.RecordDerivedDependents(element, redrawn.Union(relayed).ToHashSet());
            }
        }
        else
        {
            // A failed update with refusal reasons becomes an inapplicable-intent report for this
            // source.
            ReportPreservationRefusals(target, preservationRefusals);
        }

        return new UpdateResult(
            outcome,
            outcome == UpdateOutcome.Delivered ? held : HeldFields.None,
            outcome == UpdateOutcome.FailedForRevit ? thrown : null,
            outcome == UpdateOutcome.FailedForRevit ? standIn?.Reason : null,
            outcome == UpdateOutcome.FailedForRevit ? standIn?.Anchor : null,
            outcome == UpdateOutcome.FailedForRevit && thrownByRevit,
            false);
    }

    /// <summary>The preservation refusal callback: logs the refusal, records it as a rollback and collects its reason.</summary>
    private Action<string> PreservationRefusal(string sourceName, List<string> refusals)
    {
        // The closure appends to the caller's list, so every refusal raised during one Capture is
        // collected in order.
        return reason =>
        {
            _log.Warning("forward apply: update preservation refused {Name}: {Reason}", sourceName, reason);
            RevitCreatorSupport.Rollbacks.RecordRefusedByFennoRa(reason);
            refusals.Add(reason);
        };
    }

    private void ReportPreservationRefusals(IElementCommand target, IReadOnlyCollection<string> refusals)
    {
        // Nothing is reported when there were no refusals or no inapplicable-intent sink is set.
        if (refusals.Count == 0 || _inapplicableIntents is not { } sink)
        {
            return;
        }

        sink.Report(ForwardApplyCoordinator.PreservationRefusedInapplicableIntent(target.SourceName, NativeEffectRefusal.Requested(target.SourceName, target.Kind, false), refusals));
    }

    private T RefusedStep<T>(IElementCommand target, bool create, Exception refusal, T outcome)
    {
        // Reports the refusal and then passes the caller's outcome through, so a caller can report
        // and return in one expression.
        ReportStepRefusal(target, create, refusal);
        return outcome;
    }

    private InapplicableIntent ReportStepRefusal(IElementCommand target, bool create, Exception refusal)
    {
        // The finding is built even when no sink is set, and it is returned so callers can reuse
        // it.
        var finding = NativeEffectRefusal.Finding(target.SourceName, target.Kind, create, refusal);
        _inapplicableIntents?.Report(finding);
        return finding;
    }

    private void RetirePreservationRefusal(string sourceName)
    {
        // Clears the "preservation" finding for this source when a sink is set.
        _inapplicableIntents?.ReportClean(sourceName, "preservation");
    }

    /// <summary>The curtain layout parts a curtain wall's write relays when its height, type, location or length changes.</summary>
    private static IEnumerable<long> CurtainLayoutPartsAWriteRelays(Element element, IReadOnlyCollection<ElementField> fields)
    {
        // Only a wall of curtain kind qualifies, and only when height, type, location or length is
        // among the changed fields; all other cases relay nothing.
        if (element is Wall { WallType: { Kind: WallKind.Curtain } } wall
            && fields.Any(field => field is ElementField.UnconnectedHeight or ElementField.Type or ElementField.Location or ElementField.Length))
        {
            return RevitReplacementProtection.CurtainLayoutPartIds(wall);
        }

        return Array.Empty<long>();
    }

    /// <summary>The railing's own parts a retype rebuilds.</summary>
    private static IEnumerable<long> RailingPartsARetypeRebuilds(Element element, IReadOnlyCollection<ElementField> fields)
    {
        // A non-railing, or a railing whose type is unchanged, rebuilds none of its own parts.
        if (element is not Autodesk.Revit.DB.Architecture.Railing || !fields.Contains(ElementField.Type))
        {
            return new HashSet<long>();
        }

        return RevitDependentElements.OwnRailingPartIds(element);
    }

    /// <summary>The curtain layout parts a retype drops.</summary>
    private static IEnumerable<long> CurtainLayoutPartsARetypeDrops(Element element, IReadOnlyCollection<ElementField> fields)
    {
        // Only the Type field is tested here; the element's class is left to CurtainLayoutPartIds.
        if (!fields.Contains(ElementField.Type))
        {
            return Array.Empty<long>();
        }

        return RevitReplacementProtection.CurtainLayoutPartIds(element);
    }

    /// <summary>The sketch, sketch lines and model dimensions a railing's path redraw replaces, bar those carrying foreign storage.</summary>
    private static IReadOnlySet<long> RedrawnPathOf(Element element, UpdateInPlace plan)
    {
        if (element is not Autodesk.Revit.DB.Architecture.Railing || !plan.Fields.Contains(ElementField.Location))
        {
            return new HashSet<long>();
        }

        // Keeps dependents other than the railing itself that still exist and are a sketch, a
        // sketch-lines model curve, or a dimension whose owner view id is -1 (no owning view). Any
        // carrying foreign storage is excluded.
        return element.GetDependentElements(null)
            .Where(id => id != element.Id
                && element.Document.GetElement(id) is { } dependent
                && (dependent is Sketch
                    || dependent is ModelCurve { Category: { } category } && category.BuiltInCategory == BuiltInCategory.OST_SketchLines
                    || dependent is Dimension { OwnerViewId: { Value: -1 } })
                && !RevitReplacementProtection.HasForeignStorage(dependent))
            .Select(id => id.Value)
            .ToHashSet();
    }

    /// <summary>Re-stamps a stair's flight identities after an in-place write that carried its stable identity.</summary>
    /// <param name="element">The stair identified by its command's stable identity stamp.</param>
    /// <param name="target">The stair command on the applied side.</param>
    /// <param name="context">The update context holding the stair command last written.</param>
    /// <returns>Delivered when the identities hold, otherwise FailedForRevit.</returns>
    private UpdateOutcome RestampFlightIdentities(Element element, IElementCommand target, UpdateContext context)
    {
        // All three must hold: a Stairs element, a stair target, and a stair as the last written
        // command; otherwise the restamp fails.
        if (element is not Autodesk.Revit.DB.Architecture.Stairs
            || target is not CreateStairCommand targetStair
            || context.LastWritten is not CreateStairCommand lastWrittenStair)
        {
            return UpdateOutcome.FailedForRevit;
        }

        var repair = UpdateStairIdentities(element.Id.Value, targetStair, lastWrittenStair);
        // NoOp counts as delivered because the identities already hold.
        return repair.Outcome is UpdateOutcome.Delivered or UpdateOutcome.NoOp
            ? UpdateOutcome.Delivered
            : UpdateOutcome.FailedForRevit;
    }

    /// <summary>Routes a command to its in-place writer. Returns null when the element's Revit class does not accept the
    /// command's writer, which the caller refuses as <see cref="UpdateOutcome.WrongElementType"/>; a command kind without an
    /// in-place writer throws.</summary>
    private Func<bool>? InPlaceWriter(
        Document doc,
        Element element,
        IElementCommand target,
        UpdateContext context,
        IReadOnlyList<ElementField> fields,
        bool carryOpeningKind,
        Action<(string Reason, string Anchor)> standInRefused,
        Action<HeldFields> held) => target switch
    {
        CreateCeilingCommand createCeiling => element is Ceiling ceiling ? () => _ceilings.WriteInPlace(doc, ceiling, createCeiling, context, fields) : null,
        CreateRoofCommand createRoof => element is RoofBase roof ? () => _roofs.WriteInPlace(doc, roof, createRoof, context, fields) : null,
        CreateWindowWellCommand createWell => element is Floor floor ? () => _windowWells.WriteInPlace(doc, floor, createWell, fields) : null,
        CreateColumnCommand createColumn => element is FamilyInstance column ? () => _columns.WriteInPlace(doc, column, createColumn, context, fields) : null,
        CreateFamilyCommand createFamily => element is FamilyInstance familyInstance ? () => _families.WriteInPlace(doc, familyInstance, createFamily, fields) : null,
        CreateFootingCommand { FootingKind: "strip" } createDrags => element is WallFoundation foundation ? () => _footings.WriteInPlace(doc, foundation, createDrags, fields) : null,
        CreateFootingCommand createFooting => element is FamilyInstance footing ? () => _footings.WriteInPlace(doc, footing, createFooting, fields) : null,
        CreateElevatorCommand createElevator => element is FamilyInstance elevator ? () => _elevators.WriteInPlace(doc, elevator, createElevator, fields) : null,
        CreateBeamCommand or CreateMemberCommand => element is FamilyInstance framingInstance
            ? () => _framing.WriteInPlace(doc, framingInstance, target, context, fields)
            : null,
        CreateCurtainWallCommand createWall => element is Wall wall
            ? () => _curtainWalls.WriteInPlace(doc, wall, createWall, fields,
                facetId => _preservation?.RecordCreated(facetId), deleted => _preservation?.RecordDeleted(deleted))
            : null,
        CreateRoomSeparatorCommand createSeparator => element is CurveElement curve
            ? () => RevitRoomSeparatorCreator.WriteInPlace(doc, curve, createSeparator, fields)
            : null,
        CreateOpeningCommand createOpening => element is FamilyInstance opening
            ? () => _openings.WriteInPlace(doc, opening, createOpening, fields, carryOpeningKind,
                context.LastWritten as CreateOpeningCommand, refused => standInRefused((refused.Required, refused.Gap)))
            : null,
        CreateStairCommand stair => element is Autodesk.Revit.DB.Architecture.Stairs stairs
            ? () => _stairs.WriteInPlace(doc, stairs, stair, fields)
            : null,
        CreateRailingCommand railing => element is Autodesk.Revit.DB.Architecture.Railing railingElement
            ? () => _railings.WriteInPlace(doc, railingElement, railing, fields)
            : null,
        CreateWallHostedCoveringCommand covering => element is FamilyInstance coveringInstance ? () => _wallHostedCoverings.WriteInPlace(doc, coveringInstance, covering, fields) : null,
        CreateMepCurveCommand mepCurve => element is MEPCurve ? () => RevitMepCurveCreator.WriteEndpoints(doc, element, mepCurve, fields) : null,
        _ => throw new InvalidOperationException("no in-place write for " + target.Kind),
    };

    /// <summary>
    /// The active document is passed as is, null included, to the plan translation reader.
    /// </summary>
    public PointXY? ReadPlanAnchor(long elementId, IElementCommand? prior)
        => RevitPlanTranslationReader.Read(_activeDocument, elementId, prior);

    public UpdateOutcome MoveElements(IReadOnlyCollection<long> elementIds, double dxMeters, double dyMeters)
    {
        // The stopwatch exists only in verbose mode, and its null value skips the timing log.
        var stopwatch = RevitCreatorSupport.OpeningOutcomes.Verbose ? Stopwatch.StartNew() : null;
        // Scoped gets the guarded move, a success test that accepts only Delivered, and a fallback
        // outcome of FailedForRevit.
        var outcome = Scoped(() => MoveElementsGuarded(elementIds, dxMeters, dyMeters), result => result == UpdateOutcome.Delivered, _ => UpdateOutcome.FailedForRevit);
        if (stopwatch is not null)
        {
            // Count and batchSize both log elementIds.Count because the guarded move sends every
            // id in a single batch.
            _log.Information(
                "[apply] move-batch pid={ProcessId} count={Count} batchSize={BatchSize} status={Status} elapsedMs={ElapsedMs}",
                Environment.ProcessId, elementIds.Count, elementIds.Count, outcome,
                stopwatch.Elapsed.TotalMilliseconds);
        }

        return outcome;
    }

    private UpdateOutcome MoveElementsGuarded(IReadOnlyCollection<long> elementIds, double dxMeters, double dyMeters)
    {
        // A null collection throws before the document check.
        ArgumentNullException.ThrowIfNull(elementIds);
        if (_activeDocument is not { } doc)
        {
            _log.Warning("forward apply: no active document; deferring rigid-translation move of {Count} element(s)", elementIds.Count);
            return UpdateOutcome.GeometryHeldFor;
        }

        // An empty batch is delivered without opening a transaction.
        if (elementIds.Count == 0)
        {
            return UpdateOutcome.Delivered;
        }

        // The apply loop polls arrivals immediately after the batch commit. Mark deliberate translations before the write
        // so they can never be mistaken for outside changes.
        NoteWritten(elementIds.ToArray());
        try
        {
            // One Revit batch call, not one round trip per element.
            var elements = elementIds.Select(id => doc.GetElement(new ElementId(id))).OfType<Element>().ToArray();
            // OfType drops ids that no longer resolve, so a shorter array means a missing element.
            // Example: three ids with one deleted give two elements and the batch is held, as it
            // is for any pinned element or one with no move points.
            if (elements.Length != elementIds.Count || elements.Any(element => element.Pinned) || elements.Any(element => MovePoints(element) is null))
            {
                return UpdateOutcome.GeometryHeldFor;
            }

            // Meters become Revit feet, and Z stays zero, so the move is purely in plan.
            var delta = new XYZ(RevitCreatorSupport.Feet(dxMeters), RevitCreatorSupport.Feet(dyMeters), 0);
            // Positions are read before the move; the null check above makes the null-forgiving
            // read hold.
            var positions = elements.ToDictionary(element => element.Id.Value, element => MovePoints(element)!);
            var observations = elements.Select(element => _preservation!.Observe(element)).ToArray();

            // Every element must re-resolve with the same number of points, each shifted by delta
            // within 0.02/304.8 ft (0.02 mm) per axis. Example: dx = 1 m gives delta.X ≈ 3.2808
            // ft, so a point at X = 10 ft must land at 13.2808 ft ± 0.0000656 ft.
            bool Arrived() => positions.All(entry => doc.GetElement(new ElementId(entry.Key)) is { } moved
                && MovePoints(moved) is { } after
                && after.Count == entry.Value.Count
                && after.Zip(entry.Value).All(pair =>
                    Math.Abs(pair.First.X - pair.Second.X - delta.X) <= 0.02 / 304.8
                    && Math.Abs(pair.First.Y - pair.Second.Y - delta.Y) <= 0.02 / 304.8
                    && Math.Abs(pair.First.Z - pair.Second.Z - delta.Z) <= 0.02 / 304.8));

            // batchSize equals the element count, which is at least one after the empty check, so
            // Chunk yields exactly one chunk with all ids.
            var batchSize = elements.Length;
            foreach (var ids in elements.Select(element => element.Id).Chunk(batchSize))
            {
                using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Update, "Elements", null));
                transaction.Start();
                RevitInPlaceWrite.Suppress(transaction); // in-place rigid translation, never replacement
                ElementTransformUtils.MoveElements(doc, ids, delta);
                // Any commit status other than Committed fails the whole batch.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return UpdateOutcome.FailedForRevit;
                }
            }

            // Preservation is the batch postcondition.
            if (!Arrived()
                || observations.Any(observation => !observation.Verify()))
            {
                return UpdateOutcome.FailedForRevit;
            }

            foreach (var observation in observations)
            {
                _preservation.Enlist(observation);
            }

            // Arrived is registered as a requirement next to the enlisted observations, so the
            // same positional test can be run again later.
            _preservation.Require(Arrived);
            return UpdateOutcome.Delivered;
        }
        catch (Exception ex)
        {
            // Any exception, including one from Observe or the transaction, ends in FailedForRevit
            // after the error is logged.
            _log.Error(ex, "forward apply: rigid translation failed preservation; move rolled back");
            return UpdateOutcome.FailedForRevit;
        }
    }
}
