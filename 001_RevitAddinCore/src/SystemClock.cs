namespace RevitAddin.Core;

using System.Diagnostics;

// Time elapsed since the clock's origin, on the monotonic stopwatch.
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Taken once, when the type initializes, so every instance measures from the same origin.
    /// </summary>
    private static readonly long Origin = Stopwatch.GetTimestamp();

    public TimeSpan Now => Stopwatch.GetElapsedTime(Origin);
}
