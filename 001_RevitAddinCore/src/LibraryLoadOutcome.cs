namespace RevitAddin.Core;

/// <summary>A family the batch could not load, the reason, and the rows it missed.</summary>
public sealed record LibraryLoadFailure(
    string FamilyName,
    string Reason,
    IReadOnlyList<string>? MissingRows = null);

/// <summary>What the batch achieved: named families, and the ones that failed with reasons.</summary>
public sealed record LibraryLoadOutcome(
    IReadOnlyList<string> Loaded,
    IReadOnlyList<LibraryLoadFailure> Failures);
