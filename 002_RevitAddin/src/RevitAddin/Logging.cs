using Serilog;

namespace RevitAddin;

/// <summary>
/// The payload's base logger for parts built without one handed in: Serilog's ambient logger,
/// which the host session configures (a silent logger until it does).
/// </summary>
internal static class Logging
{
    public static ILogger Base => Log.Logger;
}
