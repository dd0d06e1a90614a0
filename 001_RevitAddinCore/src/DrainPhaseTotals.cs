using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// Accumulates <see cref="PassPhaseTimes" /> totals across the passes of one drain, and emits a
/// compact per-drain notation for the diag log.
/// </summary>
public sealed class DrainPhaseTotals
{
	/// <summary>
	/// Ordinal keys mean phase names that differ only in case are totalled separately.
	/// </summary>
	private readonly Dictionary<string, TimeSpan> _totals = new(StringComparer.Ordinal);
	private int _passes;
	private int _fullCheckpointReads;

	/// <summary>
	/// Folds one pass into the running totals; passes flagged with
	/// <c>readEveryCheckpointEntry: true</c> are counted as full checkpoint reads.
	/// </summary>
	public void Add(PassPhaseTimes pass, bool readEveryCheckpointEntry)
	{
		ArgumentNullException.ThrowIfNull(pass);
		foreach (var (phase, elapsed) in pass.Totals)
		{
			_totals[phase] = _totals.GetValueOrDefault(phase) + elapsed;
		}
		_passes++;
		if (readEveryCheckpointEntry)
		{
			_fullCheckpointReads++;
		}
	}

	/// <summary>
	/// Renders the compact per-drain notation (<c>name=XX.Xs</c>, slowest first) and resets the
	/// accumulator for the next drain.
	/// </summary>
	public string Take(int slowest = 10)
	{
		// Phases with equal time fall back to name order, so the line is stable between runs.
		var ranked = _totals.OrderByDescending(static total => total.Value).ThenBy(static total => total.Key, StringComparer.Ordinal);
		// Invariant culture keeps a dot decimal, so 12.34 s renders as "12.3s". A slowest of zero
		// or less lists no phases.
		var phases = string.Join(" ", ranked.Take(slowest).Select(static total => $"{total.Key}={total.Value.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture)}s"));
		var summary = $"{phases} fullCheckpointReads={_fullCheckpointReads}/{_passes}";
		// The reset comes only after the summary is built. With no passes the result is "
		// fullCheckpointReads=0/0".
		_totals.Clear();
		_passes = 0;
		_fullCheckpointReads = 0;
		return summary;
	}
}
