using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using static RevitAddin.RevitOverlay;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Applies the commanded model-group layers: one leader per resolved member, drawn from a labelled
/// placement marker at the members' centroid to the member's anchor, plus one element glyph per
/// member. On the apply path the group instance name is also stamped on every resolved member,
/// and stale stamps are cleared, through the stamp memo.
///
/// The stamp memo is mutated inside the forward-pass transaction, so its state is captured for
/// rollback (<see cref="CaptureRollback"/>) and can be invalidated when a transaction may have
/// rolled back.
/// </summary>
internal sealed class RevitModelGroupApplier
{
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private readonly ModelGroupMemberHoldOuts _holdOuts = new();
    private readonly RevitElementCreator? _creator;
    private readonly Func<Document, Func<long, bool>>? _ownership;
    private readonly Func<Document, IEnumerable<Element>> _stampCandidates;
    private readonly ModelGroupStampMemo<Document> _stampMemo;
    private readonly BindingLedger _ledger;
    private readonly ILogger _log;

    public RevitModelGroupApplier(
        BindingLedger ledger,
        ILogger log,
        ModelGroupStampMemo<Document>? stampMemo = null,
        Func<Document, IEnumerable<Element>>? stampCandidates = null,
        RevitElementCreator? creator = null,
        Func<Document, Func<long, bool>>? ownership = null,
        IInapplicableIntentSink? inapplicableIntents = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // The default memo matches documents by document key, not by reference.
        _stampMemo = stampMemo ?? CreateStampMemo(log);
        _stampCandidates = stampCandidates ?? StampCandidates;
        _creator = creator;
        _ownership = ownership;
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>The stamp memo, comparing documents by their document key.</summary>
    internal static ModelGroupStampMemo<Document> CreateStampMemo(ILogger log)
        => new((stored, current) => RevitDocumentKeys.IsSameDocument(stored, current, log));

    /// <summary>
    /// Captures the stamp memo's state for rollback registration. It is mutated INSIDE the
    /// forward-pass transaction, so a refused or empty pass must undo it — otherwise a later pass
    /// could skip parameter writes against stamps that vanished with the rolled-back transaction.
    /// </summary>
    internal Action CaptureRollback() => _stampMemo.CaptureRollback();

    /// <summary>
    /// Drops the stamp memo's scan state. Unless claims are preserved, the memo is fully
    /// invalidated and the published hold-outs are forgotten as well.
    /// </summary>
    internal void Invalidate(bool preserveClaims = false)
    {
        // Preserving claims drops only the scan state. The recorded claims and the published
        // hold-outs survive.
        if (preserveClaims) _stampMemo.InvalidateScan();
        else
        {
            _stampMemo.Invalidate();
            _holdOuts.Forget();
        }
    }

    /// <summary>
    /// True when an EMPTY group snapshot must still be applied; the policy lives in the stamp memo.
    /// </summary>
    public bool ShouldApplyEmptySnapshot(int priorReadableGroups, bool mayClearStamps)
        => _stampMemo.ShouldApplyEmptySnapshot(priorReadableGroups, mayClearStamps);

    public GroupGlyphs Apply(
        Document document,
        IReadOnlyList<ModelGroup> groups,
        bool mayClearStamps)
        => BuildGlyphs(document, groups, mayClearStamps);

    /// <summary>
    /// Builds the glyphs WITHOUT performing the member-stamp WRITE.
    /// </summary>
    internal GroupGlyphs ReadGlyphs(Document document, IReadOnlyList<ModelGroup> groups)
        => BuildGlyphs(document, groups, mayClearStamps: false, writeMetadata: false);

    private GroupGlyphs BuildGlyphs(
        Document document,
        IReadOnlyList<ModelGroup> groups,
        bool mayClearStamps,
        bool writeMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(groups);

        // An empty snapshot still runs the stamp pass with no stamps, so stale stamps can be
        // cleared when mayClearStamps allows.
        if (groups.Count == 0)
        {
            if (writeMetadata) StampInstanceNames(document, Array.Empty<Stamp>(), mayClearStamps);
            return new GroupGlyphs(Array.Empty<InferredConnectionsElementGlyph>(), Array.Empty<InferredConnectionsArrowGlyph>());
        }

        var elements = new List<InferredConnectionsElementGlyph>();
        var leaders = new List<InferredConnectionsArrowGlyph>();
        var stamps = new List<Stamp>();
        var unresolved = 0;

        foreach (var group in groups)
        {
            var members = ResolveMembers(document, group);
            // A group with no resolved member yields no glyph and no stamp. It is only counted for
            // the warning.
            if (members.Count == 0) { unresolved++; continue; }

            var colour = ModelGroupPlan.ColorIndex(
                ModelGroupPlan.ColorKey(group), InferredConnectionsController.RootPalette.Count);

            // THE PLACEMENT MARKER TARGETS THE MEMBERS' CENTROID, labelled at the highest member
            // top. Each member leader is drawn FROM it to that member's anchor in the group's colour.
            var points = new List<Vec3>();
            points.AddRange(members.Select(m => new Vec3(m.Anchor.X, m.Anchor.Y, m.Anchor.Z)));
            // When Centroid yields nothing, the group adds neither glyphs nor stamps, and it is
            // not counted as unresolved either.
            if (ModelGroupPlan.Centroid(points, ModelGroupPlan.PinLiftFeet) is { } centroid)
            {
                var centroidXyz = new XYZ(centroid.X, centroid.Y, centroid.Z);
                // The label sits at the highest member top. For member tops of 3.0 and 7.5, the
                // label Z is 7.5.
                var labelZ = members.Max(m => m.TopZ);
                elements.Add(new InferredConnectionsElementGlyph(
                    Anchor: centroidXyz, BoxMin: null, BoxMax: null, labelZ, colour, IsRoot: true));
                foreach (var m in members)
                {
                    elements.Add(new InferredConnectionsElementGlyph(
                        Anchor: m.Anchor, BoxMin: m.BoxMin, BoxMax: m.BoxMax, m.TopZ, colour,
                        IsRoot: false));
                    leaders.Add(new InferredConnectionsArrowGlyph(centroidXyz, m.Anchor, colour));
                    stamps.Add(new Stamp(m.Id, group.InstanceName, m.Name));
                }
            }
        }

        if (unresolved > 0)
        {
            _log.Warning(
                "model groups: {Count} of {Total} placement(s) resolved NO member in this document — their glyphs are absent, and their members carry no instance name",
                unresolved,
                groups.Count);
        }

        // THE MEMBER STAMP IS A TARGETED WRITE: on every forward pass the apply path writes the
        // group instance name on every resolved member, and CLEARS it from any member no longer
        // asserted.
        if (writeMetadata) StampInstanceNames(document, stamps, mayClearStamps);

        // There is one leader per stamped member, so the leader count is the resolved-member
        // count.
        _log.Information(
            "model groups: {Groups} placement(s), {Members} resolved member(s)",
            groups.Count - unresolved,
            leaders.Count);
        return new GroupGlyphs(elements, leaders);
    }

    private List<Member> ResolveMembers(Document document, ModelGroup group)
    {
        var members = new List<Member>();
        foreach (var name in group.MemberNames)
        {
            try
            {
                // A member that throws is logged and skipped, and the rest of the group still
                // resolves.
                if (TryResolveMember(document, name, out var member)) members.Add(member);
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "model groups: skipped member {Member} of {InstanceName}", name, group.InstanceName);
            }
        }
        return members;
    }

