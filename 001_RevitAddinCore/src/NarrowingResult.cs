namespace RevitAddin.Core;

/// <summary>
/// Outcome of a family-type narrowing session: the category and the picked family/type identities.
/// </summary>
public sealed record NarrowingResult(
    string CategoryName,
    IReadOnlyList<(string Family, string TypeName)> Identities);
