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
    HostRefused,
    DeleteFailed,
    CarryOverFailed,
    StaleElement,
    RecreateFailed,
    AmbiguousOpeningReplacement,
    NoActiveDocument = Deferred,
    LandedTypeMismatch = TypeNotRequested,
}
