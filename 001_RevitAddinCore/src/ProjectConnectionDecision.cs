namespace RevitAddin.Core;

/// <summary>
/// A connection-retry decision: the retry state, the next step, the hold notice that goes with it,
/// and how long to wait.
/// </summary>
public sealed record ProjectConnectionDecision(
    ProjectConnectionRetry State,
    ProjectConnectionStep Step,
    NativeOperationHoldNotice Notice,
    TimeSpan Delay = default);
