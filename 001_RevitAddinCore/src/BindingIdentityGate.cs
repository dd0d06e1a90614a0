using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// A REFRESH OF UIDS: Lanlafen regenerated a bound element's content under
/// the SAME stable id, so the UID it is carrying now is stale
/// (<c>Wire/ModelSnapshot.cs</c>). The orchestrator writes the current
/// uid onto the element — through Revit on a live host, through the SAME
/// option-aware primitive on the socket backend — and the corrected value
/// enters the UNCHANGED IFC ExportUsing at the next checkpointed export.
/// NOTHING IS REBUILT: the element keeps its identity, history, and openings,
/// and the value is its own (Decisions.md "Stable ids and the one identity-
/// state machine" — a stable id plus a UID refresh is enough; point-10).
/// </summary>
public readonly record struct UidRefresh(
    /// <summary>The bound element, by its unchanged stable id.</summary>
    long ElementId,
    /// <summary>The family it stamps on.</summary>
    string SourceName,
    /// <summary>The CURRENT uid to write; empty removes a value the design no
    /// longer carries.</summary>
    string Uid);

/// <summary>The outcome of REFUSING a design change that regenerates a bound
/// element's content under the SAME stable id — the
/// <c>UID_CHANGE_NOT_SUPPORTED</c> rule (Decisions.md "Stable ids and the one
/// identity-state machine"). A stale-UID ExportUsing would silently KEEP the
/// model's original uid, and the alternative — replacing the element —
/// erases its identity and whatever is attached to it.</summary>
public sealed record UidRefreshOutcome(
    /// <summary>The findings this refresh stated — refused regenerations and
    /// refused stamps alike.</summary>
    IReadOnlyList<InapplicableIntent> Surfaced,
    /// <summary>false when the time budget ran out BETWEEN regenerations: the
    /// ones beyond it were never examined, so the caller must hold its
    /// acceptance — the orchestrator's ONE closed-world authority for the
    /// fail-closed task-postcondition PASS verdict (failure policy).</summary>
    bool Finished);

/// <summary>
/// THE ONE OWNER of what each regeneration of a bound element's GENERATED
/// CONTENT costs, and of carrying a refreshed uid into the model's checkpoint.
///
/// <para>
/// A regeneration is one of several things, and they are not alike. IN PLACE
/// the element keeps its identity — only its value changed — so the
/// element becomes current through <see cref="ElementUidRefresh"/> and
/// nothing generated is touched. A bound design is RECREATED the moment its
/// type resolves: recreation is the ELEMENT's content, not its
/// classification. A regeneration that is neither (an element with no
/// stamped anchor, whose identity is a level, an edit mode, or the
/// element's own geometry) is REFUSED — there is no value to correct,
/// and recreating would erase the same identity the refusal protects. An
/// element that could not be matched recreates unconditionally; so does one
/// whose parentage changed.
/// </para>
///
/// <para>
/// Before this class the pre-task and after-task wires disagreed and the pass
/// passed whenever that disagreement resolved to a refusal — a bare id that
/// would become a live row if WallRecordReady, IfcExport, or late confirmation
/// landed later. This is the completeness predicate (failure-policy block 14):
/// every id either conserved with an unchanged generated-content
/// fingerprint, or surfaced
/// as <c>UID_CHANGE_NOT_SUPPORTED</c> with the rejection stated. A silent
/// divergence between the two wires is the defect.
/// </para>
/// </summary>
public sealed class ElementUidRefresh
{
    /// <summary>The uid the live read carries (ELEMENT-IDENTITY-MACHINE-RFC
    /// contract-audit finding J-4, T52: PINNED BYTE-FOR-BYTE — the
    /// addin stamps the addin-owned <c>FennoRa_Element_Uid</c> on every bound
    /// element (bind-to-element-uid-spec-2026-07-26 via the
    /// <c>ElementParameterMap</c> <c>BuiltIn.UID</c> binding decision +
    /// <c>0edaf30a</c>, commits 5cc801d/f63c71b/2e64dba, which supersedes the
    /// BUILT-IN <c>ALL_MODEL_MARK</c> this constant named), and the headless
    /// twin reads
    /// the SAME property, so the serializer's element UID, the correction
    /// wire, and the readback compare one source. ONE value,
    /// referenced: the write site (LIVE-GATE body,
    /// <c>AutomationControlledCodePath</c>),
    /// the normal-apply seal
    /// (<c>IfcExportBackend.VerifyUidVisible</c>), and both regeneration wires —
    /// the before-task one (<c>ModelSnapshotExtractor.FindMissingStableIds</c>,
    /// <c>AccountFor</c>) and the post-task one
    /// (<c>IfcExportBackend.SurfaceChangedUids</c>) — read this, so a later
    /// rename is one edit and never a silent disagreement (implementation-
    /// lineage note "The <c>uid</c> parameter name has five owners" —
    /// T52 collapses the disagreement: the name no longer exists in the
    /// revit bit-patterns the write writes the retired shared bit-patterns
    /// instead).</summary>
    public const string UidField = "uid";

