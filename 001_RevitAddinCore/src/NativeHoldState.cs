using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Everything that keeps Lanlafen AI from changing the model right now, in one pass, in the order the architect
/// can act: the write-path hold, then a native operation that stopped partway, then an open Revit dialog.
/// </summary>
public sealed record NativeHoldState(
    DocumentWriteHold WriteHold,
    NativeOperationHoldNotice? OperationHold,
    RevitDialogBlockNotice? RevitDialog = null)
{
    /// <summary>The nothing-is-held state — no model read attached.</summary>
    public static NativeHoldState None { get; } = new(DocumentWriteHold.None, null);

    /// <summary>True when anything the pass has not dealt with keeps us from changing the model.</summary>
    public bool IsHeld => WriteHold != DocumentWriteHold.None || OperationHold is not null || RevitDialog is not null;

    /// <summary>One sentence per standing hold, in the order the architect can act on them.</summary>
    public string? Summary => Joined(HoldSummary, RevitDialog?.Summary);

    /// <summary>
    /// The wording carrying the element name the architect can find the model — the operation hold names the
    /// element when the engine knows it, with the id as the search key exactly like <see cref="NativeHoldElement.Describe"/>.
    /// </summary>
    public string? Message => Joined(HoldSummary is { } holdSummary && OperationHold?.Element is { } element
        ? $"{holdSummary} It is about {element.Describe()}."
        : HoldSummary, RevitDialog?.Summary);

    /// <summary>
    /// The write-hold sentence comes before the operation sentence, matching the order the
    /// architect acts in.
    /// </summary>
    private string? HoldSummary => Joined(WriteHoldSummary(WriteHold), OperationHold?.Summary);

    private static string? Joined(params string?[] sentences)
    {
        // Null sentences drop out. All null gives null rather than an empty string, so callers can
        // use ?? to fall back.
        string[] presentSentences = [.. sentences.OfType<string>()];
        return presentSentences.Length is 0
            ? null
            : string.Join(" ", presentSentences);
    }

    /// <summary>
    /// The sentence for the attention banner: the hold's message, or a general review note when an update
    /// needs attention and nothing is held.
    /// </summary>
    public string? AttentionText(bool updateNeedsAttention)
        => Message ?? (updateNeedsAttention
            ? "Some changes need review in Lanlafen AI."
            : null);

    /// <summary>
    /// The structured report for the standing hold, raised by the automation actor.
    ///
    /// <para>An operation hold takes its reason name (<c>SavedChangesHeld</c>,
    /// <c>CopiedElementsUnmarked</c>, …); a write-path hold takes its own name (<c>History</c>,
    /// <c>UnqualifiedWorksharing</c>, …); a dialog takes <c>RevitDialogOpen</c>.</para>
    /// </summary>
    public Wire.HostHoldEvent Report() => new()
    {
        Actor = "automation",
        Reason = "native_hold",
        Payload = new Wire.HostHoldPayload
        {
            Hold = OperationHold?.Reason.ToString()
                ?? (WriteHold != DocumentWriteHold.None ? WriteHold.ToString() : RevitDialog is null ? null : "RevitDialogOpen"),
            Message = Message,
            ElementName = OperationHold?.Element?.Name,
            ElementId = OperationHold?.Element?.Id,
            Dialog = RevitDialog is { } dialog
                ? new Wire.HostRevitDialog
                {
                    DialogId = dialog.DialogId,
                    Title = dialog.Title,
                    QueuedChanges = dialog.QueuedChanges,
                    Message = dialog.Message,
                }
                : null,
        },
    };

    /// <summary>Why the write paths refuse.</summary>
    public static string? WriteHoldSummary(DocumentWriteHold hold) => hold switch
    {
        DocumentWriteHold.None => null,
        DocumentWriteHold.History => "Paused to keep Redo available. Continue changes in Lanlafen AI.",
        DocumentWriteHold.ReadOnly => "This model is read-only, so Lanlafen AI cannot change it.",
        DocumentWriteHold.UnqualifiedWorksharing =>
            "Lanlafen AI does not work on a model connected to central, because its changes could sync to your team. To use Lanlafen AI, open the model with File > Open > Detach from Central, choose Detach and discard worksets, and save it as a new file. A copy that keeps its worksets becomes a new central model when you save it, and Lanlafen AI stops again.",
        DocumentWriteHold.UnqualifiedFamilyDocument => "Lanlafen AI does not change family documents yet.",
        DocumentWriteHold.UncertainEvidence => "Element ownership could not be verified. Review it in Lanlafen AI.",
        _ => "Lanlafen AI paused its changes.",
    };
}

