// Stand-in for Revit's API (Autodesk.Revit.DB): the members every element has (type, pinning, group,
// level, owner view, location, phases, dependents, extents).
namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>The class of the types this element can take (null: it takes none).</summary>
    internal virtual Type? TypeClass => null;

    public ElementId GetTypeId() => Get<ElementId>("TypeId") ?? ElementId.InvalidElementId;

    public bool CanHaveTypeAssigned() => TypeClass is not null;

    public bool IsValidType(ElementId typeId)
        => TypeClass is { } typeClass && Document.GetElement(typeId) is { } type && typeClass.IsInstanceOfType(type) && TypeFits((ElementType)type);

    /// <summary>Whether a type of the right class also fits this element (same category or family kind).</summary>
    internal virtual bool TypeFits(ElementType type)
        => Get<long?>("Category") is not { } category || type.Get<long?>("Category") is not { } typeCategory || category == typeCategory;

    public ICollection<ElementId> GetValidTypes()
        => Document.AllElements.OfType<ElementType>().Where(t => IsValidType(t.Id)).Select(t => t.Id).ToList();

    public ElementId ChangeTypeId(ElementId typeId)
    {
        if (!IsValidType(typeId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.");
        Set("TypeId", typeId);
        OnTypeChanged();
        return Id;
    }

    internal virtual void OnTypeChanged() { }

    internal void SetTypeIdOnCreate(ElementId typeId)
    {
        Set("TypeId", typeId);
        if (Get<long?>("Category") is null && Document.GetElement(typeId)?.Get<long?>("Category") is { } category) Set("Category", category);
    }

    public bool Pinned
    {
        get => Get<bool>("Pinned");
        set => Set("Pinned", value);
    }

    public ElementId GroupId => Get<ElementId>("GroupId") ?? ElementId.InvalidElementId;
    public virtual ElementId LevelId => Get<ElementId>("LevelId") ?? ElementId.InvalidElementId;
    public ElementId OwnerViewId => Get<ElementId>("OwnerViewId") ?? ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    // An element not changed since it was made still has a version, the first one, fixed by its identity.
    public Guid VersionGuid => Get<Guid?>("VersionGuid")
        ?? new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(UniqueId + "#version")));
    /// <summary>
    /// This stub gives workset 0 for every element, whatever it is; Revit gives the workset the
    /// element actually belongs to.
    /// </summary>
    public WorksetId WorksetId => new(0);
    /// <summary>
    /// This stub always gives null; Revit gives the design option the element belongs to, and null
    /// only for elements in the main model.
    /// </summary>
    public DesignOption? DesignOption => null;

    public virtual Location? Location
        => Data.ContainsKey(LocationCurve.CurveKey) ? new LocationCurve(this)
            : Data.ContainsKey(LocationPoint.PointKey) ? new LocationPoint(this)
            : new Location(this);

    internal void SetLocationCurve(Curve curve)
    {
        Set(LocationCurve.CurveKey, curve.Clone());
        OnLocationChanged();
    }

    internal virtual void OnLocationChanged() { }

    // ---- phases ----
    public bool HasPhases() => FindSlot(ParameterSlot.KeyOf(BuiltInParameter.PHASE_CREATED)) is not null;
    public bool ArePhasesModifiable() => HasPhases();
    public ElementId CreatedPhaseId
    {
        get => ParameterValue<ElementId>(BuiltInParameter.PHASE_CREATED) ?? ElementId.InvalidElementId;
        set => SetParameterValue(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, value);
    }
    public ElementId DemolishedPhaseId
    {
        get => ParameterValue<ElementId>(BuiltInParameter.PHASE_DEMOLISHED) ?? ElementId.InvalidElementId;
        set => SetParameterValue(BuiltInParameter.PHASE_DEMOLISHED, StorageType.ElementId, value);
    }

    public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
    {
        if (!HasPhases()) return ElementOnPhaseStatus.NotApplicable;
        List<ElementId> order = Document.Phases.Cast<Phase>().Select(p => p.Id).ToList();
        int at = order.IndexOf(phaseId);
        int created = order.IndexOf(CreatedPhaseId);
        int demolished = order.IndexOf(DemolishedPhaseId);
        if (at < 0) return ElementOnPhaseStatus.None;
        if (created > at) return ElementOnPhaseStatus.Future;
        if (demolished >= 0 && demolished < at) return ElementOnPhaseStatus.Past;
        if (demolished == at) return ElementOnPhaseStatus.Demolished;
        return created == at ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
    }

    // ---- dependents ----
    /// <summary>This element and every element deleted with it, the view-owned ones included.</summary>
    public IList<ElementId> GetDependentElements(ElementFilter? filter)
    {
        var found = new List<ElementId>();
        var queue = new Queue<Element>();
        queue.Enqueue(this);
        while (queue.Count > 0)
        {
            Element current = queue.Dequeue();
            if (found.Contains(current.Id)) continue;
            found.Add(current.Id);
            foreach (ElementId id in current.GetDependentIds())
                if (Document.GetElement(id) is { } dependent) queue.Enqueue(dependent);
            // What is placed on it as a view (a sheet's titleblock and viewports, a view's tags) goes with it too.
            foreach (Element other in Document.AllElements.Where(e => e.DependsOn(current.Id) || e.OwnerViewId == current.Id)) queue.Enqueue(other);
        }
        return filter is null ? found : found.Where(id => filter.PassesFilter(Document, id)).ToList();
    }

    // ---- visibility ----
    public bool IsHidden(View view) => view.HiddenElementIds.Contains(Id);
    public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);
    /// <summary>
    /// This stub always answers false; Revit answers true for an element that monitors an element
    /// in a linked model.
    /// </summary>
    public bool IsMonitoringLinkElement() => false;

    // ---- extents ----
    /// <summary>Points that bound the element's shape (from its location and size); empty when it has none.</summary>
    internal virtual IEnumerable<XYZ> ExtentPoints()
    {
        if (Get<Curve>(LocationCurve.CurveKey) is { IsBound: true } curve)
        {
            double height = Get<double>("Height");
            foreach (XYZ p in curve.Tessellate())
            {
                yield return p;
                if (height > 0) yield return p + XYZ.BasisZ * height;
            }
        }
        else if (Get<XYZ>(LocationPoint.PointKey) is { } point)
        {
            yield return point;
        }
    }

    /// <summary>
    /// This stub ignores the view and boxes only the location curve or point, raised by any
    /// "Height"; Revit can give a view-specific box, or null for an element not shown in that view.
    /// </summary>
    public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBoxXYZ.Around(ExtentPoints());

    public GeometryElement? get_Geometry(Options options) => GeometryElement.Of(this, options);

    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
    {
        if (returnPaintMaterials) return Document.PaintedMaterials(Id);
        var ids = new HashSet<ElementId>();
        foreach (ParameterSlot slot in ParameterSlots)
            if (slot.Value is ElementId id && Document.GetElement(id) is Material) ids.Add(id);
        if (Document.GetElement(GetTypeId()) is HostObjAttributes hostType && hostType.GetCompoundStructure() is { } structure)
            foreach (CompoundStructureLayer layer in structure.GetLayers())
                if (layer.MaterialId != ElementId.InvalidElementId) ids.Add(layer.MaterialId);
        return ids.ToList();
    }
}

public partial class Element
{
    /// <summary>The element's geometry: by default a box around its extent points, when it has a volume.</summary>
    internal virtual IEnumerable<GeometryObject> BuildGeometry(Options options)
    {
        // This stub's geometry is just one axis-aligned box, or nothing when the box is flat in
        // any axis; Revit gives the element's real solids, faces and curves.
        if (get_BoundingBox(null) is { } box && box.Max.X - box.Min.X > 1e-9 && box.Max.Y - box.Min.Y > 1e-9 && box.Max.Z - box.Min.Z > 1e-9)
            yield return Solid.Box(box.Min, box.Max);
    }
}
