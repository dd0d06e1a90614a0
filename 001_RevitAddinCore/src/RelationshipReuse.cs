namespace RevitAddin.Core;

public enum RelationshipReuse
{
    None,
    Whole,
    Patch,
    Unchanged,
    Patched,
}
