/*
 * Grid axis update decisions, where NoEdit equals Unchanged and Frozen equals NotComparable.
 */
namespace RevitAddin.Core;

public enum GridAxisUpdateDecision
{
    NotComparable,
    Unchanged,
    HostOwnsIt,
    Write,
    NoEdit = Unchanged,
    Frozen = NotComparable,
}
