// Stand-in for Revit's API (Autodesk.Revit.DB): a toposolid from a sketch, and its sub-divisions.
namespace Autodesk.Revit.DB;

public partial class Toposolid : HostObject
{
    protected Toposolid() { }

    internal override Type? TypeClass => typeof(ToposolidType);

    public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId topoTypeId, ElementId levelId)
    {
        if (document.GetElement(topoTypeId) is not HostObjAttributes type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a toposolid type.");
        if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        Floor.CheckProfile(profileLoops);
        var topo = document.AddElement(new Toposolid(), BuiltInCategory.OST_Toposolid);
        topo.Data["TypeId"] = type.Id;
        topo.Data["Name"] = type.Name;
        topo.Data["LevelId"] = levelId;
        topo.DeclareInstanceBasics();
        topo.DeclareParameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, levelId);
        topo.DeclareParameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
        Sketch.Make(document, topo, profileLoops, XYZ.BasisZ, level.Elevation);
        return topo;
    }

    public Toposolid CreateSubDivision(Document document, IList<CurveLoop> profileLoops)
    {
        Toposolid sub = Create(document, profileLoops, GetTypeId(), LevelId);
        sub.Set("HostTopoId", Id);
        return sub;
    }

    public ElementId HostTopoId => Get<ElementId>("HostTopoId") ?? ElementId.InvalidElementId;
    public ICollection<ElementId> GetSubDivisionIds() => Document.AllElements.OfType<Toposolid>().Where(t => t.HostTopoId == Id).Select(t => t.Id).ToList();
    public ElementId SketchId => SketchIdOf;
    public SlabShapeEditor GetSlabShapeEditor() => new(this);
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || id == HostTopoId;

    internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        => Floor.SlabGeometry((Document.GetElement(SketchId) as Sketch)?.Loops ?? new List<CurveLoop>(),
            ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + ParameterValue<double>(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM),
            Math.Max(TypeThickness, 0.01));

    internal override IEnumerable<XYZ> ExtentPoints() => BuildGeometry(new Options()).OfType<Solid>().SelectMany(s => s.Vertices);
}

public partial class ToposolidType : HostObjAttributes
{
    protected ToposolidType() { }
}
