/*
 * Four highlight modes, with Managed as the zero default.
 */
namespace RevitAddin.Core;

public enum HighlightMode
{
    Managed,
    LatestChanges,
    Off,
    Selected,
}
