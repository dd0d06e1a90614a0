namespace RevitAddin.Core;

/// <param name="Held">
/// The resolved ties that shape or relate shared values, grouped by the shared
/// element affected.
/// </param>
/// <param name="Released">
/// Elements whose advisory preserve-edit report has been superseded. A result
/// still delivered to an extension may have pruned the shape, so its delivery
/// must become a distinct fact instead of falling out of the report without
/// comment.
/// </param>
public sealed record HeldUntilRevertedChanges(
	IReadOnlyDictionary<string, IReadOnlyList<ChangedTie>> Held,
	IReadOnlyCollection<string> Released)
{
	/// <summary>Whether there is nothing worth reporting — the common case.</summary>
	public bool IsEmpty => Held.Count == 0 && Released.Count == 0;
}
