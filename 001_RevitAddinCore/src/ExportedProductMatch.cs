namespace RevitAddin.Core;

public enum ExportedProductMatch
{
    None,
    Several,
    OtherClass,
    Unique,
    Missing,
    Duplicate,
    Exact,
    SharedGuid,
    Found,
}
