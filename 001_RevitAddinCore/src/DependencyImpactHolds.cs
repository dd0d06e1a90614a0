using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Session-ordered source changes not yet covered by a measured index.
/// Handoff releases the strict receipt only through the capture each
/// kernel-ordered event source has delivered; this is broader pending work,
/// including a newer edit for a name.
///
/// One instance is owned by a document's DependencyImpactTracker, so mark
/// state remains that document's state.
/// </summary>
public sealed class DependencyImpactHolds
{
	/// <summary>
	/// Element id to the newest capture that named it; a later observation overwrites the earlier
	/// number.
	/// </summary>
	private readonly Dictionary<long, long> _pending = [];
	private readonly Dictionary<DependencyIdentity, long> _heldForAPersonsEdit = [];
	// What a person added to a shared parameter's shape or a correction range,
	// captured when their edit is first noticed — the one fact the session can
	// prune away later, and so cannot be read back off the live index.
	private readonly Dictionary<DependencyIdentity, IReadOnlyDictionary<string, string>> _beforeTheEdit = [];
	/// <summary>
	/// An empty tie list still counts in Held but is never reported, because
	/// TakeHeldUntilRevertedChanges drops empty lists.
	/// </summary>
	private readonly Dictionary<DependencyIdentity, IReadOnlyList<ChangedTie>> _heldUntilReverted = [];
	private Dictionary<string, IReadOnlyList<ChangedTie>> _reportedHolds
		= new(StringComparer.Ordinal);
	/// <summary>
	/// From a complete index this is its unverifiable keys; from an incomplete one, every managed
	/// key.
	/// </summary>
	private IReadOnlyCollection<string> _measured = [];
	private DependencyImpactIndex? _index;
	/// <summary>
	/// Kept so that, while the current index is incomplete, identities without a UniqueId and
	/// baseline roles can still be read.
	/// </summary>
	private DependencyImpactIndex? _lastCompleteIndex;

	/// <summary>
	/// Ordered source changes through this document dependency generation.
	/// This is a publication capture, not necessarily one shared element.
	/// </summary>
	public long LatestCapture { get; private set; }

	/// <summary>
	/// Every shared element currently made public by inconclusive work, a
	/// person's ordinary shared edit, or an edit held until it is reverted.
	/// Named once for the public seam and the caller's sorted snapshot.
	/// </summary>
	public IReadOnlyCollection<string> Held =>
		_measured
			.Union(_heldForAPersonsEdit.Keys
				.Concat(_heldUntilReverted.Keys)
				.Select(identity => _index?.NameOf(identity))
				.OfType<string>(),
				StringComparer.Ordinal)
			.ToArray();

	/// <summary>
	/// Whether any pending change or held person's edit was captured at or
	/// before the given capture.
	/// </summary>
	public bool HasEditsThrough(long throughCapture)
	{
		return _pending.Values.Any(capture => capture <= throughCapture)
			|| _heldForAPersonsEdit.Values.Any(capture => capture <= throughCapture);
	}

	/// <summary>
	/// Buffers captured source changes and holds whatever the current index
	/// says they affect.
	/// </summary>
	/// <param name="changedIds">
	/// The elements the change event named — the content as it stands once the
	/// change has landed, which is the only copy the index can hand to
	/// extensions.
	/// </param>
	public void Observe(IEnumerable<long> changedIds)
	{
		ArgumentNullException.ThrowIfNull(changedIds);

		// Duplicate ids collapse. An empty event returns before the counter moves, so captures
		// count only events that named something; the first one is capture 1.
		long[] observed = changedIds.Distinct().ToArray();
		if (observed.Length == 0)
			return;

		LatestCapture++;
		foreach (long id in observed)
			_pending[id] = LatestCapture;

		// Before the first Refresh there is no index, so the change waits only in _pending until
		// Refresh holds it.
		if (_index is not null)
			HoldForAPersonsEdit(_index.AffectedBy(observed), LatestCapture, _index);
	}

