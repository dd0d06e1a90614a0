/*
 * Two apply states with aliases Succeeded and Failed; the zero default is RolledBackExhausted.
 */
namespace RevitAddin.Core;

public enum OpeningApplyState
{
    RolledBackExhausted,
    Committed,
    Succeeded = Committed,
    Failed = RolledBackExhausted,
}
