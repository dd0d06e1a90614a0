// Stand-in for Revit's API (Autodesk.Revit.DB): a document's print manager and display units.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private PrintManager? _printManager;

    public PrintManager PrintManager => _printManager ??= new PrintManager();

    public UnitSystem DisplayUnitSystem { get; set; } = UnitSystem.Metric;
}

public partial class Document
{
    public Element? GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

    /// <summary>
    /// Loads one symbol of a family file. The stand-in cannot read .rfa content: the family is named after the file
    /// and holds the named symbol. A family already loaded is kept when the options say so.
    /// </summary>
    public bool LoadFamilySymbol(string filename, string name, IFamilyLoadOptions familyLoadOptions, out FamilySymbol? symbol)
    {
        symbol = null;
        if (string.IsNullOrEmpty(filename) || !System.IO.File.Exists(filename)) return false;
        string familyName = System.IO.Path.GetFileNameWithoutExtension(filename);
        var family = AllElements.OfType<Family>().FirstOrDefault(f => f.Name == familyName);
        if (family != null)
        {
            var found = AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family.Id == family.Id && s.Name == name);
            symbol = found;
            bool inUse = found != null && AllElements.OfType<FamilyInstance>().Any(i => i.GetTypeId() == found.Id);
            if (familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(inUse, out _)) return symbol != null;
        }
        family ??= Family.Make(this, familyName, BuiltInCategory.OST_GenericModel, FamilyPlacementType.OneLevelBased);
        symbol ??= FamilySymbol.Make(this, family, name, 1, 1, 1);
        return true;
    }
}
