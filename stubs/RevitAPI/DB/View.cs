// Stand-in for Revit's API (Autodesk.Revit.DB): a view of the model (orientation, scale, crop box,
// template, hidden elements and categories, graphic overrides).
namespace Autodesk.Revit.DB;

public partial class View : Element
{
    protected View() { }

    internal static T Make<T>(Document document, ElementId viewFamilyTypeId, ViewType viewType, string name) where T : View
    {
        var view = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
        document.AddElement(view, BuiltInCategory.OST_Views);
        view.Data["TypeId"] = viewFamilyTypeId;
        view.Data["ViewType"] = viewType;
        view.Data["Name"] = UniqueName(document, name);
        view.Data["Scale"] = 100;
        view.DeclareParameter(BuiltInParameter.VIEW_SCALE, StorageType.Integer, 100);
        view.DeclareParameter(BuiltInParameter.VIEW_PHASE, StorageType.ElementId,
            document.AllElements.OfType<Phase>().OrderBy(p => p.Sequence).LastOrDefault()?.Id ?? ElementId.InvalidElementId);
        view.DeclareParameter(BuiltInParameter.VIEW_PHASE_FILTER, StorageType.ElementId, ElementId.InvalidElementId);
        return view;
    }

    internal static string UniqueName(Document document, string name)
    {
        string candidate = name;
        for (int i = 1; document.AllElements.OfType<View>().Any(v => v.Name == candidate); i++) candidate = $"{name} ({i})";
        return candidate;
    }

    internal override Type? TypeClass => typeof(ViewFamilyType);

    public override string Name
    {
        get => base.Name;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("A view name cannot be empty.");
            if (Document.AllElements.OfType<View>().Any(v => !ReferenceEquals(v, this) && v.ViewType == ViewType && v.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The view name '{value}' is already in use.");
            base.Name = value;
        }
    }

    public ViewType ViewType => Get<ViewType?>("ViewType") ?? ViewType.Undefined;
    public bool IsTemplate => Get<bool>("IsTemplate");
    public string Title => $"{ViewType}: {Name}";

    public int Scale
    {
        get => Get<int?>("Scale") ?? 100;
        set
        {
            if (value is < 1 or > 24000) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(value), "A view scale is 1 to 24000.");
            Set("Scale", value);
            SetParameterValue(BuiltInParameter.VIEW_SCALE, StorageType.Integer, value);
        }
    }

    public ViewDetailLevel DetailLevel { get => Get<ViewDetailLevel?>("DetailLevel") ?? ViewDetailLevel.Medium; set => Set("DetailLevel", value); }
    public DisplayStyle DisplayStyle { get => Get<DisplayStyle?>("DisplayStyle") ?? DisplayStyle.HLR; set => Set("DisplayStyle", value); }

    public ElementId ViewTemplateId
    {
        get => Get<ElementId>("ViewTemplateId") ?? ElementId.InvalidElementId;
        set
        {
            // Only checks that the id is a template. In Revit, the template must also suit this
            // view's type. Assigning it makes the view take the template's controlled settings.
            // Here the id is just stored, and Scale, DetailLevel and the other getters still read
            // this view's own values.
            if (value != ElementId.InvalidElementId && Document.GetElement(value) is not View { IsTemplate: true })
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view template.");
            Set("ViewTemplateId", value);
        }
    }

    public virtual XYZ ViewDirection => Get<XYZ>("ViewDirection") ?? XYZ.BasisZ;
    public virtual XYZ UpDirection => Get<XYZ>("UpDirection") ?? XYZ.BasisY;
    public virtual XYZ RightDirection => Get<XYZ>("RightDirection") ?? XYZ.BasisX;
    public XYZ Origin => Get<XYZ>("Origin") ?? XYZ.Zero;

    public Level? GenLevel => Document.GetElement(Get<ElementId>("GenLevel") ?? ElementId.InvalidElementId) as Level;
    public SketchPlane? SketchPlane
    {
        get => Document.GetElement(Get<ElementId>("SketchPlaneId") ?? ElementId.InvalidElementId) as SketchPlane;
        set => Set("SketchPlaneId", value?.Id ?? ElementId.InvalidElementId);
    }

