using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// A per-operation breakdown of where the workbench's Revit-main-thread time went, so the cost
/// of each phase is visible rather than inferable from wall-clock time.
/// </summary>
/// <remarks>
/// Two laps reusing a label accumulate, so a loop reports each repeated phase as one figure.
/// </remarks>
public sealed class PhaseTimer
{
    private readonly IClock _clock;
    private readonly TimeSpan _start;
    private TimeSpan _last;
    private readonly List<(string Name, TimeSpan Elapsed)> _phases = [];

    public PhaseTimer(IClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // _start and _last share the construction instant, so the first lap covers time since
        // construction and the total also counts time after the last lap.
        _start = _last = _clock.Now;
    }

    /// <summary>Attribute the time since the previous lap (or construction) to <paramref name="phase"/>.</summary>
    public void Lap(string phase)
    {
        ArgumentException.ThrowIfNullOrEmpty(phase);
        var now = _clock.Now;
        // A linear search by label keeps labels in first-seen order in the summary; a repeated
        // label adds to its existing figure.
        var index = _phases.FindIndex(p => p.Name == phase);
        if (index >= 0)
            _phases[index] = (phase, _phases[index].Elapsed + (now - _last));
        else
            _phases.Add((phase, now - _last));
        _last = now;
    }

    /// <summary>A single line, suitable for the panel status and the operation log.</summary>
    public string Summary() => string.Join(
        ' ', _phases.Select(p => Format(p.Name, p.Elapsed)).Append(Format("total", _clock.Now - _start)));

    /// <summary>
    /// Invariant culture keeps the figure free of locale separators; F0 rounds, so 12.6 ms prints
    /// as "13ms".
    /// </summary>
    private static string Format(string phase, TimeSpan elapsed) =>
        string.Create(CultureInfo.InvariantCulture, $"{phase}={elapsed.TotalMilliseconds:F0}ms");
}
