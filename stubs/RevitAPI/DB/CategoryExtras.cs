// Stand-in for Revit's API (Autodesk.Revit.DB): what a category is (model, annotation...), its parent and material.
namespace Autodesk.Revit.DB;

public partial class Category
{
    private static readonly HashSet<BuiltInCategory> Annotations = new()
    {
        BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_TextNotes,
        BuiltInCategory.OST_WeakDims, BuiltInCategory.OST_Constraints, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids,
        BuiltInCategory.OST_Viewers, BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_SectionBox, BuiltInCategory.OST_RoomSeparationLines,
    };

    private static readonly HashSet<BuiltInCategory> Internals = new()
    {
        BuiltInCategory.OST_SketchLines, BuiltInCategory.OST_CLines, BuiltInCategory.OST_Views, BuiltInCategory.OST_Sheets,
        BuiltInCategory.OST_ProjectInformation, BuiltInCategory.OST_Materials, BuiltInCategory.OST_PipingSystem, BuiltInCategory.OST_DuctSystem,
    };

    public CategoryType CategoryType
        => Internals.Contains(BuiltInCategory) ? CategoryType.Internal : Annotations.Contains(BuiltInCategory) ? CategoryType.Annotation : CategoryType.Model;

    public bool IsTagCategory => BuiltInCategory is BuiltInCategory.OST_DoorTags or BuiltInCategory.OST_WindowTags or BuiltInCategory.OST_RoomTags;
    public bool AllowsBoundParameters => CategoryType == CategoryType.Model || BuiltInCategory == BuiltInCategory.OST_ProjectInformation;
    public bool CanAddSubcategory => CategoryType == CategoryType.Model;
    /// <summary>
    /// Parent is always null and SubCategories is always empty in this stub, whereas in Revit a
    /// category can have subcategories, and each of those reports its parent.
    /// </summary>
    public Category? Parent => null;
    public CategoryNameMap SubCategories => new();

    public Material? Material
    {
        get => Document.GetElement(Document.ProjectInformation.Get<ElementId>("catmat:" + (long)BuiltInCategory) ?? ElementId.InvalidElementId) as Material;
        set => Document.ProjectInformation.Set("catmat:" + (long)BuiltInCategory, value?.Id ?? ElementId.InvalidElementId);
    }

    /// <summary>
    /// This stub always returns null, whereas Revit returns the category's graphics style of the
    /// requested kind.
    /// </summary>
    public GraphicsStyle? GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => null;
}

public partial class CategoryNameMap : IEnumerable<Category>
{
    public int Size => 0;
    public bool IsEmpty => true;
    public IEnumerator<Category> GetEnumerator() => Enumerable.Empty<Category>().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class GraphicsStyle : Element
{
    protected GraphicsStyle() { }
    public Category? GraphicsStyleCategory => null;
    public GraphicsStyleType GraphicsStyleType => Get<GraphicsStyleType?>("StyleType") ?? GraphicsStyleType.Projection;
}
