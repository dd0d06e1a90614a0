namespace RevitAddin.Core;

public enum RoofGlazingPartQualification
{
    Unavailable,
    Changed,
    Matches,
    None,
    Qualified,
    Unqualified,
}