/// <summary>
/// Reports the standing state to one Revit session at most, so the same held state is not resent for as
/// long as the hold stands.
///
/// <para>The gate is keyed to the session, because a fresh handshake re-reports an unchanged standing
/// state by design.</para>
/// </summary>
public sealed class NativeHoldReportGate
{
    private readonly object _gate = new();
    private string? _sessionId;
    /// <summary>
    /// Starts at None, so a first call with nothing held returns null.
    /// </summary>
    private NativeHoldState _reported = NativeHoldState.None;

    /// <summary>
    /// The state to report now, or <c>null</c> when the session has already heard this one — including when
    /// the standing state is back to clear, because a hold that cleared is the reported state a later
    /// distinct hold must differ from.
    /// </summary>
    public NativeHoldState? Next(string sessionId, NativeHoldState hold)
    {
        // Whitespace ids are accepted; only null or empty throws.
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentNullException.ThrowIfNull(hold);

        // Comparing and storing under one lock keeps two callers from both reporting the same
        // state.
        lock (_gate)
        {
            // A different session id starts over from None, so the new session hears the standing
            // hold again. A clear state on a fresh session still matches None and sends nothing.
            if (!string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
            {
                _sessionId = sessionId;
                _reported = NativeHoldState.None;
            }

            // Record equality decides "already heard": the write hold, the operation notice's
            // reason, detail, element and CanAcceptSavedChanges, and the dialog notice all take
            // part, so a change in any of them counts as a new state.
            if (hold == _reported)
                return null;

            // A clear state is stored too. A later hold then differs from it and is sent, even one
            // identical to the hold that was sent before the clear.
            _reported = hold;
            return hold;
        }
    }

    /// <summary>Forget the session — the end of the handshake's life.</summary>
    public void Reset()
    {
        // Same lock as Next, so a reset cannot interleave with a compare-and-store.
        lock (_gate)
        {
            _sessionId = null;
            _reported = NativeHoldState.None;
        }
    }
}

/// <summary>
/// A standing native-operation hold as the architect reads it, so the meaning of the hold travels with the
/// hold.
/// </summary>
public sealed record NativeOperationHoldNotice(
    NativeOperationHoldReason Reason,
    string? Detail = null,
    NativeHoldElement? Element = null)
{
    /// <summary>Whether saved changes may be accepted while this hold stands.</summary>
    public bool CanAcceptSavedChanges { get; init; }

    /// <summary>The architect-facing sentence.</summary>
    public string Summary => Reason switch
    {
        NativeOperationHoldReason.ChangeFailed => "A change could not be applied safely. Review it in Lanlafen AI.",
        NativeOperationHoldReason.ChangeIncomplete => "The unfinished change was undone. Review it in Lanlafen AI.",
        NativeOperationHoldReason.CopiedElementsUnmarked => "Check the copied elements before exporting.",
        NativeOperationHoldReason.EditDependenciesUnchecked =>
            "Your edit is kept. Related changes need review.",
        NativeOperationHoldReason.ProjectConnectionPending => "Waiting for the model's project connection.",
        NativeOperationHoldReason.SavedChangesPending => "Catching up with your saved edits.",
        NativeOperationHoldReason.SavedChangesHeld =>
            "Paused on a change saved while Lanlafen AI was closed. Review it in Lanlafen AI.",
        NativeOperationHoldReason.StoredStateUnreadable => "Saved Lanlafen AI project data cannot be read. Import into a new Lanlafen AI project to continue.",
        NativeOperationHoldReason.ChangeCaptureFailed => "Element ownership could not be verified. Review it in Lanlafen AI.",
        NativeOperationHoldReason.ImportFailed => "The import did not finish, and nothing in Revit changed. Review it in Lanlafen AI.",
        _ => "Some changes need review in Lanlafen AI.",
    };

    /// <summary>
    /// The hold a failure describes — naming the element when a refusal in the failure's chain names one.
    /// </summary>
    public static NativeOperationHoldNotice ForFailure(NativeOperationHoldReason reason, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // Detail is the failure's own message. The element stays null when no refusal appears in
        // the chain.
        return new NativeOperationHoldNotice(reason, failure.Message, NativeElementRefusedException.FirstIn(failure)?.Element);
    }

    /// <summary>The hold an import failure describes, with its cause as the detail.</summary>
    public static NativeOperationHoldNotice ImportFailed(string cause)
        => new(NativeOperationHoldReason.ImportFailed, cause, null);

    /// <summary>
    /// How many named dependencies the hold's <see cref="Detail"/> carries before it counts the rest.
    /// </summary>
    public const int NamedHeldDependencies = 12;

    /// <summary>
    /// The dependency hold's sentence. The count comes from the full set; the names are a sample — up to
    /// <see cref="NamedHeldDependencies"/>, picked in ordinal name order, with the rest counted — so a large
    /// set of dependencies stays one readable line.
    /// </summary>
    public static NativeOperationHoldNotice ForHeldDependencies(IReadOnlyCollection<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);

        // Duplicates are kept and counted. With 15 names, the first 12 in ordinal order are
        // listed, followed by " and 3 more".
        string[] displayNames = [.. names.Order(StringComparer.Ordinal)];
        string shown = string.Join(", ", displayNames.Take(NamedHeldDependencies));
        string remainder = displayNames.Length > NamedHeldDependencies
            ? $" and {displayNames.Length - NamedHeldDependencies} more"
            : "";
        // No element is attached; the names travel only in Detail.
        return new(
            NativeOperationHoldReason.EditDependenciesUnchecked,
            $"{displayNames.Length} affected element(s) have changed definitions or relationships that cannot be verified yet: {shown}{remainder}.");
    }
}

