using System;
using System.IO;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// How one <c>.rfa</c> is read. A family's types live in its type catalog, a
/// sibling <c>.txt</c>. The <c>Family</c> carries the catalog's types when it
/// read one. When it did not, <c>CatalogProblem</c> names why. The caller reads
/// the catalog text and the family XML; this half only assembles, so it needs
/// no Revit.
/// </summary>
public static class LibraryFamilyFile
{
    /// <summary>The type catalog of a family file (alongside it, same name).</summary>
    public static string CatalogPathFor(string familyPath) =>
        Path.ChangeExtension(familyPath, ".txt");

    public static LibraryFamilyRead Read(
        string root, string path, string partAtomXml, string? catalogText)
    {
        var (category, providedEight, typeNamesKnown) = PartAtomReader.Parse(partAtomXml);
        int? saved = PartAtomReader.SavedInRevitVersion(partAtomXml);
        string family = Path.GetFileNameWithoutExtension(path);

        // Preferred: the type catalog. A catalog that cannot be parsed is not
        // guessed at; its problem is reported instead.
        string? catalogProblem = null;
        // A null text means no catalog was found, and CatalogProblem then stays null. So a null
        // problem alone does not mean the catalog was used; TypesFromCatalog says that.
        if (catalogText is not null)
        {
            try
            {
                var names = TypeCatalogReader.Parse(catalogText);
                // An empty catalog is not accepted. It falls through to the family XML's names,
                // and its emptiness is reported.
                if (names.Count > 0)
                    return new LibraryFamilyRead(
                        new LibraryFamily(root, path, family, category, names, true, true)
                            { SavedInRevitVersion = saved }, null);
                catalogProblem = "the type catalog lists no types";
            }
            catch (FormatException ex)
            {
                // Only FormatException is caught; any other failure propagates to the caller.
                catalogProblem = ex.Message;
            }
        }

        // No usable catalog: the family XML names the types it holds, without
        // dimensions.
        var types = providedEight
            .Select(name => new LibraryFamilyType(name, null, null, null))
            .ToList();
        // These types never carry dimensions.
        return new LibraryFamilyRead(
            new LibraryFamily(
                root, path, family, category, types, typeNamesKnown, false)
                { SavedInRevitVersion = saved }, catalogProblem);
    }
}
