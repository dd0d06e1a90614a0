using Serilog;

namespace RevitAddin;

/// <summary>
/// The payload's base logger: the process-wide Serilog logger the host set up at start,
/// from which each creator takes its own context.
/// </summary>
internal static class Logging
{
    public static ILogger Base => Log.Logger;
}
