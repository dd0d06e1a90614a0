namespace RevitAddin.Core;

/// <summary>
/// One library family a pass loads: the family, the catalog type rows to add (empty for a family
/// loaded whole), and whether the project already holds the family, so only the rows are added.
/// </summary>
public sealed record LibraryFamilyLoad(LibraryFamily Family, IReadOnlyList<string> CatalogTypes, bool FamilyPresent);
