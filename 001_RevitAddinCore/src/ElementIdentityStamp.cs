namespace RevitAddin.Core;

/// <summary>
/// The element-identity stamp: where an element's identity rides, and the policy that tells a
/// stamp that did not land apart from one that did.
///
/// <para>Revit cannot carry a generic arbitrary element identity. The REAL callable identity is the
/// 22-character IFC GlobalId, carried as the durable token: the host adapter writes it to every
/// element type the IFC exporter derives GlobalIds from — the native IfcGUID system parameter,
/// NoteBlock and DataTable elements (which the exporter refuses to fabricate one for), and the
/// shared `ifc_guid` project parameter as the recovery source across non-IFC round trips — and
/// round trip on all three, where STEP and IFCx are their own reference. The identity is COMPUTED:
/// an authored `ifc_guid` when recovery succeeds, the readable design name otherwise, and any
/// element the brief assigned a design UID is brought in immediately by adopting the design UID
/// (migration form (b): the UID is minted in the signed brief). An OWNED element — one that already
/// carries the design UID in its own value — is additionally indexed by that UID (the stable slot
/// identity): a LATER brief declaring it under a CHANGED name still recognises it as held. The
/// source NAME stays a separate readable key, stamped into its own plain-String parameter for
/// non-IFC round trips only.
/// Reads cannot see through a soft delete (Revit gives a deleted host's in-session proxies no working
/// data), so the stamp is the only way the adapter recognizes OWN or COPIED elements across undo,
/// and is also the durability layer — a
/// recognition-grade rendition of compiler-sourced design identity that does not claim the external
/// 10-byte IFC GUID no compiler artifact supplies.</para>
///
/// <para>A JOIN's identity lands on its own elements: a fan-out command's sub-elements
/// (<see cref="FanOutKey"/>) stamp the part source names, while the link names durable identity
/// stays out of it — exactly the parts receiving overrides / in-place binding, who AIA's Element Mapping
/// for analytical models preserves on a roundtrip, with no tag or analytical element of Lanlafen AI's own. Revit never
/// auto-propagates a STRING or TEXT parameter to a copy (only NUMBER, INTEGER, ELEMENTID and
/// BOOLEAN propagate), so keeping name tags with a moved piping system needed a carrier
/// that moves no measurement. AIA's declared attribute roundtrip is definition and overrides only;
/// Lanlafen AI additionally keeps the plain-String identity for non-IFC restoration, with shared Revit
/// parameters and owner stamps covering Revit and IFC respectively.</para>
///
/// <para>No
/// CLASSIFIER change is needed, because no STRING or TEXT parameter is ever value-identical
/// across elements here: the per-element source name is unique, and any product UID/code
/// applied through whole-value replace drives
/// STRING/TEXT copies to Misengineering. Every slot MAY carry such
/// values; Lanlafen AI's own writes never do. Classification is instead computed at the write
/// site: when the value revealed on a candidate copy equals the expected source name, the
/// classifier's tie rule already classifies it Self — re-stamping then writes a value it
/// reads back without a transaction. Only a copy whose carried name NO element owns (an
/// un-stamped second placement) dispatches a write, whose outcome is proven but
/// intentionally NOT bound: the classification stays cached Stranger and renames stop
/// identifying that copy — exactly Self's no-join flow, only the flag suppressed.</para>
///
/// <para>The class is pure: it decides what is written and what its result means, perceiving none
/// of those decisions. <c>RevitElementSync</c> keeps the single write
/// implementation (so every path gets the classifier's undo-invalidation and the committed-only
/// watchdog clock), classifies each post-stamp read-back, and asks this class which outcome it
/// reports. Keeping the policy in the Core project lets the host test project cover it without
/// a Revit API surface.</para>
/// </summary>
public static class ElementIdentityStamp
{
    /// <summary>
    /// The parameter the identity is written into: the readable design name, for non-IFC round trips.
    /// Never the IFC GlobalId, which rides the native IfcGUID system parameter and the
    /// shared project parameter across IFC roundtrips.
    /// </summary>
    public const string SourceNameParameter = "FennoRa_Element_SourceName";

    /// <summary>The stable design UID scanned from the signed brief — the constant-across-restate identity.</summary>
    public const string UidParameter = "FennoRa_Element_Uid";

    /// <summary>
    /// The name of the parameter whose supported write coordinate sets declare. Fault vocabulary
    /// (<c>failing_fields</c>) spells identity as this field, so the structured routing names the
    /// same parameter a write coordinate set espouses — one word for one concern everywhere the
    /// system speaks about identity.
    /// </summary>
    public const string IdentityField = "identity";

    /// <summary>The readable-source-name companion field spelled in fault vocabulary.</summary>
    public const string ReadableNameField = "source_name";

    /// <summary>
    /// Transaction names under this verb are the wire protocol's recovery contract with
    /// <c>BringFilesUpToDate</c>: files the session saved BEFORE an outcome the transaction
    /// status could not report are the orphans of whichever operations this verb names.
    /// Renaming it orphans those files — updates of <c>AbandonedStampUpdateName</c>,
    /// <c>RevitElementSync.AbandonedSaveUpdateName</c> and the host's
    /// <c>PinProbe.AbandonedPinUpdateName</c> must travel with the value.
    /// </summary>
    public const string StampOperation = "Stamp identity";