    /// <summary>
    /// One document names every refusal and every UNREACHABLE element the
    /// after-task query returns — two of its VALUES: a refusal in its
    /// authoring world is a DOCUMENT property (a project file's edit mode does
    /// not follow the file), and an element the query could not reach at all
    /// is not the design's but the USER'S to reach. Neither has a design line
    /// to name (failure-policy §"On every task result").
    /// </summary>
    public const string DocumentElement = "Refresh Element Uids";

    private const string Consequence =
        "the readable UID carrier is unchanged; IFC export must project identity " +
        "from a verified accepted checkpoint and refuse any conflicting readable UID";
    /// <summary>
    /// This is appended straight after Why, hence the leading "; ".
    /// </summary>
    private const string Retry =
        "; Lanlafen AI writes it again with the next design change";

    /// <summary>Why THIS regeneration is refused, and what it consequences — one
    /// finding per (element, value).</summary>
    public static InapplicableIntent RefusedFinding(
        UidRefresh refresh, UidStampTarget refusal)
    {
        (string Why, string Confidence) = refusal switch
        {
            UidStampTarget.Missing => (
                $"no element stands at its bound Revit id {refresh.ElementId}, so its " +
                "FennoRa_Element_Uid cannot be written",
                "low"),

            UidStampTarget.GroupMember => (
                "the element is a member of a Revit group, which is yours to change in " +
                $"Edit Group",
                "low"),

            UidStampTarget.HeldByAnotherUser => (
                $"another user holds the element in this workshared model",
                "low"),

            UidStampTarget.MonitorsLinkElement => (
                $"the element monitors an element in a linked model (Copy/Monitor), and " +
                $"Lanlafen AI does not change it",
                "low"),

            UidStampTarget.NoWritableParameter => (
                $"the element has no writable FennoRa_Element_Uid parameter " +
                $"(its category is not bound, or the parameter is read-only)",
                "low"),

            UidStampTarget.Unreadable => (
                $"Lanlafen AI could not confirm the element is its own to write now (it is " +
                $"held for a person's edit in Revit, or reading it failed; the add-in log " +
                $"names the error)",
                "high"),

            UidStampTarget.RolledBack => (
                $"Revit rolled the write back; the add-in log names the error",
                "high"),

            _ => throw new ArgumentOutOfRangeException(
                nameof(refusal), refusal, "Not a refusal."),
        };

        // An empty uid means clearing. Example: uid "A1" yields "stamp the uid 'A1' into ...",
        // while an empty uid yields the clear wording.
        string Fix = refresh.Uid.Length > 0
            ? "stamp the uid '" + refresh.Uid + "' into FennoRa_Element_Uid"
            : "clear the uid the design dropped from FennoRa_Element_Uid";

        // The finding's element is the source name, which is also the key _refused holds it under.
        return new InapplicableIntent(
            refresh.SourceName, UidField, Fix, Consequence, Why + Retry, Confidence);
    }

