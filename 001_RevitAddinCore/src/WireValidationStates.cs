namespace RevitAddin.Core;

/// <summary>The outcome of one element bind attempt.</summary>
public enum AttemptResult
{
    /// <summary>
    /// Ok is 0, the value an unset AttemptResult defaults to.
    /// </summary>
    Ok,
    NotYet,
    NeedsInput,
    Rejected,
    NotOwned,
    Missing,
    WrongType,
    Recreate,
}

/// <summary>Column kind for one column.</summary>
public enum ColumnKind
{
    Structural,
    Architectural,
}
