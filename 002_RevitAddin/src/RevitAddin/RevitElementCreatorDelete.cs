/*
 * Deletes native elements behind preservation checks, creates or updates a reviewed two-socket
 * pipe elbow, and decides which roof curtain-grid parts earlier glazing may replace. Delete goes
 * through Scoped into DeleteAcceptedRoot, which clears a curtain-grid cell's door identity,
 * refuses disabled flooring or preservation-blocked deletions, and otherwise hands off to
 * DeleteGuarded. Elbow creation checks the ends, plans any system merge with PrepareSystemMerge,
 * then RouteReviewedElbow commits the fitting and checks it afterwards with JoinsReviewedEnds, the
 * far-end states and MergedSystemRefusal. The members share the active document, the preservation
 * store, the identity snapshot and the host resolver. The replacement-protection helper is created
 * lazily on first use.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
{
    /// <summary>The element's location point, its tessellated location curve, or the tessellated sketch
    /// profile of a floor or ceiling; null when none of these applies.</summary>
    private static IReadOnlyList<PointXYZ> MovePoints(Element element)
    {
        // A null element has no Location and no sketch, so it falls to the last arm and yields
        // null. For a sketch, each edge of every profile loop is tessellated on its own, so a
        // corner shared by two edges appears once for each edge.
        return element?.Location switch
        {
            LocationPoint p => [RevitCreatorSupport.ToPointXYZ(p.Point)],
            LocationCurve c => c.Curve.Tessellate().Select(RevitCreatorSupport.ToPointXYZ).ToArray(),
            _ => (element switch { Floor f => f.SketchId, Ceiling g => g.SketchId, _ => null }) is { } sketchId
                && element.Document.GetElement(sketchId) is Sketch s
                ? s.Profile.Cast<CurveArray>().SelectMany(loop => loop.Cast<Curve>())
                    .SelectMany(edge => edge.Tessellate())
                    .Select(RevitCreatorSupport.ToPointXYZ).ToArray()
                : null,
        };
    }

    /// <summary>
    /// Scoped gets the work, a predicate that counts only the Deleted status as success
    /// (AppliedInPlace and refusals do not count), and Failed as the fallback outcome.
    /// </summary>
    public DeleteOutcome Delete(long elementId, string sourceName) => Scoped(() => DeleteAcceptedRoot(elementId, sourceName), result => result.Status == DeleteStatus.Deleted, _ => DeleteOutcome.Failed);

    /// <summary>
    /// The checks run in a fixed order: curtain-grid cell, then a missing element, then disabled
    /// flooring, then preservation evidence. Only after all of them does a delete reach
    /// DeleteGuarded.
    /// </summary>
    private DeleteOutcome DeleteAcceptedRoot(long elementId, string sourceName)
    {
        // A curtain-grid cell panel is not deleted natively; its curtain door identity is cleared instead.
        if (this._activeDocument?.GetElement(new ElementId(elementId)) is FamilyInstance gridCell && RevitCurtainGridCells.IsCellPanel(gridCell))
        {
            // The binding pairs the caller's source name with the identity stamped on the panel.
            // The clear can then match the door that belongs to this source.
            var wallBinding = ElementBindingIdentity.From(sourceName,
                FennoRaElementIdentity.Read(gridCell));
            // The panel stays in the document, so success is reported as AppliedInPlace rather
            // than Deleted.
            return RevitElementIdentityStamp.ClearRemovedCurtainDoor(this._activeDocument, gridCell, wallBinding, this._log)
                ? DeleteOutcome.AppliedInPlace : DeleteOutcome.Failed;
        }

        // A null active document and an id that no longer resolves both end up in DeleteGuarded,
        // with no destructive parts passed.
        var authorizedNative = this._activeDocument?.GetElement(new ElementId(elementId));
        if (authorizedNative is null)
            return this.DeleteGuarded(elementId, sourceName, false);
        // This check comes before the preservation check, so a flooring carrier is refused even
        // when preservation would allow its deletion.
        if (RevitFlooringCovering.IsCarrier(authorizedNative) && !FlooringCoveringSupport.Enabled)
            return DeleteOutcome.Unauthorized(
                "Native FLOORING writes are disabled; the source-owned floor is preserved.");

        // Evidence and deletion-induced protection are vetted together before any host transaction.
        var preservationRefusal = this._preservation is null
            ? "Native preservation evidence is unavailable."
            : this._preservation.DestructiveDeletionRefusal(
                authorizedNative, sourceName, this._identitySnapshot?.ProjectId);
        // On refusal no transaction is opened. The reason is logged, a provenance hold is logged,
        // an inapplicable intent is reported, and the same text is returned as Unauthorized.
        if (preservationRefusal is not null)
        {
            _log.Warning("Native deletion of {SourceName} was refused: {Reason}", sourceName, preservationRefusal);
            _log.Information("{Shadow}", ProvenanceShadow.DeleteHold(sourceName, elementId, this.ProvenanceOf(elementId)));
            this._inapplicableIntents?.Report(ForwardApplyCoordinator.PreservationRefusedInapplicableIntent(
                sourceName, "delete the native element", new[] { preservationRefusal }));
            return DeleteOutcome.Unauthorized(preservationRefusal);
        }
        // The destructive parts are computed from the live element before deletion, while its
        // dependent parts can still be read.
        return this.DeleteGuarded(
            elementId, sourceName, false,
            RevitReplacementProtection.DestructiveParts(this._activeDocument, authorizedNative));
    }

    /// <summary>Creates the reviewed elbow fitting between two owned, unconnected pipe ends, or refuses
    /// with a reason.</summary>
    private CreateResult CreateReviewedElbow(CreateRoutedPipeElbowCommand command)
    {
        var doc = this._activeDocument;
        // Missing prerequisites return Deferred so the command can be retried. Problems with the
        // reviewed input return a refusal instead.
        if (doc is null) return CreateResult.Deferred;
        if (command.First is not { } first || command.Second is not { } second)
            return RefuseElbow(command, "The reviewed fitting needs two different pipe ends, one per socket.");

        var firstPipe = OwnedPipe(doc, first);
        var secondPipe = OwnedPipe(doc, second);
        // A pipe that is not resolved yet defers the command rather than refusing it, because the
        // owning pipe may still be created later.
        if (firstPipe is null || secondPipe is null) return CreateResult.Deferred;
        // Both ends naming the same pipe would make a fitting that loops back on one pipe, so this
        // is refused.
        if (firstPipe.Id == secondPipe.Id)
            return RefuseElbow(command, "The two reviewed ends resolve to the same pipe.");
        if (firstPipe.Pinned || secondPipe.Pinned)
            return RefuseElbow(command, "One of the reviewed pipes is pinned.");
        if (!ReviewedEndMatches(firstPipe, first) || !ReviewedEndMatches(secondPipe, second))
            return RefuseElbow(command, "A reviewed pipe is outside the editable scope.");

        var firstConnector = RevitMepJoints.EndConnector(firstPipe, first.EndIndex);
        var secondConnector = RevitMepJoints.EndConnector(secondPipe, second.EndIndex);
        // `?.IsConnected != false` is true for a null connector (null != false) and for a
        // connected one. Only an existing, unconnected end passes.
        if (firstConnector?.IsConnected != false || secondConnector?.IsConnected != false)
            return RefuseElbow(command, "One of the reviewed pipe ends is already connected or missing.");

        // Revit will not compute a fitting for a type whose routing preferences have no elbow rule.
        // Refuse before Create with an actionable reason; the intent carries the setup gap.
        if (doc.GetElement(firstPipe.GetTypeId()) is PipeType pipeType &&
            pipeType.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows) == 0)
            return RefuseElbow(command, $"Pipe type '{pipeType.Name}' has no elbow in its routing preferences.",
                RevitAddin.Core.HostSetupGap.RoutingPreference("elbow"));

        // The out values carry the first system's type and the ids of the systems that may merge.
        // MergedSystemRefusal checks them after the join.
        var systemMerge = this.PrepareSystemMerge(firstPipe, secondPipe,
            out var systemType, out var mergeableSystemMembers);
        if (systemMerge is not null)
            return RefuseElbow(command, systemMerge);

        // EndState captures each pipe's state before the transaction. KeptFarEnd can then compare
        // the far ends after the commit.
        return RouteReviewedElbow(command, doc, firstConnector, secondConnector,
            EndState(firstPipe, first.EndIndex), EndState(secondPipe, second.EndIndex), systemType, mergeableSystemMembers);
    }

    /// <summary>Checks whether the two pipes' systems may be merged: differing, missing or non-removable
    /// generated systems are refused; otherwise both system ids are recorded as mergeable.</summary>
    private string PrepareSystemMerge(Pipe firstPipe, Pipe secondPipe, out ElementId typeId,
        out HashSet<long> mergeable)
    {
        var firstSystem = firstPipe.MEPSystem as PipingSystem;
        var secondSystem = secondPipe.MEPSystem as PipingSystem;
        // typeId is null when the first pipe has no piping system.
        typeId = firstSystem?.GetTypeId();
        mergeable = [];
        // Both pipes in one system, or both in none, needs no merge. The mergeable set stays
        // empty, and MergedSystemRefusal then returns null at once.
        if (firstSystem?.Id == secondSystem?.Id)
            return null;
        // A merge is only planned when both systems exist and share a type. One missing system or
        // differing types is refused.
        if (firstSystem is null || secondSystem is null || firstSystem.GetTypeId() != secondSystem.GetTypeId())
            return "Joining the pipes would merge systems whose creation, unchanged state and membership could not be verified.";
        var generatedRefusal = _mepCurves.GeneratedSystemRemovalRefusal(firstPipe)
            ?? _mepCurves.GeneratedSystemRemovalRefusal(secondPipe);
        if (generatedRefusal is not null)
            return $"Cannot merge systems. {generatedRefusal}";

        // Example: systems 10 and 20 give the mergeable set {10, 20}. Either survivor id is then
        // accepted after the join.
        mergeable.UnionWith([firstSystem.Id.Value, secondSystem.Id.Value]);
        return null;
    }

    /// <summary>After the join, verifies that both pipes share one system of the expected type that holds only
    /// the created members and their hosted coverings, and that a surviving system id outside the mergeable set
    /// was added in the current write.</summary>
    private string MergedSystemRefusal(Document doc, Pipe firstPipe, Pipe secondPipe,
        FamilyInstance fitting, ElementId typeId, HashSet<long> mergeable)
    {
        // An empty set means no merge was planned, so the system checks are skipped.
        if (mergeable.Count == 0) return null;
        var merged = firstPipe.MEPSystem as PipingSystem;
        if (merged is null || merged.Id != secondPipe.MEPSystem?.Id || merged.GetTypeId() != typeId)
            return "The merged pipe system did not preserve the two members and their system type.";

        // The fitting and both pipes are the only roots allowed. The network may hold nothing else
        // besides their hosted coverings.
        var createdMembers = new HashSet<long> { firstPipe.Id.Value, secondPipe.Id.Value, fitting.Id.Value };
        if (!RevitMepCurveCreator.HasOnlyRootsAndHostedCoverings(doc, createdMembers,
            RevitMepCurveCreator.NetworkMembers(merged)))
            return "The routed elbow introduced another member into the pipe system.";

        // A survivor whose id is neither original system must have been added by the current
        // write. It is then recorded as created so preservation tracks it.
        if (!mergeable.Contains(merged.Id.Value))
        {
            var mutation = RevitDocumentWriteGuard.CurrentAudit(doc);
            if (mutation?.WasAdded(merged.Id.Value) != true)
                return "The routed elbow joined an unrelated preexisting system.";
            this._preservation?.RecordCreated(merged.Id.Value);
        }
        return null;
    }

    private CreateResult RouteReviewedElbow(CreateRoutedPipeElbowCommand command, Document doc,
        Connector first, Connector second,
        PipeEndState firstState, PipeEndState secondState,
        ElementId systemType, HashSet<long> mergeableSystemMembers)
    {
        var firstPipe = firstState.Pipe;
        var secondPipe = secondState.Pipe;
        // The using disposes the transaction on every return path, including the refusals that
        // come after the commit.
        using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
            FennoRaTransactionName.For(TransactionOp.Connect, "Reviewed pipe elbow", command.SourceName));
        tx.Start();
        // The preprocessor handles Revit failures raised during commit, and clear-after-rollback
        // discards failure messages left by a rollback.
        tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions()
            .SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null))
            .SetClearAfterRollback(true));
        try
        {
            // NewElbowFitting can throw the Revit exceptions caught below when no fitting fits the
            // two connectors.
            var fitting = doc.Create.NewElbowFitting(first, second);
            // Regenerate before commit so connectors and system membership reflect the new fitting
            // when they are checked.
            doc.Regenerate();
            // The checks that follow read the committed document.
            if (tx.Commit() != TransactionStatus.Committed)
                return RefuseElbow(command, "Revit rejected the routed elbow.");
            if (!JoinsReviewedEnds(fitting, firstPipe, firstState.RoutedEnd, secondPipe, secondState.RoutedEnd))
                return RefuseElbow(command, "The routed fitting did not connect the two reviewed ends through its two sockets.");
            if (!firstState.KeptFarEnd() || !secondState.KeptFarEnd())
                return RefuseElbow(command, "The routed fitting changed a far pipe end or its existing connections.");
            var mergeFailure = this.MergedSystemRefusal(doc, firstPipe, secondPipe, fitting,
                systemType, mergeableSystemMembers);
            if (mergeFailure is not null) return RefuseElbow(command, mergeFailure);
            // Mergeable systems that no longer exist were absorbed by the merge. Example: {10, 20}
            // merged into 10 records 20 as deleted.
            this._preservation?.RecordDeleted(mergeableSystemMembers.Where(id => doc.GetElement(new ElementId(id)) is null));
            var firstBefore = firstState.Before;
            // The before-states of the reviewed pipes are enlisted with preservation only after
            // every check has passed.
            if (firstBefore is not null) this._preservation.Enlist(firstBefore);
            var secondBefore = secondState.Before;
            if (secondBefore is not null) this._preservation.Enlist(secondBefore);
            return CreateResult.Ok(fitting.Id.Value);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException
            or Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Roll back a still-open transaction so it does not block later edits on the document.
            if (tx.GetStatus() == TransactionStatus.Started)
                tx.RollBack();
            // The refusal carries Revit's own message so the reason stays specific.
            return RefuseElbow(command, $"Revit could not route this reviewed elbow: {ex.Message}");
        }
    }

    /// <summary>
    /// Every elbow refusal becomes a held-out inapplicable intent with high severity. The optional
    /// missing value names a host setup gap, such as a routing-preference elbow rule.
    /// </summary>
    private static CreateResult RefuseElbow(CreateRoutedPipeElbowCommand command,
        string reason, string missing = null) =>
        CreateResult.HeldOutWith(new InapplicableIntent(command.SourceName, "create",
            "Reviewed two-socket elbow", "Unrealized", reason, "high", null, null, missing));

    private static bool JoinsReviewedEnds(FamilyInstance fitting, Pipe first, int firstEnd,
        Pipe second, int secondEnd)
    {
        // Only a pipe-fitting category counts. A fitting of another category fails here even if it
        // is connected.
        if (fitting.Category?.BuiltInCategory != BuiltInCategory.OST_PipeFitting) return false;
        if (RevitMepJoints.EndConnector(first, firstEnd) is not { } firstConnector ||
            RevitMepJoints.EndConnector(second, secondEnd) is not { } secondConnector) return false;
        // Only piping end connectors are counted, so connectors of other domains or types on the
        // family do not affect the two-socket check.
        var ports = RevitMepJoints.Connectors(fitting.MEPModel?.ConnectorManager)
            .Where(port => port.ConnectorType == ConnectorType.End && port.Domain == Domain.DomainPiping).ToArray();
        // The fitting must have exactly two piping end ports, each reviewed end must connect to
        // one of them, and both pipe connectors must report being connected.
        return ports.Length == 2 &&
            ports.Any(port => port.IsConnectedTo(firstConnector)) &&
            ports.Any(port => port.IsConnectedTo(secondConnector)) &&
            firstConnector.IsConnected && secondConnector.IsConnected;
    }

    /// <summary>
    /// The returned predicate checks a replacement element later. A null predicate with a reason
    /// means the replacement is refused.
    /// </summary>
    private System.Func<Element, bool> CaptureReplacementPreservation(Element original, IElementCommand target,
        ReplacePlan plan, out string reason) =>
        target is CreateRoutedPipeElbowCommand elbow && original is DirectShape promotedElbow
            ? this.CaptureReviewedPromotion(promotedElbow, elbow, out reason)
            : PreserveCurvedPanelTypes(original, target,
                this._preservation.CaptureReplacement(original, plan.AuthorizedFields), out reason);

    /// <summary>
    /// Capture succeeds only for an import placeholder whose stored command, uid, identity and
    /// geometry all still match this reviewed elbow.
    /// </summary>
    private System.Func<Element, bool> CaptureReviewedPromotion(DirectShape original,
        CreateRoutedPipeElbowCommand command, out string reason)
    {
        // The generic reason covers every null return below except a preservation refusal, which
        // overwrites it.
        reason = "The fitting proxy has no matching reviewed geometry and identity in this project.";
        if (original.ApplicationId != "FennoRa_ImportPlaceholder" ||
            command.First is not { } first || command.Second is not { } second ||
            this._identitySnapshot?.ProjectId is not { } projectId || this._preservation is null)
            return null;
        // The same destructive-deletion check as for native deletes runs here, because promotion
        // removes the placeholder.
        var refusal = this._preservation.DestructiveDeletionRefusal(original, command.SourceName, projectId);
        if (refusal is not null)
        {
            reason = refusal;
            return null;
        }

        // The uid and identity read here are compared against the snapshot now and reused by the
        // predicate below, so the replacement must carry the same values.
        var stored = RevitImportPlaceholderReader.ReadState(original);
        var uid = RevitElementIdentityStamp.ReadUid(original);
        var identity = FennoRaElementIdentity.Read(original);
        if (stored.Command.SourceName != command.SourceName || stored.Command.IfcType != "IfcPipeFitting" ||
            stored.Command.Mesh is null ||
            string.IsNullOrEmpty(uid) || uid != ElementBindingIdentity.UidForSnapshot(this._identitySnapshot, command.SourceName) ||
            identity != ElementBindingIdentity.ForSnapshot(this._identitySnapshot, command.SourceName).IfcGlobalId ||
            !ImportPlaceholderGeometry.AlreadyMatches(RevitImportPlaceholderReader.ReadFrame(original), stored.Command, stored.Command))
            return null;

        // The predicate resolves both pipes again at check time through the host resolver, and
        // requires the new fitting to join the reviewed ends.
        return replacement => replacement is FamilyInstance fitting &&
            FennoRaElementIdentity.Read(fitting) == identity &&
            RevitElementIdentityStamp.ReadUid(fitting) == uid &&
            this._hostResolver?.Invoke(first.SourceName) is { } firstId &&
            this._hostResolver?.Invoke(second.SourceName) is { } secondId &&
            fitting.Document.GetElement(new ElementId(firstId)) is Pipe firstPipe &&
            fitting.Document.GetElement(new ElementId(secondId)) is Pipe secondPipe &&
            JoinsReviewedEnds(fitting, firstPipe, first.EndIndex, secondPipe, second.EndIndex);
    }

    private UpdateResult UpdateReviewedElbow(long id, CreateRoutedPipeElbowCommand command)
    {
        var doc = this._activeDocument;
        // NotReady and Vanished separate a missing document from an element that has disappeared.
        if (doc is null) return UpdateOutcome.NotReady;
        var element = doc.GetElement(new ElementId(id));
        if (element is null) return UpdateOutcome.Vanished;
        if (command.First is not { } first || command.Second is not { } second)
            return new UpdateResult(UpdateOutcome.Refused, 0,
                HostReason: "The reviewed fitting needs two different pipe ends, one per socket.");
        // A DirectShape is the placeholder form. It cannot be edited into a fitting, so the update
        // is turned into a replacement.
        if (element is DirectShape)
            return UpdateOutcome.NeedsReplace;
        if (element is not FamilyInstance fitting)
            return UpdateOutcome.Unsupported;
        // Unresolved pipes give NotReady, so the update can be tried again once the pipes exist.
        if (this._hostResolver?.Invoke(first.SourceName) is not { } firstId ||
            this._hostResolver.Invoke(second.SourceName) is not { } secondId)
            return UpdateOutcome.NotReady;
        // A mismatch is refused without any edit, so the fitting's current connections stay
        // untouched.
        if (doc.GetElement(new ElementId(firstId)) is not Pipe firstPipe ||
            doc.GetElement(new ElementId(secondId)) is not Pipe secondPipe ||
            !JoinsReviewedEnds(fitting, firstPipe, first.EndIndex, secondPipe, second.EndIndex))
            return new UpdateResult(UpdateOutcome.Refused, 0,
                HostReason: "The existing fitting connects different pipe ends. Its current joins were retained.");
        // A fitting that already joins the reviewed ends needs no change, so Applied is returned
        // without opening a transaction.
        return UpdateOutcome.Applied;
    }

    /// <summary>Whether this update adds sloped glazing to a non-glazing footprint roof that had none when
    /// last written.</summary>
    private static bool StartsRoofGlazing(Element element, IElementCommand target,
        UpdateContext context, IReadOnlyCollection<ElementField> fields) =>
        element is FootPrintRoof roof && !RevitRoofGlazing.IsGlazing(roof.RoofType)
            && target is CreateRoofCommand { SlopedGlazing: not null }
            && context.LastWritten is CreateRoofCommand { SlopedGlazing: null }
            && fields.Contains(ElementField.SlopedGlazing);

    /// <summary>The ids of the roof's curtain-grid parts that the previously written glazing may replace;
    /// empty when the prior glazing does not qualify or any part carries human data or overrides.</summary>
    private IReadOnlyList<long> QualifiedRoofGlazingParts(Element element, IElementCommand target,
        UpdateContext context, IReadOnlyCollection<ElementField> fields)
    {
        // Every condition must hold: a relevant field changed, the prior glazing came from the
        // same source with full mullion and panel counts, preservation allows deletion, and the
        // roof frame still holds. Otherwise nothing qualifies.
        if (element is not FootPrintRoof roof ||
            !fields.Any(field => field is ElementField.SlopedGlazing or ElementField.FootprintBoundary) ||
            context.LastWritten is not CreateRoofCommand prior || prior.SlopedGlazing is null ||
            prior.GlazingFaces.Count == 0 || prior.SourceName != target.SourceName ||
            prior.GlazingFaces.Any(face => face.MullionCount is null || face.PanelCount is null) ||
            this._identitySnapshot?.ProjectId is not { } projectId || this._preservation is null ||
            this._preservation.DestructiveDeletionRefusal(roof, prior.SourceName, projectId) is not null ||
            !RevitRoofGlazing.FrameHolds(roof, prior))
            return [];

        var partIds = RevitReplacementProtection.CurtainGridPartIds(roof);
        // Ids that no longer resolve are dropped by OfType before the human-data check.
        var parts = partIds.Select(id => roof.Document.GetElement(new ElementId(id)))
            .OfType<Element>().ToArray();
        // The helper is created once, from the first roof's document, and then reused.
        this._replacementProtection ??= new RevitReplacementProtection(roof.Document);
        // Qualification is all-or-nothing: one part with human data or overrides empties the whole
        // list.
        return parts.Any(part =>
                RevitReplacementProtection.HumanDataOfAPart(part) is not null ||
                this._replacementProtection.HasOverrides(part))
            ? []
            : parts.Select(part => part.Id.Value).ToArray();
    }

    /// <summary>The reach of the pre-existing walls in the active document, or null when no document or
    /// preservation store is available.</summary>
    public PreexistingWallReach ReadPreexistingWallReach() =>
        this._activeDocument is { } doc && this._preservation is { } preservation
            ? PreexistingWallReachFor(doc, preservation)
            : null;

    /// <summary>Optional cap on the number of walls created in one transaction.</summary>
    internal int? WallCreateBatchCap { get; set; }

    /// <summary>One top-level wall-create transaction's element budget; unlimited unless capped.</summary>
    public int WallCreateBatchSize => WallCreateBatchCap ?? int.MaxValue;

    /// <summary>Creates the walls as one run and returns the result of each command, or null when no run
    /// was made.</summary>
    public IReadOnlyList<CreateResult> CreateWalls(
        IReadOnlyList<CreateWallCommand> commands) =>
        this.CreateWallRun(commands, static () => false)?.Results;
}
