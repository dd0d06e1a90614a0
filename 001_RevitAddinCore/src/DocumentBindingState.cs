/*
 * Six binding states with no aliases; an unset value reads as Unstamped.
 */
namespace RevitAddin.Core;

public enum DocumentBindingState
{
    Unstamped,
    Unbound,
    Bound,
    StoredStateUnreadable,
    ClaimNotHeld,
    ConnectedToCentral,
}
