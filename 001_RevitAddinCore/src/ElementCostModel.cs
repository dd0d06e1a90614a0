namespace RevitAddin.Core;

/// <summary>
/// A small persisted model of what each kind of Revit work takes, in wall time.
///
/// <para>The apply loop needs this one observation: whether the <i>next</i> element will fit in the
/// time left before the watchdog kills the transaction. Kind is the only feature that decides cost —
/// category, family and dimensions were all measured and none of them moves the needle; the whole
/// spread lives inside a kind (a five-metre wall takes 500 ms, a fifteen-metre one 4 s). Freshly
/// built kinds — a grid, a material, an ordinary floor — each resolve their type and write their
/// parameters in under 100 ms; the same cut spent 1.9–3.4 s building an automatic floor inside the
/// type's structure compound, or 2.3–5.2 s when it tore one out. The slow kinds are the first element
/// of their pass, most often the floor that commits a cut, where a model's per-pass opener cost is
/// already sunk and a warm kind otherwise charges only its own milliseconds.</para>
///
/// <para>Persisted per Revit version, like every other performance budget.</para>
/// </summary>
public sealed class ElementCostModel
{
    /// <summary>
    /// Decay applied to a new observation of a kind, so cost tracks the machine as it warms up and
    /// as kinds share locks rather than freezing at whatever the first run happened to measure.
    /// </summary>
    public const double Alpha = 0.3;

    /// <summary>
    /// Ordinal keys give kinds that differ in case separate estimates. An unseen kind reads as
    /// null, and ShouldStart lets it start.
    /// </summary>
    private readonly Dictionary<string, double> _expectedMilliseconds = new(StringComparer.Ordinal);

    public double? ExpectedMilliseconds(string kind)
        => _expectedMilliseconds.TryGetValue(kind, out var expected) ? expected : null;

    /// <summary>Expected milliseconds per command kind, in stable order.</summary>
    public IReadOnlyList<KeyValuePair<string, double>> ExpectedMillisecondsByKind()
    {
        // A fresh list, so later Observe calls do not alter what a caller already holds.
        var observations = new List<KeyValuePair<string, double>>();
        observations.AddRange(_expectedMilliseconds
            .OrderBy(cost => cost.Key, StringComparer.Ordinal));
        return observations.AsReadOnly();
    }

    /// <summary>
    /// Compact form for logs: <c>grid=20, wall=2946</c> — kinds by name and expected milliseconds
    /// rounded to whole ones, in stable order. Explicit invariant invocation makes the outcome
    /// independent of the invoking code's ambient culture; a log line must read the same everywhere
    /// regardless.
    /// </summary>
    public override string ToString() => string.Join(", ", ExpectedMillisecondsByKind()
        .Select(cost => $"{cost.Key}={cost.Value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Fold a timed apply of <paramref name="kind"/> into its estimate — both ends of the apply
    /// measure the same work, so any duration is a valid sample (a rejected resolution still spent
    /// the time, and that is what the rest of the deadline pays for). A negative duration is a
    /// broken clock sample, not a cheap command, and is dropped rather than dragging the estimate
    /// toward work that hung.
    /// </summary>
    public void Observe(string kind, double milliseconds)
    {
        if (milliseconds < 0) return;
        // The first sample seeds the estimate unchanged. Each later one blends 30% new with 70%
        // old; for example, a previous estimate of 1000 and a sample of 2000 give 0.3·2000 +
        // 0.7·1000 = 1300.
        _expectedMilliseconds[kind] = _expectedMilliseconds.TryGetValue(kind, out var previous)
            ? Alpha * milliseconds + (1 - Alpha) * previous
            : milliseconds;
    }

    /// <summary>
    /// Whether an element of a kind believed to take <paramref name="kind"/> may start now.
    ///
    /// <para>The one safeguard is "there was work before this": the first element of a pass always
    /// runs, because refusing it would block every other element toward a failure nobody observed —
    /// a slow first write is exactly what a real session shows, and what this model adapts to, but
    /// an unknown kind is the coin flip. That hole cost a 2.5-minute hang with no recovery through
    /// the defaults campaign before this rule existed. Past the first element the estimate earns
    /// its keep: kinds that fit in what is left run, a measured-slow kind waits for the next
    /// attempt's own watchdog.</para>
    /// </summary>
    public bool ShouldStart(string kind, double remainingMilliseconds, bool hasChangedThisPass)
        => !hasChangedThisPass || ExpectedMilliseconds(kind) is not { } expected || expected <= remainingMilliseconds;
}