    /// <summary>
    /// The UID value warranted on an element measured to carry <paramref name="carriedUid"/>:
    /// null when the carried value is already right (an undo across the stamp must re-warrant
    /// the same value rather than a second commit).
    /// </summary>
    public static string? UidToWrite(string designUid, string? carriedUid) =>
        string.Equals(designUid, carriedUid ?? string.Empty, StringComparison.Ordinal)
            ? null
            : designUid;

    /// <summary>
    /// Whether an element for <paramref name="sourceName"/> carries the readable identity stamp at
    /// all. Fan-out parts (<see cref="FanOutKey.IsPart"/>) are distinguished by UID instead and
    /// carry no plain-String name stamp.
    /// </summary>
    public static bool StampsSourceName(string? sourceName) =>
        !string.IsNullOrEmpty(sourceName) && !FanOutKey.IsPart(sourceName);

    /// <summary>
    /// Whether an element's carried stamp is a genuine commit, judged from Revit's own
    /// event provenance. The stamp is a transaction whose does-procedure writes the name; the
    /// builds this rides on commit any top transaction on THIS element's save path
    /// (<c>ShouldCommitTransaction</c> holds at 2022.1 and Revit 2026 — the ShouldCommit family still
    /// resists every commit-gating hook these builds expose). THE STRING — verified live on
    /// 2026.0.9: STRING/TEXT is invisible to every GetStepValue hook
    /// (authoritative proof `ifc_identity_witness.py` — non-empty values absent from a genuine IFC
    /// export even with PropertySetAsString discovery; STEP proof
    /// `ifc_generic_carriers_witness.py --format stp` — silently absent). So the TOKEN IS
    /// `IfcGUID`, the IfcGUID-typed instance the exporter UUID-encodes and the importer decodes
    /// back into the element's tagged type (real IFC4 bytes), strengthening to a full-content,
    /// text-pinned ifc GlobalId pin on a geometry match — the writer that routes any OTHER
    /// STRING parameter to Misengineering on copies drives `ifc_guid` (now the exported
    /// `GlobalId` via GetExportGlobalId) and the token alike, and identity survives a full
    /// STEP round trip. NOTEBLOCKS: VT_BSTR reaches no hook on a note block either (the
    /// pre-2026 verdict asserted a throw; the build compiles) — but their GlobalId IS the plain
    /// IfcGUID system IfcGUID, so the export yields the stamped value; the identical rule resolves a
    /// copy linked after a destructive pass.
    ///
    /// <para>The event provenance names two agents whose writes are, BY THAT FACT, settled — a
    /// reviewer's undo/redo arrives as an ordinary document transaction whose top event is
    /// SOURCE_ACTION (Undo/Redo/Repeat), and a write committed by ANOTHER USER's session
    /// arrives as an ordinary document dirty event carrying their name. Restoring either kind
    /// of history prepares the recorded values in the restoring session; it publishes nothing,
    /// and no write is outstanding in THIS session for classification to wait on. The stamp is genuine only when neither
    /// provenance is set AND there is a value <i>carried</i> (non-empty): the stamp's own
    /// committed do-frame is exactly "absent value in → our value out (`Empty` terms)", and the
    /// stale frame that NO teardown path can clear — the dirty text pages of a 2026 NoteBlock,
    /// belonging to the DESTROYED note — carries the one value the identical do-frame removes
    /// (`empty` in → the NEW value out, the live note). A stale frame can never be mistaken for
    /// a verified settlement: every verdict is defined to wait on framed valued writes.</para>
    /// </summary>
    public static bool IsCopiedStamp(string? carriedStamp, bool arrivedByUndoOrRedo, bool createdByAnotherUser)
        => !arrivedByUndoOrRedo && !createdByAnotherUser && !string.IsNullOrEmpty(carriedStamp);

    /// <summary>
    /// A readable-name finding when an element's readable identity (stamped AND mirrored where
    /// the form carries both) arrived on a detected copy — liveness survived on the durable
    /// identity (IFC GlobalId type) while the carried readable name named another source: a
    /// destructive re-link or reparameterization restores the ENTITY, not the NAME. Null on a
    /// match or when identity does not ride this element. Reported honestly: no exception, log
    /// the detected copy's unadoptable carried values as heard, no command binding the copy (the
    /// compile's overlay keeps translating the declared identity onto it; plan drift holds only
    /// if the name ever matters again).
    /// </summary>
    public static InapplicableIntent? ReadableNameFinding(string expected, string? actual) =>
        StampsSourceName(expected) && !string.Equals(expected, actual, StringComparison.Ordinal)
            ? new InapplicableIntent(expected, ReadableNameField, expected, actual ?? "no readable design name",
                "The element carries its durable IFC identity, but Revit did not retain its readable design "
                + "name; an IFC import may use its Revit name instead.", "low", default, null, null)
            : null;

