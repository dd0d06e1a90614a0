namespace RevitAddin.Core;

public enum ExportedProductMatch
{
    None,
    Several,
    OtherClass,
    Unique,
    // The projections' names for the rule's own outcomes: no exported product, several products
    // (a GlobalId shared by several elements is several products carrying it), exactly one.
    Missing = None,
    Duplicate = Several,
    SharedGuid = Several,
    Exact = Unique,
    Found = Unique,
}