	/// <summary>
	/// Adopts a rebuilt index and releases whatever that index measured. The
	/// new complete set supersedes the old one, so a shared parameter whose
	/// network closed while a broken one stayed open leaves the watcher open.
	/// </summary>
	public void Refresh(DependencyImpactIndex current) {
		ArgumentNullException.ThrowIfNull(current);

		_measured = current.IsComplete
			? current.Unverifiable
			: current.ManagedKeys;

		if (_pending.Count > 0)
		{
			// Holds take the newest pending capture. With pending {5: 3, 9: 7}, both get 7, and
			// HandOff(6) releases neither.
			long throughCapture = _pending.Values.Max();

			// Mark the new complete snapshot as possibly affected by current
			// pending captures, but do NOT release the old held set here.
			if (!current.IsComplete || _index is null)
			{
				// With no earlier index to diff against, or an incomplete one, every managed key
				// is held.
				HoldForAPersonsEdit(current.ManagedKeys, throughCapture, current);
			}
			else
			{
				HoldForAPersonsEdit(
					current.AffectedBy(_pending.Keys), throughCapture, current);

				// A relationship whose shared definition is deleted, or which
				// has lost its relation to the very value it resolved to, is
				// not only affected by the deletion above: the index that ties
				// it to that value no longer contains it, so the path that
				// found it names nothing.
				HoldForAPersonsEdit(
					current.ChangedManagedRelationships(_index, _pending.Keys), throughCapture, current);
			}
		}

		// After this, pending work is represented only by the holds recorded above.
		_pending.Clear();
		_index = current;
		if (current.IsComplete)
			_lastCompleteIndex = current;
		ReleaseRevertedEdits(current);
	}

	/// <summary>
	/// Releases every held person's edit whose result has been delivered and
	/// shaped nothing after it. Returns the report names to remove from
	/// invalid state.
	///
	/// Entries at or before throughCapture are consumed either way, including
	/// the ones kept held because their index was not measured: handoff
	/// decides that they leave the strict count, so they stop being watched.
	/// </summary>
	public IReadOnlyCollection<string> HandOff(long throughCapture)
	{
		// Copied to an array because the loop removes from the dictionary.
		DependencyIdentity[] handedOff = _heldForAPersonsEdit
			.Where(hold => hold.Value <= throughCapture)
			.Select(hold => hold.Key)
			.ToArray();
		HashSet<string> released = new(StringComparer.Ordinal);

		foreach (DependencyIdentity identity in handedOff)
		{
			_heldForAPersonsEdit.Remove(identity);
			// Null when there is no index or the identity has no name; the hold is still dropped,
			// but nothing is reported for it.
			string? name = _index?.NameOf(identity);

			IReadOnlyList<ChangedTie> changed;
			// It is parked with no ties and its name reported as released, but it stays in
			// _heldUntilReverted until a complete index settles it.
			if (_index is not { IsComplete: true } && _beforeTheEdit.ContainsKey(identity))
			{
				// Delivery proves the outcome even while another extension is
				// still unmeasured, but the old edit shape is not fresh enough
				// to remove an affected result.
				_heldUntilReverted.TryAdd(identity, []);
				if (name is not null)
					released.Add(name);
				continue;
			}

			// Without a baseline, or against an incomplete index, this is empty and the edit is
			// fully released.
			changed = ChangedSinceTheEdit(identity, _index);
			if (changed.Count > 0)
			{
				_heldUntilReverted[identity] = changed;
				continue;
			}

			_heldUntilReverted.Remove(identity);
			_beforeTheEdit.Remove(identity);
			if (name is not null)
				released.Add(name);
		}

		// Pending ids are consumed through the same capture as the holds; later ones stay.
		long[] consumed = _pending
			.Where(capture => capture.Value <= throughCapture)
			.Select(capture => capture.Key)
			.ToArray();
		foreach (long id in consumed)
			_pending.Remove(id);

		return released.Order(StringComparer.Ordinal).ToArray();
	}

