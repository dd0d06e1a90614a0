using System.IO;
using System.Security;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RevitAddin.Tests.Ifc;

/// <summary>
/// A library folder of the stand-in's family files (families of a new project saved out with
/// EditFamily/SaveAs, as a user keeps them) and the PartAtom each file's stand-in holds.
/// </summary>
internal static class LibraryFolders
{
    /// <summary>Saves the project's family named <paramref name="familyName"/> as <c>folder/familyName.rfa</c>.</summary>
    internal static string SaveFamily(Document project, string familyName, string folder)
    {
        Directory.CreateDirectory(folder);
        Family family = new FilteredElementCollector(project).OfClass(typeof(Family)).Cast<Family>().First(f => f.Name == familyName);
        Document edit = project.EditFamily(family);
        string path = Path.Combine(folder, familyName + ".rfa");
        edit.SaveAs(path);
        return path;
    }

    /// <summary>
    /// The PartAtom a Revit family file carries (its category and its types' titles), read from the
    /// stand-in's family file; a file that is no family file reads as Revit's unreadable storage does:
    /// a FormatException naming it.
    /// </summary>
    internal static string PartAtomOf(string path)
    {
        Document family;
        try { family = new Application().OpenDocumentFile(path); }
        catch (Exception ex) { throw new FormatException($"{path}: the PartAtom stream could not be read ({ex.Message}).", ex); }
        string category = family.OwnerFamily?.FamilyCategory?.Name ?? throw new FormatException($"{path} is not a family file.");
        var titles = new FilteredElementCollector(family).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Select(symbol => $"<A:part><title>{SecurityElement.Escape(symbol.Name)}</title></A:part>");
        return "<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:A=\"urn:schemas-autodesk-com:partatom\">"
            + $"<category><term>{SecurityElement.Escape(category)}</term><scheme>adsk:revit:grouping</scheme></category>"
            + $"<A:family type=\"user\">{string.Concat(titles)}</A:family></entry>";
    }
}