    public BoundingBoxXYZ CropBox
    {
        get => Get<BoxValue>("CropBox")?.ToBox() ?? new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        set => Set("CropBox", BoxValue.Of(value));
    }

    public bool CropBoxActive { get => Get<bool>("CropBoxActive"); set => Set("CropBoxActive", value); }
    public bool CropBoxVisible { get => Get<bool>("CropBoxVisible"); set => Set("CropBoxVisible", value); }

    public bool CanBePrinted => !IsTemplate && ViewType is not (ViewType.SystemBrowser or ViewType.ProjectBrowser or ViewType.Internal);
    public bool AreGraphicsOverridesAllowed() => ViewType is not (ViewType.Schedule or ViewType.SystemBrowser or ViewType.ProjectBrowser);

    // ---- hiding ----
    internal HashSet<ElementId> HiddenElementIds => (Get<ElementId[]>("HiddenElements") ?? Array.Empty<ElementId>()).ToHashSet();

    public void HideElements(ICollection<ElementId> elementIds)
        => Set("HiddenElements", HiddenElementIds.Union(elementIds).ToArray());

    public void UnhideElements(ICollection<ElementId> elementIds)
        => Set("HiddenElements", HiddenElementIds.Except(elementIds).ToArray());

    private HashSet<long> HiddenCategories => (Get<long[]>("HiddenCategories") ?? Array.Empty<long>()).ToHashSet();

    public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId.Value);

    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        HashSet<long> hidden = HiddenCategories;
        if (hide) hidden.Add(categoryId.Value); else hidden.Remove(categoryId.Value);
        Set("HiddenCategories", hidden.ToArray());
    }

    /// <summary>
    /// The answer is always true here, whatever the category. In Revit, the answer is false for
    /// categories that a view cannot hide.
    /// </summary>
    public bool CanCategoryBeHidden(ElementId categoryId) => true;
    /// <summary>
    /// The answer depends only on this view's type and not on the category. Revit also weighs the
    /// category itself.
    /// </summary>
    public bool IsCategoryOverridable(ElementId categoryId) => AreGraphicsOverridesAllowed();
    public bool AreModelCategoriesHidden { get => Get<bool>("ModelCategoriesHidden"); set => Set("ModelCategoriesHidden", value); }
    public bool AreAnnotationCategoriesHidden { get => Get<bool>("AnnotationCategoriesHidden"); set => Set("AnnotationCategoriesHidden", value); }
    public bool AreAnalyticalModelCategoriesHidden { get => Get<bool>("AnalyticalCategoriesHidden"); set => Set("AnalyticalCategoriesHidden", value); }
    public bool AreImportCategoriesHidden { get => Get<bool>("ImportCategoriesHidden"); set => Set("ImportCategoriesHidden", value); }
    public bool ArePointCloudsHidden { get => Get<bool>("PointCloudsHidden"); set => Set("PointCloudsHidden", value); }

    // ---- graphic overrides ----
    public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        => Get<OverrideGraphicSettings>("ov:e:" + elementId.Value)?.Copy() ?? new OverrideGraphicSettings();

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        => Set("ov:e:" + elementId.Value, overrideGraphicSettings.Copy());

    public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId)
        => Get<OverrideGraphicSettings>("ov:c:" + categoryId.Value)?.Copy() ?? new OverrideGraphicSettings();

    public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        => Set("ov:c:" + categoryId.Value, overrideGraphicSettings.Copy());

    // ---- filters (none are defined in this stand-in's documents unless added) ----
    public ICollection<ElementId> GetFilters() => (Get<ElementId[]>("Filters") ?? Array.Empty<ElementId>()).ToList();
    public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) => Get<OverrideGraphicSettings>("ov:f:" + filterElementId.Value)?.Copy() ?? new OverrideGraphicSettings();
    public bool GetFilterVisibility(ElementId filterElementId) => !Get<bool>("fh:" + filterElementId.Value);
    public bool GetIsFilterEnabled(ElementId filterElementId) => !Get<bool>("fd:" + filterElementId.Value);

    // ---- templates ----
    public ICollection<ElementId> GetTemplateParameterIds() => ParameterSlots.Where(s => s.BuiltIn != BuiltInParameter.INVALID).Select(s => new ElementId(s.BuiltIn)).ToList();
    public ICollection<ElementId> GetNonControlledTemplateParameterIds() => (Get<ElementId[]>("NonControlled") ?? Array.Empty<ElementId>()).ToList();

    public void ApplyViewTemplateParameters(View otherView)
    {
        if (!otherView.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a template.");
        HashSet<ElementId> free = otherView.GetNonControlledTemplateParameterIds().ToHashSet();
        foreach (ParameterSlot slot in otherView.ParameterSlots.Where(s => s.BuiltIn != BuiltInParameter.INVALID && !free.Contains(new ElementId(s.BuiltIn))))
            SetParameterValue(slot.BuiltIn, slot.StorageType, slot.Value);
        // Scale, detail level, the graphic overrides and the hidden categories are copied even
        // when the template lists them as non-controlled. Revit applies only the parameters that
        // the template controls.
        Scale = otherView.Scale;
        DetailLevel = otherView.DetailLevel;
        foreach (var (key, value) in otherView.Data.Where(p => p.Key.StartsWith("ov:", StringComparison.Ordinal) || p.Key == "HiddenCategories").ToList())
            Set(key, value);
    }

    public ViewCropRegionShapeManager GetCropRegionShapeManager() => new(this);

    internal override bool DependsOn(ElementId id) => false;
}

