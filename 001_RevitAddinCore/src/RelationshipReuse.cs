namespace RevitAddin.Core;

public enum RelationshipReuse
{
    None,
    Whole,
    Patch,
    Unchanged = Whole,
    Patched = Patch,
}