    /// <summary>
    /// Resolves a member name through <c>BindingLedger.TryResolveSourceName</c> and
    /// <c>document.GetElement</c>. The glyph ANCHOR is the element's bounding-box middle, falling
    /// back to its location point or curve midpoint when it has no bounding box.
    /// </summary>
    private bool TryResolveMember(Document document, string name, out Member member)
    {
        member = default;

        Element? element;
        ElementId id;
        if (_ledger.TryResolveSourceName(name, out var value))
        {
            element = document.GetElement(new ElementId(value));
            if (element is null) return false;
            id = new ElementId(value);
        }
        else
        {
            return false;
        }

        // Passing a null view gives the element's model bounding box, not a view-specific one.
        var box = element.get_BoundingBox(null);
        if (box is not null)
        {
            member = new Member(
                Name: name,
                Id: id,
                Anchor: (box.Min + box.Max) / 2,
                BoxMin: box.Min,
                BoxMax: box.Max,
                TopZ: box.Max.Z);
            return true;
        }

        // An element with neither a bounding box nor a point or curve location does not resolve.
        if (LocationAnchor(element) is not { } anchor) return false;
        member = new Member(name, id, anchor, BoxMin: null, BoxMax: null, TopZ: anchor.Z);
        return true;
    }

    private static XYZ? LocationAnchor(Element element) => element.Location switch
    {
        LocationPoint point => point.Point,
        LocationCurve curve => curve.Curve.Evaluate(0.5, normalized: true),
        _ => null,
    };

