namespace RevitAddin.Core;

/// <summary>
/// The moment, on an <see cref="IClock"/>, by which a pass must stop starting new work.
/// <see cref="None"/> (also the default) never expires.
/// </summary>
public readonly record struct PassDeadline
{
    private readonly TimeSpan? _at;

    private PassDeadline(TimeSpan? at) => _at = at;

    /// <summary>No deadline: never expired, with unlimited time remaining.</summary>
    public static PassDeadline None => default;

    /// <summary>The deadline <paramref name="window"/> from the clock's now; no window gives <see cref="None"/>.</summary>
    public static PassDeadline After(IClock clock, TimeSpan? window)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return window is { } span ? new PassDeadline(clock.Now + span) : None;
    }

    /// <summary>True once <paramref name="now"/> has reached the deadline.</summary>
    public bool Expired(TimeSpan now) => _at is { } at && now >= at;

    /// <summary>Milliseconds left before the deadline, zero once it has passed; infinite without one.</summary>
    public double RemainingMilliseconds(TimeSpan now) =>
        _at is { } at ? Math.Max(0d, (at - now).TotalMilliseconds) : double.PositiveInfinity;

    /// <summary>The same deadline moved <paramref name="reserve"/> earlier, keeping that much back for a tail step.</summary>
    public PassDeadline Earlier(TimeSpan reserve) => _at is { } at ? new PassDeadline(at - reserve) : None;
}
