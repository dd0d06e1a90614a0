namespace RevitAddin;

/// <summary>What becomes of one library family after Revit's load.</summary>
internal enum LibraryLoadVerdict
{
    /// <summary>The family came in from the library file and stays.</summary>
    Load,

    /// <summary>Revit kept the family the project already had; nothing of this load is removed.</summary>
    KeepExisting,

    /// <summary>The load brought in something the library did not ask for; it is removed again.</summary>
    Refuse,

    /// <summary>Nothing came in; the family is reported failed.</summary>
    Fail,
}
