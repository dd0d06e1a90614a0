using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The host-document claim releases this addin owes the host (§ 17.17): the up-edge of a release — an in-progress claim the addin withdrew, or one it refused — persisted on this side until the host acknowledges the release, so a release lost in transit or by a host restart is redone by the next probe instead of leaving the claim in force.
/// </summary>
public sealed partial class HostDocumentReleases
{
	private readonly string? _storePath;
	private readonly int _capacity;
	private readonly object _gate = new();
	private readonly List<HostDocumentRelease> _pending = [];
	private readonly List<HostDocumentRelease> _inFlight = [];
	private readonly List<HostDocumentReleaseSettlement> _settled = [];
	private readonly HashSet<HostDocumentRelease> _refusedThisRun = [];

	/// <param name="storePath">The file the owed releases are kept in; null keeps them in memory only (tests).</param>
	/// <param name="capacity">The most releases owed at once (shared across services).</param>
	public HostDocumentReleases(string? storePath = null, int capacity = 64)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
		_storePath = storePath;
		_capacity = capacity;
		Load();
	}

	/// <summary>The installed addin's store, under the host's data folder (§ 12 layout), beside the pending directives and the claim ledger.</summary>
	public static string UserPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FennoRa", "revit-addin", "owed-host-document-releases.json");

	/// <summary>A human-readable reason the last load or save of the store failed, or null.</summary>
	public string? LoadProblem { get; private set; }

	/// <summary>Adds further releases owed, dropping repeats; the oldest go first once the store reaches capacity. Returns the number newly owed: the caller announces just those up the lifeline (§ 17.17), while a release that is already owed holds its one send.</summary>
	public int Add(IEnumerable<HostDocumentRelease> releases)
	{
		ArgumentNullException.ThrowIfNull(releases);
		var added = 0;
		lock (_gate)
		{
			foreach (var release in releases)
			{
				// A release settled with any outcome but Refused is never owed again. A refusal
				// blocks it only through _refusedThisRun, which is not stored, so after a restart
				// a refused release can be owed anew.
				if (!_refusedThisRun.Contains(release)
						&& !_inFlight.Contains(release) && !_pending.Contains(release)
						&& !_settled.Any(answered => answered.Release == release && answered.Outcome != HostDocumentReleaseOutcome.Refused))
				{
					_pending.Add(release);
					added++;
				}
			}
			// In-flight releases count against capacity but only pending ones are dropped, oldest
			// first. With capacity 64, 60 in flight and 10 pending, the 6 oldest pending go.
			var overflow = _pending.Count + _inFlight.Count - _capacity;
			if (overflow > 0)
			{
				_pending.RemoveRange(0, Math.Min(overflow, _pending.Count));
			}
			if (added > 0)
			{
				SaveLocked();
			}
		}
		return added;
	}

	/// <summary>How many releases are owed to services other than <paramref name="service"/> — the up-edges a probe answer from <paramref name="service"/> does not confirm, so the announcement of its own refusals carries the honest picture.</summary>
	public int PendingElsewhere(string service)
	{
		lock (_gate)
		{
			return _pending.Count(release => release.Service != service);
		}
	}

	/// <summary>Records the host's answer to a release that was sent. Without an outcome the release is owed again; with one it is settled, a refusal is remembered for this run, and the notice the answer warrants for the user, if any, is returned.</summary>
	public HostDocumentReleaseNotice? Completed(HostDocumentRelease release, HostDocumentReleaseOutcome? outcome, int? status = null)
	{
		ArgumentNullException.ThrowIfNull(release);
		lock (_gate)
		{
			_inFlight.Remove(release);
			HostDocumentReleaseNotice? announcement = null;
			if (outcome is { } answer)
			{
				var settlement = new HostDocumentReleaseSettlement(release, answer, status, false);
				// The notice is worked out before this answer replaces any earlier settlement, so
				// it still sees the earlier answers.
				announcement = HostDocumentReleaseNotices.For(
					settlement,
					_settled,
					[.. _pending, .. _inFlight]);
				// Once a release has been noticed it stays noticed through later answers.
				var noticed = _settled.Any(earlier => earlier.Release == release && earlier.Noticed);
				// At most one settlement per release is kept.
				_settled.RemoveAll(earlier => earlier.Release == release);
				_settled.Add(settlement with { Noticed = noticed || announcement is not null });
				if (answer == HostDocumentReleaseOutcome.Refused)
				{
					_refusedThisRun.Add(release);
				}
				// Settlements are capped at four times capacity, oldest dropped first. Capacity 64
				// keeps 256.
				if (_settled.Count > _capacity * 4)
				{
					_settled.RemoveRange(0, _settled.Count - (_capacity * 4));
				}
			}
			else if (!_pending.Contains(release))
			{
				// A release with no answer rejoins at the newest end, so an overflow trims it
				// last.
				_pending.Add(release);
			}
			SaveLocked();
			return announcement;
		}
	}

	/// <summary>Forgets the owed releases, settlements and refusals that <see cref="HostDocumentRelease.Names"/> matches for a document the service has claimed again.</summary>
	public void Claimed(string service, string? projectId, string? documentId, string? path)
	{
		lock (_gate)
		{
			// The three removals are added together, so every one runs before the sum decides
			// whether to save.
			if (_pending.RemoveAll(release => service is not null && release.Names(service, projectId, documentId, path))
					+ _settled.RemoveAll(answered => service is not null && answered.Release.Names(service, projectId, documentId, path))
					+ _refusedThisRun.RemoveWhere(release => service is not null && release.Names(service, projectId, documentId, path))
				> 0)
			{
				SaveLocked();
			}
		}
	}

	/// <summary>
	/// Path may be null but not empty; the other three fields must be non-empty.
	/// </summary>
	private static bool IsWhole(HostDocumentRelease? release) =>
		release is not null
			&& release.Service is { Length: > 0 }
			&& release.ProjectId is { Length: > 0 }
			&& release.DocumentId is { Length: > 0 }
			&& release.Path is not { Length: 0 };

	private void Load()
	{
		if (_storePath is null || !File.Exists(_storePath))
		{
			return;
		}
		try
		{
			var stored = JsonSerializer.Deserialize<StoredReleases>(File.ReadAllText(_storePath))
				?? throw new JsonException("the file holds no releases");
			// Releases that were in flight at save time come back as pending. The newest ones are
			// kept within capacity.
			_pending.AddRange((stored.Owed ?? [])
				.Where(IsWhole!)
				.Distinct()
				.TakeLast(_capacity));
			_settled.AddRange((stored.Settled ?? [])
				.Where(answered => IsWhole(answered?.Release))
				.TakeLast(_capacity * 4));
		}
		catch (Exception exception) when (exception is JsonException or NotSupportedException or IOException or UnauthorizedAccessException)
		{
			// Nothing is loaded from the file, and the next save overwrites it.
			LoadProblem = $"the owed claim releases in {_storePath} could not be read ({exception.Message}); they are not sent";
		}
	}

	private void SaveLocked()
	{
		if (_storePath is null)
		{
			return;
		}
		try
		{
			// In-flight releases are stored too, so an unanswered send survives a restart.
			HostDocumentRelease[] owed = [.. _inFlight, .. _pending];
			// An empty store removes its file rather than writing an empty one.
			if (owed.Length == 0 && _settled.Count == 0)
			{
				if (File.Exists(_storePath))
				{
					File.Delete(_storePath);
				}
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
			File.WriteAllText(_storePath, JsonSerializer.Serialize(new StoredReleases(owed, [.. _settled])));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// A save failure is reported through LoadProblem as well.
			LoadProblem = $"the owed claim releases could not be kept in {_storePath} ({exception.Message}); they are lost if Revit quits first";
		}
	}

	private sealed record StoredReleases(HostDocumentRelease[] Owed, HostDocumentReleaseSettlement[]? Settled);
}
