/*
 * Four operation fits; None is 3, so the zero default is Match, not None.
 */
namespace RevitAddin.Core;

public enum OperationFit
{
    Match,
    Unstated,
    Contradicts,
    None,
}