    /// <summary>The document refusal — one finding per document, never
    /// per refresh.</summary>
    public static InapplicableIntent DocumentRefusedFinding()
    {
        const string Consequence =
            "readable UID carriers are unchanged; IFC export requires verified accepted identities and refuses conflicting readable UIDs";
        // These locals shadow the class's Consequence and Retry, so the document finding carries
        // its own wording. It is tracked by _documentRefused, not _refused.
        const string Retry =
            "the document refuses every write (read-only, or not modifiable now); the " +
            "add-in log names the error, and Lanlafen AI tries again on the next pass";
        return new InapplicableIntent(
            DocumentElement, UidField,
            "bring FennoRa_Element_Uid on the design's elements to their uids",
            Consequence, Retry, "high");
    }

    /// <summary>
    /// These are the uids recorded as landed, keyed by source name with ordinal comparison, and
    /// handed to UidChanges at the start of each Apply.
    /// </summary>
    private readonly Dictionary<string, string> _stamped = new(StringComparer.Ordinal);
    /// <summary>
    /// This holds at most one refusal per source name, and the dedup in Refuse compares against it.
    /// </summary>
    private readonly Dictionary<string, InapplicableIntent> _refused = new(StringComparer.Ordinal);
    /// <summary>
    /// This is set while a document refusal stands, so that refusal is reported once until a
    /// commit.
    /// </summary>
    private bool _documentRefused;
    /// <summary>
    /// Every call goes through ?., so with no sink nothing is reported, and findings reach the
    /// caller only through the surfaced lists.
    /// </summary>
    private IInapplicableIntentSink? sink;

    public ElementUidRefresh(IInapplicableIntentSink sink)
        => this.sink = sink;