    private void StampInstanceNames(
        Document document, IReadOnlyList<Stamp> stamps, bool mayClearStamps)
    {
        var expected = new Dictionary<long, string>();
        var memberNames = new Dictionary<long, string>();
        // When an element is a member of several groups, the last stamp wins, so it carries the
        // last group's instance name.
        foreach (var (id, instanceName, member) in stamps)
        {
            expected[id.Value] = instanceName;
            memberNames[id.Value] = member;
        }
        _stampMemo.ScanIfNeeded(document, expected, mayClearStamps,
            () => ScanAndStamp(document, expected, memberNames, mayClearStamps));
    }

    /// <summary>
    /// The label carrier domain: non-type elements of the owned categories, plus openings.
    /// </summary>
    internal static IEnumerable<Element> StampCandidates(Document document)
        => new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .WherePasses(new LogicalOrFilter(
                new ElementMulticategoryFilter(RevitOwnedCategories.All.ToList()),
                new ElementClassFilter(typeof(Opening))))
            .ToElements();

    /// <summary>Scan, plan and write ONE atomic batch.</summary>
    private bool ScanAndStamp(
        Document document,
        Dictionary<long, string> expected,
        Dictionary<long, string> memberNames,
        bool mayClearStamps)
    {
        try
        {
            // Without an ownership scope, every stamp pass throws and rolls back, even one with
            // nothing to write.
            var owns = _ownership?.Invoke(document)
                ?? throw new InvalidOperationException(
                    "Model-group metadata requires an exact native ownership scope.");
            var plan = PlanStamps(document, expected, memberNames, mayClearStamps, owns);
            // A pass with nothing to change never touches the creator, so a missing creator only
            // matters once there is a write or a clear.
            if (plan.Writes.Count == 0 && plan.Clears.Count == 0)
            {
                // No write this pass — mark the current expected state as verified. Held-out
                // members never claim.
                RecordClaims(plan.VerifiedClaims);
                PublishHeldOut(plan.HeldOut);
                return true;
            }

            var creator = _creator ?? throw new InvalidOperationException(
                "Model-group metadata requires the shared preservation executor.");
            // Clears are written as empty strings in the same batch as the writes, so one
            // transaction either sets and clears everything or changes nothing.
            var targets = plan.Writes.Concat(plan.Clears.Select(element => (element, string.Empty))).ToList();
            // The step returns the refusal instead of throwing it, and it is rethrown below only
            // after the executor has finished. A refusal therefore still reaches the rethrowing
            // catch, and the forward pass rolls back.
            var refused = creator.ExecutePreservedStepKeepingRefusal<Exception>(
                FennoRaTransactionName.For(TransactionOp.Create, "Model group instance names"),
                () => WriteLabels(document, owns, creator, targets) is { } refusal
                    ? new InvalidOperationException(refusal)
                    : null,
                failure => failure is null,
                failure => failure);
            // Rethrowing through ExceptionDispatchInfo keeps the refusal's original stack trace.
            if (refused is not null) ExceptionDispatchInfo.Throw(refused);
            // Claims and clears are recorded only after the batch was accepted, so the memo never
            // remembers a stamp that a refused write left out.
            RecordClaims(plan.VerifiedClaims);
            // Written values become claims, so the next pass can recognise them as this tool's own
            // stamps.
            RecordClaims(plan.Writes.Select(t => (t.Item1.Id.Value, t.Item2)));
            foreach (var element in plan.Clears)
                _stampMemo.RecordCleared(element.Id.Value);
            PublishHeldOut(plan.HeldOut);
            _log.Information(
                "model groups: {Parameter} — wrote {Written}, cleared {Cleared} stale",
                "FennoRa_GroupInstance", plan.Writes.Count, plan.Clears.Count);
            return true;
        }
        catch (Exception ex)
        {
            // DELIBERATELY rethrown: a refused stamp pass is NOT a completed empty publish, and
            // the forward pass must roll back.
            _log.Error(
                ex,
                "model groups: instance-name stamp refused; forward pass must roll back, {Count} requested member(s)",
                expected.Count);
            throw;
        }
    }