public partial class ViewCropRegionShapeManager
{
    private readonly View _view;
    internal ViewCropRegionShapeManager(View view) => _view = view;
    public bool ShapeSet => _view.Get<bool>("CropShapeSet");
    public bool CanHaveShape => true;

    public IList<CurveLoop> GetCropShape()
    {
        BoundingBoxXYZ box = _view.CropBox;
        XYZ a = box.Transform.OfPoint(box.Min), c = box.Transform.OfPoint(new XYZ(box.Max.X, box.Max.Y, box.Min.Z));
        XYZ b = box.Transform.OfPoint(new XYZ(box.Max.X, box.Min.Y, box.Min.Z)), d = box.Transform.OfPoint(new XYZ(box.Min.X, box.Max.Y, box.Min.Z));
        return new List<CurveLoop> { CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) }) };
    }
}

/// <summary>A bounding box kept in element state.</summary>
internal sealed record BoxValue(XYZ Min, XYZ Max, XYZ Origin, XYZ X, XYZ Y, XYZ Z, bool Enabled) : IStoredValue
{
    internal static BoxValue Of(BoundingBoxXYZ box)
        => new(box.Min, box.Max, box.Transform.Origin, box.Transform.BasisX, box.Transform.BasisY, box.Transform.BasisZ, box.Enabled);

    internal BoundingBoxXYZ ToBox()
    {
        var transform = Transform.Identity;
        transform.Origin = Origin;
        transform.BasisX = X;
        transform.BasisY = Y;
        transform.BasisZ = Z;
        return new BoundingBoxXYZ { Min = Min, Max = Max, Transform = transform, Enabled = Enabled };
    }

    public void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        foreach (XYZ p in new[] { Min, Max, Origin, X, Y, Z })
        {
            writer.WriteNumberValue(p.X);
            writer.WriteNumberValue(p.Y);
            writer.WriteNumberValue(p.Z);
        }
        writer.WriteBooleanValue(Enabled);
        writer.WriteEndArray();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
    {
        XYZ P(int i) => new(json[i * 3].GetDouble(), json[i * 3 + 1].GetDouble(), json[i * 3 + 2].GetDouble());
        return new BoxValue(P(0), P(1), P(2), P(3), P(4), P(5), json[18].GetBoolean());
    }
}
