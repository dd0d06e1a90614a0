// Stand-in for Revit's API (Autodesk.Revit.DB): a loaded family and its types (symbols).
namespace Autodesk.Revit.DB;

public partial class Family : Element
{
    protected Family() { }

    internal static Family Make(Document document, string name, BuiltInCategory category, FamilyPlacementType placement)
    {
        var family = document.AddElement(new Family());
        family.Data["Name"] = name;
        family.Data["FamilyCategoryId"] = new ElementId(category);
        family.Data["Placement"] = placement;
        return family;
    }

    public override string Name
    {
        get => base.Name;
        set
        {
            if (Document.AllElements.OfType<Family>().Any(f => !ReferenceEquals(f, this) && f.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The family name '{value}' is already in use.");
            base.Name = value;
            foreach (FamilySymbol symbol in Document.AllElements.OfType<FamilySymbol>().Where(s => s.Get<ElementId>("FamilyId") == Id))
                symbol.Set("FamilyName", value);
        }
    }

    public Category? FamilyCategory => Category.GetCategory(Document, Get<ElementId>("FamilyCategoryId") ?? ElementId.InvalidElementId);
    public ElementId FamilyCategoryId => Get<ElementId>("FamilyCategoryId") ?? ElementId.InvalidElementId;
    public FamilyPlacementType FamilyPlacementType => Get<FamilyPlacementType?>("Placement") ?? FamilyPlacementType.OneLevelBased;
    public bool IsInPlace => Get<bool>("IsInPlace");
    public bool IsEditable => !IsInPlace;
    public bool IsUserCreated => true;

    public ISet<ElementId> GetFamilySymbolIds()
        => Document.AllElements.OfType<FamilySymbol>().Where(s => s.Get<ElementId>("FamilyId") == Id).Select(s => s.Id).ToHashSet();

    internal override IEnumerable<ElementId> GetDependentIds() => GetFamilySymbolIds();
}

public partial class Family
{
    public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType
    {
        get => Get<Autodesk.Revit.DB.Structure.StructuralMaterialType?>("StructuralMaterialType") ?? Autodesk.Revit.DB.Structure.StructuralMaterialType.Undefined;
        set => Set("StructuralMaterialType", value);
    }
}
