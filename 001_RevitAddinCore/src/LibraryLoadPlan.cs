namespace RevitAddin.Core;

/// <summary>
/// The library families a pass loads, one per family, and the commands whose named type no catalog
/// row could serve.
/// </summary>
public sealed record LibraryLoadPlan(
    IReadOnlyList<LibraryFamilyLoad> Loads,
    IReadOnlyList<LibraryLoadRefusal> Refusals);
