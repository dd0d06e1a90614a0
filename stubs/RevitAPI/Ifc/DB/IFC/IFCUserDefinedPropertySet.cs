// Stand-in for Revit's API (Autodesk.Revit.DB.IFC.IFCUserDefinedPropertySet): the user-defined property
// sets a document holds for IFC export, imported from Revit's definition file
// ("PropertySet:<tab>name<tab>I|T<tab>IfcEntity,..." then one "<tab>ifcName<tab>dataType<tab>revitParameter" per property).
using System.IO;

namespace Autodesk.Revit.DB.IFC;

public partial class IFCUserDefinedPropertySet
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<IFCUserDefinedPropertySet>> Sets = new();
    private readonly List<string> _entities = new();
    private readonly List<IFCUserDefinedProperty> _properties = new();

    private IFCUserDefinedPropertySet(string name) => Name = name;

    public string Name { get; }

    /// <summary>"I" for instance sets, "T" for type sets.</summary>
    public string PropertySetType { get; set; } = "I";

    public IList<string> GetApplicableEntities() => _entities.ToList();

    public void SetApplicableEntities(IList<string> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        _entities.Clear();
        _entities.AddRange(entities);
    }

    public IList<IFCUserDefinedProperty> GetProperties() => _properties.ToList();

    public bool IsPropertyAMemberOfPropertySet(string ifcPropertyName)
        => _properties.Any(p => string.Equals(p.IFCPropertyName, ifcPropertyName, StringComparison.Ordinal));

    public void RemoveProperty(string ifcPropertyName)
    {
        if (_properties.RemoveAll(p => string.Equals(p.IFCPropertyName, ifcPropertyName, StringComparison.Ordinal)) == 0)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"'{ifcPropertyName}' is not a property of '{Name}'.");
    }

    public void AddProperty(IFCUserDefinedProperty property)
    {
        ArgumentNullException.ThrowIfNull(property);
        if (IsPropertyAMemberOfPropertySet(property.IFCPropertyName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"'{property.IFCPropertyName}' is already a property of '{Name}'.");
        _properties.Add(property);
    }

    public static IFCUserDefinedPropertySet? FindPropertySetByName(Document document, string name)
    {
        ArgumentNullException.ThrowIfNull(document);
        return For(document).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
    }

    /// <summary>Reads the definition file; its sets replace the document's sets of the same name.</summary>
    public static IList<IFCUserDefinedPropertySet> ImportFromFile(Document document, string fileName, out bool success)
    {
        ArgumentNullException.ThrowIfNull(document);
        success = false;
        if (!File.Exists(fileName)) return new List<IFCUserDefinedPropertySet>();
        var imported = new List<IFCUserDefinedPropertySet>();
        IFCUserDefinedPropertySet? current = null;
        foreach (string raw in File.ReadAllLines(fileName))
        {
            if (raw.Length == 0 || raw.StartsWith('#')) continue;
            string[] fields = raw.Split('\t');
            if (fields[0] == "PropertySet:" && fields.Length >= 4)
            {
                current = new IFCUserDefinedPropertySet(fields[1].Trim()) { PropertySetType = fields[2].Trim() };
                current.SetApplicableEntities(fields[3].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                imported.Add(current);
            }
            else if (fields[0].Length == 0 && fields.Length >= 3 && current is not null)
            {
                string revitName = fields.Length >= 4 ? fields[3].Trim() : fields[1].Trim();
                current._properties.Add(new IFCUserDefinedProperty(fields[1].Trim(), ElementId.InvalidElementId, revitName, fields[2].Trim(), "IfcPropertySingleValue", string.Empty));
            }
            else
            {
                return new List<IFCUserDefinedPropertySet>();
            }
        }
        List<IFCUserDefinedPropertySet> sets = For(document);
        foreach (IFCUserDefinedPropertySet set in imported)
        {
            sets.RemoveAll(s => s.Name == set.Name);
            sets.Add(set);
        }
        success = true;
        return imported;
    }

    private static List<IFCUserDefinedPropertySet> For(Document document) => Sets.GetValue(document, _ => new List<IFCUserDefinedPropertySet>());
}
