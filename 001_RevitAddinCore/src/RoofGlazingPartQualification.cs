namespace RevitAddin.Core;

public enum RoofGlazingPartQualification
{
    Unavailable,
    Changed,
    Matches,
    None = Matches,
    Qualified = Matches,
    Unqualified = Unavailable,
}
