// Stand-in for Revit's API (Autodesk.Revit.DB): loading families into a project from family files (the
// stand-in's own document files holding one family and its types), editing and reloading them.
using System.IO;

namespace Autodesk.Revit.DB;

public partial class Document
{
    public bool LoadFamily(string filename) => LoadFamily(filename, null, out _);

    public bool LoadFamily(string filename, out Family? family) => LoadFamily(filename, null, out family);

    public bool LoadFamily(string filename, IFamilyLoadOptions? familyLoadOptions, out Family? family)
    {
        Document source = ReadFamilyFile(filename);
        family = LoadFrom(source, null, familyLoadOptions);
        return family is not null;
    }

    /// <summary>Loads one type (symbol) of a family file; the family comes with it when it is not loaded yet.</summary>
    public bool LoadFamilySymbol(string filename, string name, IFamilyLoadOptions? familyLoadOptions, out FamilySymbol? symbol)
    {
        Document source = ReadFamilyFile(filename);
        symbol = null;
        if (!source.AllElements.OfType<FamilySymbol>().Any(s => s.Name == name)) return false;
        Family? family = LoadFrom(source, name, familyLoadOptions);
        symbol = family is null ? null : AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Get<ElementId>("FamilyId") == family.Id && s.Name == name);
        return symbol is not null;
    }

    public bool LoadFamilySymbol(string filename, string name) => LoadFamilySymbol(filename, name, null, out _);

    /// <summary>Loads this family document's family into a project.</summary>
    public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
    {
        if (!IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document can be loaded.");
        return targetDocument.LoadFrom(this, null, familyLoadOptions)
               ?? targetDocument.AllElements.OfType<Family>().First(f => f.Name == OwnerFamily!.Name);
    }

    public Family LoadFamily(Document targetDocument) => LoadFamily(targetDocument, null!);

    /// <summary>A family document holding a copy of the family and its types, to edit and load back.</summary>
    public Document EditFamily(Family loadedFamily)
    {
        if (loadedFamily.IsInPlace) throw new Autodesk.Revit.Exceptions.ArgumentException("In-place families cannot be edited this way.");
        var edit = new Document(Application, loadedFamily.Name, string.Empty, Guid.NewGuid().ToString("D")) { IsFamilyDocument = true };
        edit.Seed(d =>
        {
            Family copy = (Family)CopyInto(d, loadedFamily);
            foreach (ElementId id in loadedFamily.GetFamilySymbolIds())
            {
                Element symbol = CopyInto(d, GetElement(id)!);
                symbol.Data["FamilyId"] = copy.Id;
            }
        });
        Application.Adopt(edit);
        return edit;
    }

    /// <summary>
    /// This is fixed false here, whereas Revit returns true while the document is in an edit mode
    /// such as a sketch.
    /// </summary>
    public bool IsInEditMode() => false;

    private static Element CopyInto(Document target, Element source)
    {
        var copy = (Element)Activator.CreateInstance(source.GetType(), nonPublic: true)!;
        foreach (var (key, value) in source.Data)
            if (key is not "UniqueId" and not "VersionGuid") copy.Data[key] = value;
        target.AddElement(copy);
        return copy;
    }

    private Document ReadFamilyFile(string filename)
    {
        if (!File.Exists(filename)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The family file '{filename}' does not exist.");
        Document source = DocumentFile.Read(Application, filename);
        if (!source.IsFamilyDocument || source.OwnerFamily is null)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"'{filename}' is not a family file.");
        return source;
    }

    /// <summary>Copies the source's family (and its types, or the one named) in; asks the options when it is already here.</summary>
    private Family? LoadFrom(Document source, string? onlySymbol, IFamilyLoadOptions? options)
    {
        if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Loading a family needs an open transaction.");
        Family sourceFamily = source.OwnerFamily!;
        List<FamilySymbol> sourceSymbols = source.AllElements.OfType<FamilySymbol>()
            .Where(s => s.Get<ElementId>("FamilyId") == sourceFamily.Id && (onlySymbol is null || s.Name == onlySymbol)).ToList();
        Family? existing = AllElements.OfType<Family>().FirstOrDefault(f => f.Name == sourceFamily.Name);
        bool overwrite = false;
        if (existing is not null)
        {
            bool inUse = AllElements.OfType<FamilyInstance>().Any(i => existing.GetFamilySymbolIds().Contains(i.GetTypeId()));
            if (onlySymbol is null && (options is null || !options.OnFamilyFound(inUse, out overwrite))) return null;
        }
        Family family = existing ?? (Family)CopyInto(this, sourceFamily);
        foreach (FamilySymbol symbol in sourceSymbols)
        {
            FamilySymbol? here = AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Get<ElementId>("FamilyId") == family.Id && s.Name == symbol.Name);
            if (here is null)
            {
                Element copy = CopyInto(this, symbol);
                copy.Data["FamilyId"] = family.Id;
                copy.Data["IsActive"] = false;
            }
            else if (overwrite)
            {
                foreach (ParameterSlot slot in symbol.ParameterSlots) here.WriteSlot(slot);
            }
        }
        return family;
    }
}
