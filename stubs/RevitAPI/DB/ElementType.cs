// Stand-in for Revit's API (Autodesk.Revit.DB): a type of elements; its instances share its parameters.
namespace Autodesk.Revit.DB;

public partial class ElementType : Element
{
    protected ElementType() { }

    public virtual string FamilyName => Get<string>("FamilyName") ?? string.Empty;

    public override string Name
    {
        get => base.Name;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("A type name cannot be empty.");
            if (Document.AllElements.OfType<ElementType>().Any(t => !ReferenceEquals(t, this) && t.GetType() == GetType()
                    && t.FamilyName == FamilyName && t.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use.");
            base.Name = value;
            if (FindSlot(ParameterSlot.KeyOf(BuiltInParameter.SYMBOL_NAME_PARAM)) is { } slot) WriteSlot(slot with { Value = value });
        }
    }

    /// <summary>
    /// All three are fixed at true for every type in this stub. In Revit they depend on the type,
    /// and some types report false.
    /// </summary>
    public bool CanBeDeleted => true;
    public bool CanBeRenamed => true;
    public bool CanBeCopied => true;

    /// <summary>A copy of this type under a new name (with its parameters, structure and storage).</summary>
    public virtual ElementType Duplicate(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A type name cannot be empty.");
        if (Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{name}' is already in use.");
        var copy = (ElementType)Activator.CreateInstance(GetType(), nonPublic: true)!;
        foreach (var (key, value) in Data)
            if (key is not "UniqueId" and not "VersionGuid" and not "Pinned") copy.Data[key] = value;
        Document.AddElement(copy);
        copy.Name = name;
        return copy;
    }


    /// <summary>Makes a type in a document (for seeding and for the creators).</summary>
    internal static T Make<T>(Document document, string familyName, string name, BuiltInCategory category) where T : ElementType
    {
        var type = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
        document.AddElement(type, category);
        type.Data["FamilyName"] = familyName;
        type.Data["Name"] = name;
        type.DeclareParameter(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, name, readOnly: true);
        type.DeclareParameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME, StorageType.String, familyName, readOnly: true);
        type.DeclareParameter(BuiltInParameter.ALL_MODEL_TYPE_MARK, StorageType.String, null);
        type.DeclareParameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, StorageType.String, null);
        return type;
    }
}
