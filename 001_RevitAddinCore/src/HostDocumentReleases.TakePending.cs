namespace RevitAddin.Core;

public sealed partial class HostDocumentReleases
{
	/// <summary>Takes the releases owed to <paramref name="service"/> for sending: they move from pending to in flight (still
	/// stored as owed) until <see cref="Completed"/> settles them or, without an outcome, owes them again.</summary>
	public IReadOnlyList<HostDocumentRelease> TakePending(string service)
	{
		lock (_gate)
		{
			HostDocumentRelease[] taken = [.. _pending.Where(release => release.Service == service)];
			foreach (var release in taken)
			{
				_pending.Remove(release);
				_inFlight.Add(release);
			}
			return taken;
		}
	}
}
