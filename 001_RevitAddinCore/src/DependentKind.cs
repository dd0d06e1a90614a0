/*
 * Five dependent kinds; NestedComponent shares SelfOwned's value, so the two compare equal.
 */
namespace RevitAddin.Core;

public enum DependentKind
{
    Tag,
    Dimension,
    ModelElement,
    Unreadable,
    SelfOwned,
    NestedComponent = SelfOwned,
}
