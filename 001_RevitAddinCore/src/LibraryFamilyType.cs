using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// One type a family holds - a name, and where known the dimensions that make
/// it, in metres. The dimensions are read only out of a type catalog.
/// </summary>
public sealed record LibraryFamilyType(
    string Name,
    double? WidthMeters,
    double? DepthMeters,
    double? HeightMeters);

/// <summary>
/// One <c>.rfa</c> in the library, read off its own bytes and its type catalog.
/// </summary>
/// <param name="TypesFromCatalog">
/// Whether the types came out of the type catalog rather than the family XML.
/// </param>
public sealed record LibraryFamily(
    string Root,
    string Path,
    string FamilyName,
    string Category,
    IReadOnlyList<LibraryFamilyType> Types,
    bool TypeNamesKnown,
    bool TypesFromCatalog = false)
{
    /// <summary>
    /// The Revit version that saved it, where the format says.
    /// </summary>
    public int? SavedInRevitVersion { get; init; }
}

/// <summary>
/// A family, and - when no type catalog could be used - why not.
/// </summary>
public sealed record LibraryFamilyRead(LibraryFamily Family, string? CatalogProblem);
