// Stand-in for Revit's API (Autodesk.Revit.DB): a category of elements (one object per document and category).
namespace Autodesk.Revit.DB;

public partial class Category
{
    private static readonly Dictionary<BuiltInCategory, string> KnownNames = new()
    {
        [BuiltInCategory.OST_Walls] = "Walls",
        [BuiltInCategory.OST_Floors] = "Floors",
        [BuiltInCategory.OST_Levels] = "Levels",
        [BuiltInCategory.OST_Grids] = "Grids",
        [BuiltInCategory.OST_Doors] = "Doors",
        [BuiltInCategory.OST_Windows] = "Windows",
        [BuiltInCategory.OST_Rooms] = "Rooms",
        [BuiltInCategory.OST_GenericModel] = "Generic Models",
        [BuiltInCategory.OST_Roofs] = "Roofs",
        [BuiltInCategory.OST_Ceilings] = "Ceilings",
        [BuiltInCategory.OST_Stairs] = "Stairs",
        [BuiltInCategory.OST_StairsRailing] = "Railings",
        [BuiltInCategory.OST_Ramps] = "Ramps",
        [BuiltInCategory.OST_Columns] = "Columns",
        [BuiltInCategory.OST_StructuralColumns] = "Structural Columns",
        [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
        [BuiltInCategory.OST_StructuralFoundation] = "Structural Foundations",
        [BuiltInCategory.OST_Furniture] = "Furniture",
        [BuiltInCategory.OST_CurtainWallPanels] = "Curtain Panels",
        [BuiltInCategory.OST_CurtainWallMullions] = "Curtain Wall Mullions",
        [BuiltInCategory.OST_Views] = "Views",
        [BuiltInCategory.OST_Materials] = "Materials",
        [BuiltInCategory.OST_Sheets] = "Sheets",
        [BuiltInCategory.OST_ProjectInformation] = "Project Information",
        [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment",
        [BuiltInCategory.OST_Topography] = "Topography",
        [BuiltInCategory.OST_Toposolid] = "Toposolid",
    };

    internal Category(Document document, BuiltInCategory builtIn, string? name = null)
    {
        Document = document;
        BuiltInCategory = builtIn;
        Id = new ElementId(builtIn);
        Name = name ?? NameOf(builtIn);
    }

    internal Document Document { get; }
    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public bool IsValid => true;

    public static Category? GetCategory(Document document, BuiltInCategory category)
        => category == BuiltInCategory.INVALID ? null : document.CategoryFor(category);

    public static Category? GetCategory(Document document, ElementId categoryId)
        => categoryId is null || categoryId == ElementId.InvalidElementId || !Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value)
            ? null
            : document.CategoryFor((BuiltInCategory)categoryId.Value);

    /// <summary>
    /// A category missing from the table gets a name spelled out from its enum name, so
    /// OST_DoorTags gives "Door Tags" and OST_WeakDims gives "Weak Dims". Revit instead uses each
    /// category's own display name, which can differ from the enum name.
    /// </summary>
    internal static string NameOf(BuiltInCategory builtIn)
    {
        if (KnownNames.TryGetValue(builtIn, out string? name)) return name;
        string text = builtIn.ToString();
        if (text.StartsWith("OST_", StringComparison.Ordinal)) text = text[4..];
        var result = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (i > 0 && char.IsUpper(text[i]) && !char.IsUpper(text[i - 1])) result.Append(' ');
            result.Append(text[i]);
        }
        return result.ToString();
    }

    public override string ToString() => Name;
}
