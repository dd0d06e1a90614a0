using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The forward pass's own changes, observed at transaction commit and swallowed of their echo
/// before any comparer runs (MON-041).
/// </summary>
/// <remarks>
/// <para>
/// A pass's transaction names are durably distinguishable —
/// <see cref="FennoRaTransactionName.ApplyForwardPass"/> for the whole group,
/// <see cref="FennoRaTransactionName.ReverseReadBaselineStampsPrefix"/> for a native read
/// registration. They are the criterion, <b>never</b> the disposition: a name is exactly the
/// kind of label a stale build can carry. A batch whose every name is one of those, <b>nothing
/// else</b>, is the add-in's own echo and is swallowed. Any other write is another rule's and
/// keeps its deferred read even mid-pass — and the swallowed touches exist to leave the
/// pseudo-elements the grouped pass writes <i>outside</i> its group, so a reading this pass
/// changed is never swallowed through them.
/// </para>
/// <para>
/// That criterion would otherwise be the whole exempt set: a write the pass <i>attempts and
/// fails to land</i> keeps its deferred read — the baseline's declaration is the <i>last</i>
/// forward write the session <i>saw land</i>, and nothing else, so clearing it would stamp the
/// abandoned value as the engine's own and permanently blind every rule keyed on it (IMP-042
/// extended the broadcast's own W1604 balance doctrine here) — because the comparers' job is to
/// report drift, and a value the engine chose to write is by construction not drift from the
/// engine. A swallowed read is not a write the engine <i>lost</i>: a value the pass wrote that
/// drifted before the commit keeps its deferred read (the stamping rebases it against the
/// post-commit reading), whereas a value the model had already moved off the declaration is
/// still stamped and now shows in the Sync panel as what it is.
/// </para>
/// </remarks>
public sealed class ForwardPassEchoes
{
    private readonly ReverseReadBaseline _baseline;
    private string? _documentIdentity;
    private bool _groupOpen;
    // IMP-042 epilogue: the ids this pass's OWN group wrote, field-blind — the names an application
    // failure has never recovered at commit are exactly induced writes behind the user-facing element.
    private readonly HashSet<long> _writtenElementIds = new();
    // Elements the group had already touched when their own write began.
    private readonly HashSet<long> _regeneratedBeforeTheirWrite = new();

    public ForwardPassEchoes(ReverseReadBaseline baseline)
    {
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
    }

    /// <summary>True once the batch touched an element through anything but the add-in's own
    /// bookkeeping — the commit did real work, so the document was changed (MON-048).</summary>
    public bool GroupHoldsAWrite { get; private set; }

    /// <summary>
    /// The elements the open batch has touched, apply and bookkeeping alike — the specificity the
    /// reverse-read observer ALLOWS its layout read into for the engine's own batch only (the grouped witnesses report
    /// positioning in commit summaries and never deliver per-element reads). IMP-037 cited this as
    /// the falsification evidence against mirroring the broadcast; read during the open interval.
    /// </summary>
    public IReadOnlySet<long> WrittenElementIds => _writtenElementIds;

    public void BeginPass(string documentIdentity)
    {
        // Per-pass state resets here; touches seen before GroupOpened defer reads but are not
        // recorded as the group's writes.
        _documentIdentity = documentIdentity;
        _groupOpen = false;
        GroupHoldsAWrite = false;
        _writtenElementIds.Clear();
        _regeneratedBeforeTheirWrite.Clear();
    }

    public void GroupOpened() => _groupOpen = true;

    /// <param name="transactionNames">The open transaction's names in begin order. Read in the
    /// document-changed handler, where Revit has already fired
    /// <c>TransactionCommitted</c>/<c>TransactionRolledBack</c>/<c>FailuresProcessing</c> — calls
    /// whose presence means the open transaction is about to <i>close</i>. The add-in's C# never
    /// runs while a transaction is open (changes arrive after the commit), so this list is only
    /// safe for the observer to walk when Revit's close signals — read on the add-in's thread
    /// mid-transaction — mean it has not: see <c>RevitReverseReadEventObserver.BroadcastChanges</c>.</param>
    public int Observe(IReadOnlyCollection<string> transactionNames, IEnumerable<long> touchedIds)
    {
        ArgumentNullException.ThrowIfNull(transactionNames);
        ArgumentNullException.ThrowIfNull(touchedIds);
        // An empty name list never counts as bookkeeping, so with the group open it marks a write.
        // Only the stamp prefix counts here: a batch naming RecordAppliedBaselines still marks
        // one.
        bool bookkeepingOnly = transactionNames.Count > 0 &&
                               transactionNames.All(IsStampWrite);
        // Set only while the group is open; nothing clears it until the next BeginPass.
        if (_groupOpen && !bookkeepingOnly)
        {
            GroupHoldsAWrite = true;
        }

        // Checked after the write flag, so a RecordAppliedBaselines-only batch can set
        // GroupHoldsAWrite yet defer nothing. Before any BeginPass, 0 is returned and no read is
        // deferred.
        if (_documentIdentity == null ||
            transactionNames.Count > 0 && transactionNames.All(IsBookkeeping))
        {
            return 0;
        }

        int swallowed = 0;
        foreach (var id in touchedIds)
        {
            // Every touched id defers its read, group open or not; only touches inside the open
            // group enter the written set.
            _baseline.DeferRead(_documentIdentity, id);
            if (_groupOpen)
            {
                _writtenElementIds.Add(id);
            }

            // Counts every enumerated id, duplicates included: ids 5, 5, 7 return 3 while the set
            // holds 5 and 7.
            swallowed++;
        }

        return swallowed;
    }

    /// <summary>Notes an element whose own write begins after the group has already touched it.</summary>
    public void WriteBegins(long elementId)
    {
        // Marks only ids Observe already recorded in this group; an id first touched by this write
        // is not marked.
        if (_writtenElementIds.Contains(elementId))
        {
            _regeneratedBeforeTheirWrite.Add(elementId);
        }
    }

    /// <summary>Hands a write that failed to land back to the baseline so it keeps its deferred read.</summary>
    public void WriteDidNotLand(long elementId, IReadOnlySet<string>? fields)
    {
        if (_documentIdentity != null)
        {
            // The flag is true only for a whole-element failure (fields null), and Remove consumes
            // the mark, so a repeat failure passes false. With fields given, Remove is skipped and
            // the mark stays.
            _baseline.WriteDidNotLand(_documentIdentity, elementId, fields,
                fields == null && _regeneratedBeforeTheirWrite.Remove(elementId));
        }
    }

    /// <summary>
    /// Null names never count, and the ordinal prefix match is case-sensitive.
    /// </summary>
    private static bool IsStampWrite(string name) =>
        name != null &&
        name.StartsWith(FennoRaTransactionName.ReverseReadBaselineStampsPrefix, StringComparison.Ordinal);

    private static bool IsBookkeeping(string name) =>
        IsStampWrite(name) ||
        string.Equals(name, FennoRaTransactionName.RecordAppliedBaselines, StringComparison.Ordinal);
}