    /// <summary>
    /// Applies the snapshot's stamped uids to the model through the task's one
    /// writer, if given (Decisions.md, Completeness predicate rows 1 and 3 —
    /// the one option-aware primitive, called identically by the live host and
    /// the socket backend). The writer's PROBE owns which elements are
    /// refused: what <c>GetStableRepresentationGeneratingElementIds</c> writes
    /// is stable ids in ANY edit mode or owner (decision 0aa2cc50, T52
    /// dossier):
    /// editing mode and a present owner are replaceable, a held edit is not
    /// (T41 retest 0c24cace), a group member and another user's element are not
    /// writable (T43.b, ground every
    /// replaceability claim — the cold probe's false "groups writable" is the
    /// recorded cost of trusting enum presumptions), and a value the EXPORT
    /// cannot carry is named rather than stamped for it to ignore. Leaving
    /// one at a refused value the document will then reject is a defect that
    /// costs far more than the round trip (T59): it reads as a rebuild.
    /// Refusing names the condition in the batch's own findings channel, so what
    /// the project cannot do reads as a finding, never a missing element.
    /// </summary>
    /// <remarks>
    /// Two KINDS of finding land here, and they say different things. A
    /// BUILD changed in place keeps its identity and OPENS, and ITS stamp is
    /// what this writes (live-freeform-edit-2026-07-23: five
    /// wall A5N16 push-pulls landed status applied with the elements
    /// Refused — growing a wall is rebuilding it, a new element with a new
    /// id and no opening, the defect; the acceptance under 6411441e is
    /// that an in-place edit keeps its id AND its openings). A BULK stamp
    /// is one change, so a document refuses all such findings or none of
    /// them (account 1f733ef0, T52: NeverCarriesUid and bare-value refusals
    /// throw as OperationCanceledException; the typed group/ownership/link
    /// /Unreadable refusals stay recoverable findings).
    /// </remarks>
    /// <remarks>
    /// One budget owns the task (<see cref="TaskDeadline"/>): the caller hands
    /// its deadline in, and a refusal that burns the rest of it is held, not
    /// incurred, until a checkpoint rewrite absorbs it (decisions.md §3). A
    /// refresh cannot overrun its own budget — one the caller were handed could
    /// not hold — and the cancellation carries the caller's FIRST cause.
    /// </remarks>
    public UidRefreshOutcome Apply(
        RevitAddin.Core.Wire.ModelSnapshot snapshot,
        Func<string, long?> boundElementId, IUidStampWriter writer,
        Func<bool> expired)
    {
        // The delegates are checked before any probe or write, so a null one fails with nothing
        // changed.
        ArgumentNullException.ThrowIfNull(boundElementId);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(expired);

        IReadOnlyList<(string SourceName, string Uid)> All =
            ElementBindingIdentity.UidChanges(_stamped, snapshot);

        // A family the design no longer keeps settles with it: the model
        // has nothing left to repair.
        HashSet<string> Listed = new(All.Select(change => change.SourceName));
        // ToArray copies the keys first, because Settle removes entries from _refused, and
        // removing while enumerating Keys would throw. A refusal held for a family absent from
        // this pass's changes settles and reports clean.
        foreach (string SourceName in _refused.Keys.Where(name => !Listed.Contains(name)).ToArray())
            Settle(SourceName);

        List<InapplicableIntent> Surfaced = new();
        List<UidRefresh> Writable = new();
        foreach ((string SourceName, string Uid) in All)
        {
            // This is checked before each element. On expiry the findings so far return with
            // Finished false, and refreshes already sorted as Writable are dropped unwritten.
            // Later elements keep their held refusals untouched.
            if (expired())
                return new(Surfaced, Finished: false);

            long? Id = boundElementId(SourceName);
            // With no bound id there is nothing to probe, so the refresh is neither written nor
            // refused.
            if (Id is not long Bound)
            {
                // No bound element: nothing to stamp, and a held refusal settles.
                Settle(SourceName);
                continue;
            }

            Sort(new(Bound, SourceName, Uid), writer, Writable, Surfaced);
        }

        // Finished is false when time ran out during writing or the document refused the write.
        // Element rollbacks alone still count as finished.
        return new(Surfaced, Finished: Write(Writable, writer, expired, Surfaced));
    }

    private void Sort(
        UidRefresh refresh, IUidStampWriter writer,
        List<UidRefresh> writable, List<InapplicableIntent> surfaced)
    {
        // Each refresh is probed on its own, and writes wait until every element is sorted, so
        // batching applies only to Writable ones. AlreadyCurrent lands without any write.
        UidStampTarget Verdict = writer.Probe(refresh);
        switch (Verdict)
        {
            case UidStampTarget.AlreadyCurrent:
                Landed(refresh);
                return;
            case UidStampTarget.Writable:
                writable.Add(refresh);
                return;
            case UidStampTarget.NeverCarriesUid:
                // Carries no parameter of its category's: nothing to write,
                // and the condition belongs to the FAMILY, not to this design.
                // Recorded as stamped and cleared, so it is not surfaced
                // again every pass.
                _stamped[refresh.SourceName] = refresh.Uid;
                _refused.Remove(refresh.SourceName);
                sink?.ReportClean(refresh.SourceName, UidField);
                return;
            default:
                // Every other verdict becomes a finding. RefusedFinding throws for a verdict it
                // does not list, so an unexpected probe answer stops the pass instead of being
                // written.
                Refuse(RefusedFinding(refresh, Verdict), surfaced);
                return;
        }
    }