	/// <summary>
	/// Returns the ties a person's edit has changed since it was first noticed,
	/// grouped by shared element name and limited to those that differ from the
	/// last report, together with the names no longer reported.
	/// </summary>
	public HeldUntilRevertedChanges TakeHeldUntilRevertedChanges()
	{
		// Identities without a name or with no ties are left out. Identities sharing a name are
		// merged, deduplicated and ordered by Role.
		Dictionary<string, IReadOnlyList<ChangedTie>> current =
			_heldUntilReverted.Select(hold => (_index?.NameOf(hold.Key), hold.Value))
				.Where(hold => hold.Item1 is not null && hold.Value.Count > 0)
				.GroupBy(hold => hold.Item1!, StringComparer.Ordinal)
				.ToDictionary(
					group => group.Key,
					group => group
						.SelectMany(hold => hold.Value)
						.Distinct()
						.OrderBy(tie => tie.Role, StringComparer.Ordinal)
						.ToList() as IReadOnlyList<ChangedTie>,
					StringComparer.Ordinal);
		// A name is included when it is new or its list differs element by element from the last
		// report.
		IReadOnlyDictionary<string, IReadOnlyList<ChangedTie>> deltas = current
			.Where(pair => !_reportedHolds.TryGetValue(pair.Key, out IReadOnlyList<ChangedTie>? previous)
				|| !previous.SequenceEqual(pair.Value))
			.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
		IReadOnlyCollection<string> released = _reportedHolds.Keys
			.Except(current.Keys, StringComparer.Ordinal)
			.Order(StringComparer.Ordinal)
			.ToArray();
		HeldUntilRevertedChanges changes = new(deltas, released);

		// This report becomes the baseline, so a second call with no change in between returns an
		// empty result.
		_reportedHolds = current;
		return changes;
	}

	private void HoldForAPersonsEdit(IEnumerable<string> names, long capture, DependencyImpactIndex current)
	{
		foreach (DependencyIdentity identity in names
			.Distinct(StringComparer.Ordinal)
			.SelectMany(current.IdentitiesOf))
		{
			DependencyIdentity identityToHold;
			// From an incomplete index, an identity without a UniqueId is re-resolved by ElementId
			// through the last complete index, so it matches the identity its baseline was read
			// against.
			if (identity.UniqueId is not null || current.IsComplete)
			{
				identityToHold = identity;
			}
			else
			{
				DependencyImpactIndex? previous = _lastCompleteIndex;
				identityToHold = previous is null
					? identity
					: previous.IdentityOf(identity.ElementId);
			}
			// A hold never moves to an earlier capture; an absent entry reads as 0, below every
			// real capture.
			_heldForAPersonsEdit[identityToHold] = Math.Max(
				capture,
				_heldForAPersonsEdit.GetValueOrDefault(identityToHold));

			// The baseline has to be the parameter's roles as they stood in the
			// last index that walked the whole network.
			if (!_beforeTheEdit.ContainsKey(identityToHold)
				&& _lastCompleteIndex?.RolesOf(identityToHold) is { } roles)
			{
				_beforeTheEdit[identityToHold] = roles;
			}
		}
	}

	/// <summary>
	/// Releases each held parameter whose own network is being completed once
	/// more with what it holds — whatever pruned the reading back is no longer
	/// in force, whether someone restored the value, cleared the rule, or the
	/// change that broke it was thrown away. Run on every index rather than
	/// only the one following a correction, so a mistake made over several
	/// transactions releases as a whole stack.
	/// </summary>
	private void ReleaseRevertedEdits(DependencyImpactIndex current)
	{
		if (!current.IsComplete)
			return;

		// Identities still held for an edit are left to HandOff. The keys are copied because the
		// loop edits the dictionary.
		foreach (DependencyIdentity identity in _heldUntilReverted.Keys
			.Where(identity => !_heldForAPersonsEdit.ContainsKey(identity))
			.ToArray())
		{
			IReadOnlyList<ChangedTie> changed = ChangedSinceTheEdit(identity, current);
			if (changed.Count > 0)
			{
				_heldUntilReverted[identity] = changed;
			}
			else
			{
				_heldUntilReverted.Remove(identity);
				_beforeTheEdit.Remove(identity);
			}
		}
	}

	/// <summary>
	/// The ties a person's edit has added to a parameter since it was first
	/// noticed, against what it held then. Empty when there is no complete
	/// index to read the parameter off.
	/// </summary>
	private IReadOnlyList<ChangedTie> ChangedSinceTheEdit(
		DependencyIdentity identity,
		DependencyImpactIndex? current)
	{
		// Empty when there is no baseline, no complete index, or no roles for the identity;
		// callers treat empty as nothing changed.
		if (_beforeTheEdit.TryGetValue(identity, out IReadOnlyDictionary<string, string>? before)
			&& current?.IsComplete == true
			&& current.RolesOf(identity) is { } now)
		{
			return PersonEditTies.Changed(before, now);
		}
		return [];
	}
}
