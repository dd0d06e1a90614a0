namespace RevitAddin.Core;

/// <summary>
/// Pure parameters and fallback for the Draft Preview toolbar tab (primary icon and
/// the view tab it returns to).
/// </summary>
public static class DraftPreviewTabLayout
{
	/// <summary>The toolbar tab's visible title.</summary>
	public const string Title = "Draft Preview";

	/// <summary>
	/// Side length used for the tab icons when no finite, positive sibling size is known.
	/// </summary>
	public const double DefaultIconSide = 16d;

	/// <summary>
	/// The icon side length derived from the sibling buttons' drawn size: a finite
	/// non-square rect collapses to its smaller side, and anything absent, non-finite
	/// or not positive falls back to <see cref="DefaultIconSide"/>.
	/// </summary>
	public static double IconSide(double? siblingWidth, double? siblingHeight)
	{
		// Both sizes are needed because the side is the smaller of the two.
		if (siblingWidth is not { } width || siblingHeight is not { } height)
		{
			return DefaultIconSide;
		}
		// A 24 by 16 rect gives 16. A NaN in either side carries through Math.Min and fails the
		// finite check.
		var side = Math.Min(width, height);
		return double.IsFinite(side) && side > 0 ? side : DefaultIconSide;
	}

	/// <summary>
	/// The most recently activated ordinary view tab, skipping preview tabs
	/// entirely. A tab without an activation time counts as the earliest, ties
	/// keep the first tab seen, and with no ordinary tab the result is the
	/// default value.
	/// </summary>
	public static T? ViewToReturnTo<T>(IEnumerable<ViewTabCandidate<T>> tabs)
	{
		ViewTabCandidate<T>? best = null;
		foreach (var tab in tabs)
		{
			if (tab.IsDraftPreview)
			{
				continue;
			}
			// Untimed tabs compare as DateTime.MinValue, and "<=" keeps the current best on equal
			// times, so only a strictly later tab replaces it.
			if (best is not null && ((tab.LastActivated ?? DateTime.MinValue) <= (best.LastActivated ?? DateTime.MinValue)))
			{
				continue;
			}
			best = tab;
		}
		return best is null ? default : best.Tab;
	}
}