    /// <summary>
    /// Plans the writes and clears for every stamp candidate. A member whose native identity is
    /// not owned throws, which vetoes the ENTIRE pass through <see cref="ScanAndStamp"/>'s
    /// rethrowing <c>catch</c>: never a partial attempt.
    /// </summary>
    private StampPlan PlanStamps(
        Document document,
        Dictionary<long, string> expected,
        Dictionary<long, string> memberNames,
        bool mayClearStamps,
        Func<long, bool> owns)
    {
        // This is a copy, so removing found ids leaves exactly the members absent from the
        // candidate domain; those are held out as MissingMember below.
        var unresolved = new Dictionary<long, string>(expected);
        var plan = new StampPlan([], [], [], []);
        foreach (var element in _stampCandidates(document))
        {
            var current = RevitModelGroupLabel.Read(element);
            var (want, found) = unresolved.TryGetValue(element.Id.Value, out var foundWant)
                ? (foundWant, true)
                : (null, false);
            var elementId = element.Id.Value;
            if (found)
            {
                unresolved.Remove(elementId);
                // Ownership is checked before writability, so an unowned member throws and vetoes
                // the pass even when it could not carry the label anyway.
                if (!owns(elementId))
                    throw new InvalidOperationException(
                        $"Model-group member '{memberNames[elementId]}' has an unproven native identity.");
                if (!RevitModelGroupLabel.CanWrite(element))
                {
                    plan.HeldOut.Add(HeldOut(element, memberNames[elementId], want!,
                        ModelGroupHoldOutReason.UnwritableCarrier));
                    // An unwritable member gets no write, clear or claim; skipping the memo
                    // decision keeps a later pass from treating it as stamped.
                    continue;
                }
                // Only an ordinal match counts as verified. A case-only difference still goes to
                // the memo as a mismatch.
                if (string.Equals(current, want, StringComparison.Ordinal))
                    plan.VerifiedClaims.Add((elementId, want!));
            }
            // The disposition lives in `ModelGroupStampMemo`.
            AddStampAction(plan, element, current, want, _stampMemo.Decide(
                elementId, current, want, mayClearStamps, owns(elementId)));
        }

        foreach (var (id, member) in unresolved)
            plan.HeldOut.Add(HeldOut(document.GetElement(new ElementId(id)), memberNames[id],
                member, ModelGroupHoldOutReason.MissingMember));
        return plan;
    }

    private static ModelGroupHeldOutMember HeldOut(
        Element? element, string member, string instanceName, ModelGroupHoldOutReason reason)
        => new(member, instanceName, element?.Category?.Name ?? "uncategorized", reason);

    /// <summary>Copies this pass's held-out outcomes to the operator log and the hold-out sink.</summary>
    private void PublishHeldOut(List<ModelGroupHeldOutMember> heldOut)
    {
        // Only the first 20 members are named in the log; the sink still receives the full list.
        if (heldOut.Count > 0)
            _log.Warning(
                "model groups: {Count} member(s) cannot carry {Parameter}; each is held out with its own finding: {Members}",
                heldOut.Count,
                "FennoRa_GroupInstance",
                // Diagnostics are bounded — the full set is published to the hold-out sink below.
                string.Join(", ", heldOut.Take(20).Select(member => member.Member + " (" + member.Category + ")")));
        _holdOuts.Publish(_inapplicableIntents, heldOut);
    }

