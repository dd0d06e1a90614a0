namespace RevitAddin.Core;

/// <summary>One trial's measured span shift for a candidate parameter, on the width and height axes.</summary>
public readonly record struct SpanShift(double WidthMeters, double HeightMeters);

/// <summary>A candidate parameter and the span shift its trial measured.</summary>
public readonly record struct SizeDriverTrial(string Parameter, SpanShift Shift);

/// <summary>
/// The instance parameters found to drive a placed instance's width and height; empty where none was found.
/// </summary>
public sealed record SizeDrivers(string Width, string Height)
{
    /// <summary><see cref="SizeDrivers"/>: no driver on either axis.</summary>
    public static SizeDrivers None { get; } = new(string.Empty, string.Empty);
}
