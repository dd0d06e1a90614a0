namespace RevitAddin.Core;

public enum ReplaceRefusal
{
    None,
    Deferred,
    Pinned,
    UnexpectedRemoval,
    Preservation,
    CreateDidNotLand,
    TypeNotRequested,
    NoActiveDocument,
    HostRefused,
    LandedTypeMismatch,
    DeleteFailed,
    CarryOverFailed,
    StaleElement,
    RecreateFailed,
    AmbiguousOpeningReplacement,
}