    private bool Write(
        List<UidRefresh> writable, IUidStampWriter writer,
        Func<bool> expired, List<InapplicableIntent> surfaced)
    {
        // With nothing to write, the writer is never called and the pass counts as finished.
        if (writable.Count == 0)
            return true;

        UidWriteOutcome Outcome = writer.Write(writable);
        // Only a rollback of more than one refresh triggers the per-element retry. A commit, a
        // document refusal or a single rollback is recorded for the whole batch at once.
        if (Outcome != UidWriteOutcome.RolledBack || writable.Count == 1)
            return Record(writable, Outcome, surfaced);

        // One refused element rolls every folded one back. Coalescing is a
        // FAST PATH; the answer is found by DOING: rewrite one at a time, and
        // each outcome lands on the element it describes.
        foreach (UidRefresh Single in writable)
        {
            // Refreshes already rewritten keep their recorded outcome; the rest wait for a later
            // pass.
            if (expired())
                return false;
            // Record returns false only for DocumentRefused, and the loop stops there because that
            // refusal covers every later write too. Example: three refreshes roll back together
            // and are rewritten one by one. If the second meets DocumentRefused, the third is
            // never written and the pass is unfinished.
            if (!Record(
                    new List<UidRefresh>(capacity: 1) { Single },
                    writer.Write([Single]),
                    surfaced))
                return false;
        }
        return true;
    }

    /// <summary>The ONE SITE that turns a rewritten group's outcome into settled
    /// truth about the elements the rewrite refused.</summary>
    private bool Record(
        List<UidRefresh> refreshes, UidWriteOutcome outcome,
        List<InapplicableIntent> surfaced)
    {
        switch (outcome)
        {
            case UidWriteOutcome.Committed:
                refreshes.ForEach(Landed);
                // A COMMIT IS A CHANGE: the document took a transaction again,
                // so a held document refusal is cleared.
                if (_documentRefused)
                {
                    // Any commit clears the held document refusal, even one that touches a single
                    // element.
                    _documentRefused = false;
                    sink?.ReportClean(
                        DocumentElement, UidField);
                }
                return true;
            case UidWriteOutcome.RolledBack:
                refreshes.ForEach(refresh => Refuse(
                    RefusedFinding(refresh, UidStampTarget.RolledBack), surfaced));
                // Element rollbacks are findings, not an unfinished pass, so true is returned.
                return true;
            case UidWriteOutcome.DocumentRefused:
                // One document refusal, surfaced at most once until a write
                // lands again.
                if (!_documentRefused)
                {
                    _documentRefused = true;
                    InapplicableIntent Finding = DocumentRefusedFinding();
                    // This is reported only on the change into refusal. Later refused writes
                    // return false without a new finding until a commit clears the flag.
                    sink?.Report(Finding);
                    surfaced.Add(Finding);
                }
                // Returning false marks the pass unfinished and stops the single-write loop.
                return false;
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(outcome), outcome, "Unknown uid write outcome.");
        }
    }

    /// <summary>A uid the model is carrying: the value is what it should be. A
    /// refusal previously here is settled HERE, and the sink's clean stops
    /// the planner surfacing a standing order from stale wire facts.</summary>
    private void Landed(UidRefresh refresh)
    {
        // The uid is recorded before settling, so the landed value is part of the _stamped handed
        // to UidChanges on the next Apply.
        _stamped[refresh.SourceName] = refresh.Uid;
        Settle(refresh.SourceName);
    }

    private void Settle(string sourceName)
    {
        // ReportClean is sent only when a refusal was actually held, so settling a name that was
        // never refused is silent.
        if (_refused.Remove(sourceName))
            sink?.ReportClean(sourceName, UidField);
    }

    /// <summary>One finding per (element, value) — states across passes without the
    /// model re-reading it, and a changed value is stated once.</summary>
    private void Refuse(InapplicableIntent finding, List<InapplicableIntent> surfaced)
    {
        // A finding equal by == to the one already held is neither reported nor surfaced again. A
        // different one for the same element, such as a new uid changing the stamp text, replaces
        // it and is reported.
        if (_refused.TryGetValue(finding.Element, out InapplicableIntent? Held)
            && Held == finding)
            return;
        _refused[finding.Element] = finding;
        sink?.Report(finding);
        surfaced.Add(finding);
    }
}