/// <summary>
/// A model element as the architect names it: the name a holder or detail carries, falling back to
/// "category: type" when Revit names neither, with the id alongside. Display only.
/// </summary>
public sealed record NativeHoldElement(string Name, long Id)
{
    /// <summary>How many elements a harvest or capture detail names before it counts the rest.</summary>
    public const int DetailNamed = 5;

    /// <summary>
    /// Glue for a harvest's count and a bounded sample of named elements, with the rest counted.
    /// </summary>
    public static string DetailNaming(string reason, IReadOnlyList<NativeHoldElement> named, int total)
    {
        ArgumentNullException.ThrowIfNull(named);
        // A zero total returns the reason alone, even when named elements were passed. A null
        // reason becomes empty.
        if (total is 0) return reason ?? string.Empty;
        // Some elements exist but none could be named, so only the count is given.
        if (named.Count is 0) return $"{reason} Elements: {total} that Revit cannot name.";
        // With 5 named and a total of 8, this adds " and 3 more". A total at or below the named
        // count adds nothing.
        string remainder = total > named.Count ? $" and {total - named.Count} more" : "";
        return $"{reason} Elements: {string.Join("; ", named.Select(element => element.Describe()))}{remainder}.";
    }

    /// <summary>The hold a save left behind, named from the unique id alone once the element is gone.</summary>
    public static NativeHoldElement? Gone(string uniqueId)
    {
        ArgumentNullException.ThrowIfNull(uniqueId);
        // "<guid>-<hex element id>"
        if (uniqueId.Length <= 37 || uniqueId[36] != '-'
            || !Guid.TryParseExact(uniqueId[..36], "D", out _)
            || !long.TryParse(uniqueId[37..], System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out long id))
            return null;
        // The name is a fixed phrase, because the element cannot be looked up any more.
        return new("an element no longer in the model", id);
    }

