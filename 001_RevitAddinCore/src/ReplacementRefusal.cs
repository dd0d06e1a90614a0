namespace RevitAddin.Core;

public enum ReplacementRefusal
{
    None,
    NotOwned,
    Pinned,
    Grouped,
    DependentData,
    ViewOverrides,
    UnrestorableParameters,
    ForeignStorage,
    CarryOverReferencesRemoved,
}