    private void AddStampAction(StampPlan plan, Element element, string? current, string? want, ModelGroupStampAction action)
    {
        // A Write decision with a null want is dropped, because there is no value to write.
        if (action == ModelGroupStampAction.Write && want is not null)
            plan.Writes.Add((element, want));
        else if (action == ModelGroupStampAction.Clear)
            plan.Clears.Add(element);
        else if (action == ModelGroupStampAction.LeaveHumanEdit)
            _log.Information(
                "model groups: preserving a human-edited {Parameter} on element {ElementId}: {Current}",
                "FennoRa_GroupInstance", element.Id.Value, current);
    }

    private void RecordClaims(IEnumerable<(long Id, string Value)> claims)
    {
        foreach (var (id, value) in claims)
            _stampMemo.RecordClaim(id, value);
    }

    private static string? WriteLabels(
        Document document,
        Func<long, bool> owns,
        RevitElementCreator creator,
        List<(Element Element, string Value)> targets)
    {
        // Every target must be owned and writable. The native metadata is captured before the
        // write and accepted only once every label reads back on its original native identity.
        var changedSchemas = new HashSet<Guid>();
        var changedParameters = new HashSet<Guid>();
        foreach (var target in targets)
        {
            // Ownership and writability are checked again inside the executor step. A failure here
            // is returned as a refusal before anything is written.
            if (!owns(target.Element.Id.Value) || !RevitModelGroupLabel.CanWrite(target.Element))
                return "A model-group label has no owned, writable native carrier.";
            changedSchemas.UnionWith(RevitModelGroupLabel.ChangedSchemas(target.Element));
            changedParameters.UnionWith(RevitModelGroupLabel.ChangedParameters(target.Element));
        }

        // The native metadata is captured before the write and accepted only after every label
        // reads back. A refused or mismatched write never accepts the observation.
        var observation = creator.CaptureNativeMetadata(targets.Select(target => target.Element), changedSchemas, changedParameters);
        var expectations = targets
            .Select(target => (Id: target.Element.Id.Value, target.Element.UniqueId, target.Value)).ToList();
        var written = CommitLabels(document, owns, targets);
        if (written is not null) return written;
        // Comparing UniqueId as well as the id catches an id that now resolves to a different
        // element.
        if (expectations.Any(target =>
                !LabelReadsBack(document, owns, target.Id, target.UniqueId, target.Value)))
            return "A model-group label did not read back on its original native identity.";
        creator.AcceptNativeObservation(observation);
        return null;
    }

    private static string? CommitLabels(
        Document document,
        Func<long, bool> owns,
        List<(Element Element, string Value)> targets)
    {
        // An early return leaves the started transaction uncommitted, and disposing it rolls back
        // every label already written in it.
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            document, FennoRaTransactionName.For(TransactionOp.Create, "Model group instance names"));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        foreach (var (element, value) in targets)
        {
            if (!owns(element.Id.Value) || !RevitModelGroupLabel.Write(element, value))
                return "A model-group label write was refused.";
        }
        return transaction.Commit() == TransactionStatus.Committed
            ? null : "Model-group labels did not commit.";
    }

    private static bool LabelReadsBack(
        Document document,
        Func<long, bool> owns,
        long id,
        string uid,
        string value)
    {
        if (!owns(id)) return false;
        return document.GetElement(new ElementId(id)) is { } element
            && element.UniqueId == uid
            && RevitModelGroupLabel.Read(element) == value;
    }

    private readonly record struct Member(
        string Name,
        ElementId Id,
        XYZ Anchor,
        XYZ? BoxMin,
        XYZ? BoxMax,
        double TopZ);

    private readonly record struct Stamp(ElementId Id, string InstanceName, string Member);

    /// <summary>The stamp pass's exact per-element work list.</summary>
    private sealed record StampPlan(
        List<(Element Element, string Value)> Writes,
        List<Element> Clears,
        List<(long Id, string Value)> VerifiedClaims,
        List<ModelGroupHeldOutMember> HeldOut);

    internal readonly record struct GroupGlyphs(
        IReadOnlyList<InferredConnectionsElementGlyph> Elements,
        IReadOnlyList<InferredConnectionsArrowGlyph> Leaders);
}