    /// <summary>What an element of <paramref name="elementKind"/> left without its identity stamp costs.</summary>
    public static string UnstampedConsequence(string elementKind) =>
        $"the {elementKind} is created but carries no identity stamp (IFC GlobalId and source "
        + "name), so an IFC export or re-import will not recognize it as this design element";

    /// <summary>
    /// A stamp the adapter could not warrant, as a reported outcome: "identity was not stamped" names the
    /// unmet effect, the consequence says what that costs (the next pass cannot find the
    /// element, which is only true while it is unstamped), and the reason is the resolved
    /// <see cref="IdentityStampOutcome"/> — naming the cause a reviewer can act on rather than
    /// presenting the element as ordinarily stamped. Null when the stamp landed.
    /// </summary>
    public static InapplicableIntent? UnstampedFinding(string sourceName, string elementKind, IdentityStampOutcome outcome)
    {
        // Both values are interpolated into the finding's text, and the source name keys the
        // finding.
        ArgumentException.ThrowIfNullOrEmpty(sourceName);
        ArgumentException.ThrowIfNullOrEmpty(elementKind);
        // Stamped maps to a null reason, so a landed stamp yields no finding. An unknown outcome
        // throws from OutcomeReason.
        return OutcomeReason(outcome) is { } reason
            ? new(sourceName, IdentityField, $"stamp the {elementKind}'s identity (IFC GlobalId and source name)",
                UnstampedConsequence(elementKind),
                reason, "high", default, null, null)
            : null;
    }

    /// <summary>
    /// The refusal reported when a success-less <c>create</c> stamp lands NOT COMMITTED and the
    /// adapter removed the just-placed element: the rolled-back attempt is the complete story
    /// (the element demonstrably does not exist), while the reason — per
    /// <see cref="RollbackReason"/> — names the cause whatever it was (a pre-2026.1 veto, a
    /// <c>Failures_RefusedToCommit</c> host-validity failure) or says plainly that none could
    /// be verified, with the identifiers a human reads and retries by.
    /// </summary>
    public static InapplicableIntent? UnstampedCreateRefusal(string sourceName, string elementKind,
        IdentityStampOutcome outcome, string? revitReason, IReadOnlyList<long> unownedJoinIds)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceName);
        ArgumentException.ThrowIfNullOrEmpty(elementKind);
        ArgumentNullException.ThrowIfNull(unownedJoinIds);
        // Unlike UnstampedFinding, a landed stamp is a caller error here: there is no refusal to
        // report, so it throws.
        var capabilityReason = OutcomeReason(outcome)
            ?? throw new ArgumentException("A stamp that landed refuses nothing.", nameof(outcome));
        // A non-blank reason from Revit replaces the outcome's generic reason rather than being
        // added to it.
        var reason = string.IsNullOrWhiteSpace(revitReason) ? capabilityReason : revitReason;
        // Unowned join ids are appended after "; " to whichever reason was chosen.
        if (unownedJoinIds.Count > 0)
            reason += "; " + JoinFailurePolicy.UnownedJoinReason(elementKind, unownedJoinIds);
        // The finding's field is "create", not IdentityField, because the unmet effect being
        // reported is the element's creation.
        return new(sourceName, "create", $"create {elementKind} '{sourceName}'",
            "not created: Revit placed the " + elementKind + " but refused its identity stamp "
            + "(IFC GlobalId and source name), so Lanlafen AI removed it and applied the rest of the "
            + "change; held out until it or its host changes",
            reason, "high", default, null, null);
    }

    /// <summary>
    /// This attempt's own stamp refusal — <c>NotCommitted</c> AND the capture attributed to it
    /// — named with its observed causes; null on every other outcome or when the recorded error
    /// belongs to an earlier operation (fail closed to "no verified reason"). The
    /// attribution's key IS <see cref="StampOperation"/> plus the source name — the orphan
    /// protocol's naming contract with BringFilesUpToDate.
    /// </summary>
    public static string? StampRefusalReason(string sourceName, IdentityStampOutcome outcome,
        string? capturedFor, IReadOnlyList<string>? reasons)
    {
        // Must match the stamp transaction's name exactly. A capture recorded under any other
        // name, including this operation for another source, gives null.
        var expectedFor = FennoRaTransactionName.For(TransactionOp.System, StampOperation, sourceName);
        // Both conditions are required, so a NotCommitted outcome never borrows an error captured
        // for a different transaction. A null reasons list is passed on as empty.
        return outcome == IdentityStampOutcome.NotCommitted && capturedFor == expectedFor
            ? RollbackReason.Describe(expectedFor, "RolledBack", capturedFor,
                reasons ?? [])
            : null;
    }

    /// <summary>The intent-finding reason per stamp outcome; null when the stamp landed.</summary>
    private static string? OutcomeReason(IdentityStampOutcome outcome) => outcome switch
    {
        IdentityStampOutcome.Stamped => null,
        IdentityStampOutcome.NothingToStamp => "no durable identity was written",
        IdentityStampOutcome.NotCommitted => "Revit rolled the stamp's transaction back",
        IdentityStampOutcome.Failed => "writing the stamp failed; the add-in log names the error",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "unknown identity stamp outcome"),
    };
}
