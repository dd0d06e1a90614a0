namespace RevitAddin.Core;

/// <summary>
/// Time elapsed since the clock's origin. Only differences between two readings mean anything;
/// <see cref="SystemClock"/> reads the monotonic stopwatch.
/// </summary>
public interface IClock
{
    TimeSpan Now { get; }
}
