namespace RevitAddin.Core;

/// <summary>
/// Wall time attributed to each phase of one entry point's pass, cumulatively.
///
/// A phase can recur within a pass. Its marks are summed, so each phase reports
/// the total time spent in it.
/// </summary>
public sealed class PassPhaseTimes
{
    private readonly IClock _clock;
    private readonly List<(string Phase, TimeSpan Elapsed)> _totals = [];
    private readonly Dictionary<string, int> _indexOf = new(StringComparer.Ordinal);
    private TimeSpan _last;
    private TimeSpan _start;

    public PassPhaseTimes(IClock clock) => _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public void Start()
    {
        _totals.Clear();
        _indexOf.Clear();
        // Clears both the list and its index together, since Add relies on them agreeing.
        _start = _last = _clock.Now;
    }

    /// <summary>Attribute the time since the previous mark (or <see cref="Start"/>) to a phase.</summary>
    public void Mark(string phase) => Mark(phase, phase, TimeSpan.Zero);

    /// <summary>
    /// Attribute the time since the previous mark to a phase, naming its
    /// preparation separately and bounding that preparation by the phase's own
    /// measurement.
    /// </summary>
    public void Mark(string phase, string preparationPhase, TimeSpan preparationElapsed)
    {
        Mark(phase, [(preparationPhase, preparationElapsed)]);
    }

    /// <summary>
    /// Attribute the time since the previous mark to a phase, its named parts,
    /// and the residual.
    ///
    /// Each part is clamped to the span remaining, so the split always sums to
    /// the measured wall and the residual never goes negative.
    /// </summary>
    public void Mark(string phase, IReadOnlyList<(string Phase, TimeSpan Elapsed)> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var now = _clock.Now;
        var remaining = now - _last;
        foreach (var (name, measured) in parts)
        {
            // Each part is clamped to what is left. For example, with 100 ms since the last mark
            // and parts of 30 ms and 90 ms, the parts get 30 and 70 and the phase gets 0. A
            // negative part counts as zero.
            var elapsed = measured < TimeSpan.Zero ? TimeSpan.Zero
                        : measured > remaining ? remaining
                        : measured;
            // Zero-length parts are not recorded, so a part that took no time never appears in
            // Totals.
            if (elapsed > TimeSpan.Zero)
            {
                Add(name, elapsed);
            }
            remaining -= elapsed;
        }
        // The phase itself is always recorded, even at zero, so every marked phase shows up in
        // Totals.
        Add(phase, remaining);
        // Moved only after the split, so the next mark measures from this instant.
        _last = now;
    }

    /// <summary>
    /// Measured up to the last mark, not to the current time, so it equals the sum of Totals.
    /// </summary>
    public TimeSpan Total => _last - _start;

    /// <summary>The time recorded for one phase, across every mark of it.</summary>
    public TimeSpan Of(string phase) => _indexOf.TryGetValue(phase, out var index)
        ? _totals[index].Elapsed
        : TimeSpan.Zero;

    /// <summary>Phases in first-marked order, each phase's time summed.</summary>
    public IReadOnlyList<(string Phase, TimeSpan Elapsed)> Totals => [.. _totals];

    private void Add(string phase, TimeSpan elapsed)
    {
        if (_indexOf.TryGetValue(phase, out var index))
        {
            // The element is a value tuple, so it is replaced whole. It keeps its first-marked
            // position.
            _totals[index] = (phase, _totals[index].Elapsed + elapsed);
            return;
        }
        _indexOf[phase] = _totals.Count;
        _totals.Add((phase, elapsed));
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var (phase, elapsed) in Totals)
        {
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }
            builder.Append(phase).Append('=').Append(elapsed.TotalMilliseconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
