using System.Runtime.CompilerServices;

namespace RevitAddin.Core;

/// <summary>
/// Remembers the edit a person is making to values an extension cannot preserve
/// — removing a range limit, say — until that edit's results are delivered, so
/// one shared workshare cannot withdraw it from under them mid-correction.
///
/// A hold is keyed by its edit's uuid rather than its name, because one
/// correction can be several shared parameters, and holding by name would
/// release the first delivered while its siblings still arrive. It is also
/// held until the session has <b>delivered</b> the result, not merely until
/// Revit has <b>recomputed</b> it: the handler that applies a person's edit
/// and the one that withdraws it from another person's can both run before the
/// session's post-transaction handler, and a hold released at recompute would
/// have already fallen away by then, which is exactly the window this type
/// exists to close.
/// </summary>
public sealed class DependencyEditPost
{
	/// <summary>Everything an edit has changed, delivered or not, under one hold.</summary>
	private const string ReceiptKey = "edit";

	/// <summary>
	/// Every hold this type takes goes under the single ReceiptKey, so the constructor, Conclude
	/// and IsHeld all reach the same hold.
	/// </summary>
	private readonly HumanDeleteHolds _receipt = new(preserveNativeAbsence: false);

	/// <param name="targets">
	/// Every shared element the edit will change, named by the durable
	/// identities the tracker keys itself by rather than by the labels it
	/// reports them under, so a report built from this hold still agrees with
	/// one built from the tracker.
	/// </param>
	internal DependencyEditPost(IReadOnlyList<Target> targets)
	{
		// Stored as passed, not copied.
		Targets = targets;
		// Taken in the constructor, so an instance is held from the moment it exists, before any
		// caller can query or conclude it.
		_receipt.Hold(ReceiptKey);
	}

	internal IReadOnlyList<Target> Targets { get; }

	/// <summary>
	/// Whether a shared element is being changed by an edit a person has made
	/// but that has not yet been delivered to them, and so is not reliable as
	/// something every extension may itself change at random — the forced save
	/// every managed field skips while a person's own edit is being corrected.
	/// </summary>
	internal bool IsHeld(string branch, long? revision)
	{
		// Any non-empty result counts as held; an empty one means nothing under this branch and
		// revision is held.
		return _receipt.Held(branch, revision).Count > 0;
	}

	/// <summary>
	/// Releases the rest of the hold once the handler that normally releases
	/// it has failed to fire. Anything a person merely edited and nobody
	/// extended came back through the handler; when the forced save never
	/// comes, this is the only way the rest is ever freed.
	/// </summary>
	internal void Conclude(HumanEditConclusion outcome)
	{
		// Must use the same key as the constructor, or the conclusion would miss the hold taken
		// there.
		_receipt.Conclude(ReceiptKey, outcome);
	}

	/// <summary>
	/// Clears what the hold has recorded as delivered.
	/// </summary>
	internal void ClearDelivered()
	{
		// No key is passed, so this is not limited to ReceiptKey.
		_receipt.ClearDelivered();
	}

	/// <param name="DocumentKey">
	/// Which document built this hold's report — the shape and tie diagnostics
	/// are computed against that document, and a column can only be reworked
	/// from the pane running in it, so the report names the document it is
	/// about rather than being left to the person following it.
	/// </param>
	/// <param name="ElementId">
	/// The element's id as the tracker keys itself by, so a report for a
	/// reverted rule can be narrowed to the exact relationships it invalidated.
	/// Null where the element has since become unreadable, which is why
	/// <see cref="UniqueId"/> is kept alongside it.
	/// </param>
	/// <param name="SourceName">
	/// The shared element's own name, after the documents of its relationships
	/// but before its id. Null where the element can no longer be read — a
	/// person may be holding the very edit that deleted it — leaving
	/// <see cref="ElementId"/> to carry the diagnostic then.
	/// </param>
	internal readonly record struct Target(
		string DocumentKey,
		long? ElementId,
		string? UniqueId,
		string? SourceName);
}