    /// <summary>
    /// Name and id when Revit knows a name; otherwise the element's category and type, and the id.
    /// </summary>
    public static NativeHoldElement Of(string? elementName, string? categoryName, string? typeName, long id)
    {
        // A whitespace-only name counts as no name and falls through to category and type.
        if (!string.IsNullOrWhiteSpace(elementName))
            return new(elementName.Trim(), id);

        // Blank parts are dropped. "Walls" with "Generic" gives "Walls: Generic", and a blank
        // category leaves just the type. When both are blank the name is empty, and Describe then
        // shows only the id.
        string[] parts = [.. new[] { categoryName, typeName }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())];
        return new(string.Join(": ", parts), id);
    }

    /// <summary>
    /// "wall design (element ID 412)", or "element ID 412" when the element has no name.
    /// </summary>
    public string Describe() => string.IsNullOrWhiteSpace(Name)
        ? $"element ID {Id}"
        : $"{Name} (element ID {Id})";
}

/// <summary>
/// A native change refused by the element's own identity at the moment of the change, naming the element so
/// the model can be held on it.
/// </summary>
public sealed class NativeElementRefusedException : InvalidOperationException
{
    public NativeElementRefusedException(
        string message,
        NativeHoldElement element,
        Exception? inner = null,
        IReadOnlyList<string>? sourceNames = null)
        : base(message, inner)
    {
        // A null element throws before any source names are read.
        Element = element ?? throw new ArgumentNullException(nameof(element));
        // Distinct by ordinal identity, so one name is not listed twice.
        List<string> names = [];
        // A null list counts as empty. Blank names are dropped, and names differing only in case
        // stay separate.
        names.AddRange((sourceNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal));
        // Exposed as a read-only wrapper over a list no caller can reach.
        SourceNames = names.AsReadOnly();
    }

    /// <summary>The element whose identity refused the change.</summary>
    public NativeHoldElement Element { get; }

    /// <summary>Source elements already named by the refusal — those do not need re-finding.</summary>
    public IReadOnlyList<string> SourceNames { get; }

    /// <summary>The outermost refusal in a failure's exception chain.</summary>
    public static NativeElementRefusedException? FirstIn(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // Walks from the outer exception inward through InnerException. An outer refusal wins over
        // one nested deeper.
        for (Exception? cause = failure; cause is not null; cause = cause.InnerException)
            if (cause is NativeElementRefusedException refusal)
                return refusal;
        return null;
    }
}

/// <summary>
/// A pass that committed only part of its writes. The superseded variant is the expected outcome when a newer
/// design arrives while the pass is writing, and is reported neutrally.
/// </summary>
public sealed class NativePassIncompleteException : InvalidOperationException
{
    /// <summary>The gap named when a newer design displaced the pass's newest — the loop's ordinary outcome.</summary>
    public const string NewerDesignArrived = "A newer design arrived while the pass was writing it.";

    /// <summary>The gap named when a coordinated wall change lost part of a committed sweep — never a clean outcome.</summary>
    public const string CoordinatedChangeRefused = "A coordinated wall change did not land in full; its native batch must roll back.";

    public NativePassIncompleteException(string gap) : base(gap) => Gap = gap;

    public string Gap { get; } = "";
    public bool Superseded => Gap == NewerDesignArrived;
}

/// <summary>
/// The facts about a native element that bear on replacing it.
/// </summary>
public readonly record struct ReplacementState(
    bool Owned,
    bool Pinned,
    bool Grouped,
    bool HasDependentData,
    bool HasViewOverrides,
    bool HasUnrestorableParameters,
    bool HasForeignStorage);
