/*
 * Three log levels in rising severity; Information is zero, the default value.
 */
namespace RevitAddin.Core;

public enum LinkedContextLogLevel
{
    Information,
    Warning,
    Error,
}
