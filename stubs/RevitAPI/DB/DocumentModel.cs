// Stand-in for Revit's API (Autodesk.Revit.DB): the document-wide parts of the model: project
// information, site and locations, phases, default types, settings, the active view, painting.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private Autodesk.Revit.Creation.Document? _create;

    public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);

    public ProjectInfo ProjectInformation => AllElements.OfType<ProjectInfo>().First();
    public SiteLocation SiteLocation => AllElements.OfType<SiteLocation>().First();

    public ProjectLocation ActiveProjectLocation
    {
        get => GetElement(ProjectInformation.Get<ElementId>("ActiveProjectLocation") ?? ElementId.InvalidElementId) as ProjectLocation
               ?? AllElements.OfType<ProjectLocation>().First();
        set => ProjectInformation.Set("ActiveProjectLocation", value.Id);
    }

    public ProjectLocationSet ProjectLocations => new(AllElements.OfType<ProjectLocation>());

    public PhaseArray Phases => new(AllElements.OfType<Phase>().OrderBy(p => p.Sequence));

    public Guid CreationGUID => Guid.TryParse(Episode, out Guid guid) ? guid : Guid.Empty;

    public Settings Settings => new(this);

    /// <summary>The view the user interface shows (the first plan when none was chosen).</summary>
    public View? ActiveView
    {
        get => GetElement(ActiveViewId) as View ?? AllElements.OfType<ViewPlan>().FirstOrDefault(v => !v.IsTemplate)
            ?? AllElements.OfType<View>().FirstOrDefault(v => !v.IsTemplate);
        internal set => ActiveViewId = value?.Id ?? ElementId.InvalidElementId;
    }

    internal ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Revit regenerates the model here; this stand-in computes derived values on read, so it checks the state only.</summary>
    public void Regenerate()
    {
        if (!IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Regenerate needs an open transaction.");
        RegenerateCurtainGrids();
        RegenerateSpatialElements();
    }

    /// <summary>
    /// Joins nothing in this stub and always returns true, while Revit's call joins elements to
    /// their neighbours where that applies.
    /// </summary>
    public bool AutoJoinElements() => true;

    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
    {
        if (ProjectInformation.Get<ElementId>("default:" + defaultTypeId) is { } set && GetElement(set) is ElementType) return set;
        Type? typeClass = defaultTypeId switch
        {
            ElementTypeGroup.WallType => typeof(WallType),
            ElementTypeGroup.FloorType => typeof(FloorType),
            ElementTypeGroup.CeilingType => typeof(CeilingType),
            ElementTypeGroup.RoofType or ElementTypeGroup.TypeRoof => typeof(RoofType),
            ElementTypeGroup.StairsType => typeof(Autodesk.Revit.DB.Architecture.StairsType),
            ElementTypeGroup.StairsRailingType => typeof(Autodesk.Revit.DB.Architecture.RailingType),
            _ => null,
        };
        return AllElements.OfType<ElementType>().Where(t => typeClass is not null && typeClass.IsInstanceOfType(t)
                   && (t is not WallType w || w.Kind == WallKind.Basic))
                   .OrderBy(t => t.Id.Value).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
    {
        if (GetElement(typeId) is not ElementType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an element type.");
        ProjectInformation.Set("default:" + defaultTypeId, typeId);
    }

    public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
    {
        if (ProjectInformation.Get<ElementId>("defaultFamily:" + familyCategoryId.Value) is { } set && GetElement(set) is FamilySymbol) return set;
        return AllElements.OfType<FamilySymbol>().Where(s => s.Family.FamilyCategoryId == familyCategoryId)
            .OrderBy(s => s.Id.Value).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public void SetDefaultFamilyTypeId(ElementId familyCategoryId, ElementId familyTypeId)
        => ProjectInformation.Set("defaultFamily:" + familyCategoryId.Value, familyTypeId);

    public bool IsDefaultFamilyTypeIdValid(ElementId familyCategoryId, ElementId familyTypeId)
        => GetElement(familyTypeId) is FamilySymbol symbol && symbol.Family.FamilyCategoryId == familyCategoryId;

    // ---- painting (one paint material per element in this stand-in) ----
    public void Paint(ElementId elementId, Face face, ElementId materialId)
    {
        if (GetElement(elementId) is not { } element) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
        if (GetElement(materialId) is not Material) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a material.");
        element.Set("PaintMaterial", materialId);
    }

    /// <summary>
    /// These also ignore the face and act on the element's single paint material, not on one face
    /// as in Revit.
    /// </summary>
    public void RemovePaint(ElementId elementId, Face face) => GetElement(elementId)?.Remove("PaintMaterial");
    public bool IsPainted(ElementId elementId, Face face) => GetElement(elementId)?.Get<ElementId>("PaintMaterial") is not null;
    public ElementId GetPaintedMaterial(ElementId elementId, Face face) => GetElement(elementId)?.Get<ElementId>("PaintMaterial") ?? ElementId.InvalidElementId;

    internal ICollection<ElementId> PaintedMaterials(ElementId elementId)
        => GetElement(elementId)?.Get<ElementId>("PaintMaterial") is { } material ? new List<ElementId> { material } : new List<ElementId>();

    public Units GetUnits() => new(ProjectInformation.Get<bool>("Imperial"));

    /// <summary>
    /// Always null in this stub, so no document ever has a central model, while Revit gives the
    /// central model's path for a workshared document.
    /// </summary>
    public ModelPath? GetWorksharingCentralModelPath() => null;

    public Family? OwnerFamily => IsFamilyDocument ? AllElements.OfType<Family>().FirstOrDefault() : null;

    public static DocumentVersion GetDocumentVersion(Document document)
        => new(document.ProjectInformation.Get<Guid?>("VersionGuid") ?? Guid.Empty, document.ProjectInformation.Get<int>("Saves"));
}

public partial class ProjectLocationSet : IEnumerable<ProjectLocation>
{
    private readonly List<ProjectLocation> _items;
    internal ProjectLocationSet(IEnumerable<ProjectLocation> items) => _items = items.ToList();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator<ProjectLocation> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class DocumentVersion
{
    internal DocumentVersion(Guid versionGuid, int numberOfSaves)
    {
        VersionGUID = versionGuid;
        NumberOfSaves = numberOfSaves;
    }

    public Guid VersionGUID { get; }
    public int NumberOfSaves { get; }
}

public partial class ModelPath
{
}

public partial class Settings
{
    private readonly Document _document;
    internal Settings(Document document) => _document = document;
    public Categories Categories => new(_document);
}

/// <summary>The categories of a document: every built-in category.</summary>
public partial class Categories : IEnumerable<Category>
{
    private readonly Document _document;
    internal Categories(Document document) => _document = document;

    public Category get_Item(BuiltInCategory category) => _document.CategoryFor(category);

    public Category? get_Item(string name)
        => this.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public int Size => Enum.GetValues<BuiltInCategory>().Count(c => c != BuiltInCategory.INVALID);
    public bool IsEmpty => false;

    public IEnumerator<Category> GetEnumerator()
        => Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Select(_document.CategoryFor).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Units
{
    private readonly bool _imperial;
    internal Units(bool imperial) => _imperial = imperial;

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
    {
        if (specTypeId == SpecTypeId.Length) return new FormatOptions(_imperial ? UnitTypeId.Feet : UnitTypeId.Millimeters);
        if (specTypeId == SpecTypeId.Area) return new FormatOptions(_imperial ? UnitTypeId.SquareFeet : UnitTypeId.SquareMeters);
        if (specTypeId == SpecTypeId.Volume) return new FormatOptions(_imperial ? UnitTypeId.CubicFeet : UnitTypeId.CubicMeters);
        if (specTypeId == SpecTypeId.Angle) return new FormatOptions(UnitTypeId.Degrees);
        return new FormatOptions(UnitTypeId.General);
    }
}

public partial class FormatOptions
{
    private readonly ForgeTypeId _unit;
    public FormatOptions(ForgeTypeId unitTypeId) => _unit = unitTypeId;
    public ForgeTypeId GetUnitTypeId() => _unit;
    public double Accuracy { get; set; } = 0.01;
    public bool UseDefault => false;
}
