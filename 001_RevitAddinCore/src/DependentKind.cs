namespace RevitAddin.Core;

public enum DependentKind
{
    Tag,
    Dimension,
    ModelElement,
    NestedComponent,
    Unreadable,
    SelfOwned,
}
