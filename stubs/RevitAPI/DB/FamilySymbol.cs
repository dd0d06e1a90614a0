// Stand-in for Revit's API (Autodesk.Revit.DB): a family type (symbol); placed only once activated.
namespace Autodesk.Revit.DB;

public partial class FamilySymbol : InsertableObject
{
    protected FamilySymbol() { }

    internal static FamilySymbol Make(Document document, Family family, string name, double width, double depth, double height)
    {
        BuiltInCategory category = (BuiltInCategory)family.FamilyCategoryId.Value;
        var symbol = Make<FamilySymbol>(document, family.Name, name, category);
        symbol.Data["FamilyId"] = family.Id;
        if (category is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming)
        {
            // Concrete column and beam types carry their section as "b" (width) and "h" (depth).
            symbol.DeclareParameter("b", StorageType.Double, width);
            symbol.DeclareParameter("h", StorageType.Double, depth);
            return symbol;
        }
        symbol.DeclareParameter("Width", StorageType.Double, width);
        symbol.DeclareParameter("Depth", StorageType.Double, depth);
        symbol.DeclareParameter("Height", StorageType.Double, height);
        return symbol;
    }

    public Family Family => (Family)Document.GetElement(Get<ElementId>("FamilyId")!)!;
    public override string FamilyName => Family.Name;
    public bool IsActive => Get<bool>("IsActive");

    public void Activate() => Set("IsActive", true);

    public override ElementType Duplicate(string name)
    {
        var copy = (FamilySymbol)base.Duplicate(name);
        copy.Set("IsActive", false);
        return copy;
    }

    internal double Size(string name, double fallback)
    {
        // A section type's "b"/"h" stand for its width/depth.
        string? section = name switch { "Width" => "b", "Depth" => "h", _ => null };
        if (LookupParameter(name) is { } p && p.AsDouble() > 0) return p.AsDouble();
        if (section is not null && LookupParameter(section) is { } s && s.AsDouble() > 0) return s.AsDouble();
        return fallback;
    }

    internal override bool DependsOn(ElementId id) => id == Get<ElementId>("FamilyId");
}
