// Stand-in for Revit's API (Autodesk.Revit.DB): a floor from a sketch of curve loops on a level.
namespace Autodesk.Revit.DB;

public partial class Floor : HostObject
{
    protected Floor() { }

    internal override Type? TypeClass => typeof(FloorType);

    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        => Create(document, profile, floorTypeId, levelId, false, null, 0.0);

    /// <summary>
    /// The slopeArrow and slope arguments are ignored here, so the floor always stays flat, whereas
    /// Revit slopes the floor along the given arrow by the given slope.
    /// </summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line? slopeArrow, double slope)
    {
        if (document.GetElement(floorTypeId) is not FloorType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a floor type.");
        if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        CheckProfile(profile);
        var floor = document.AddElement(new Floor(), BuiltInCategory.OST_Floors);
        floor.Data["TypeId"] = type.Id;
        floor.Data["Name"] = type.Name;
        floor.Data["LevelId"] = levelId;
        floor.DeclareInstanceBasics();
        floor.DeclareParameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, levelId);
        floor.DeclareParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
        floor.DeclareParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, StorageType.Integer, isStructural ? 1 : 0);
        Sketch.Make(document, floor, profile, XYZ.BasisZ, level.Elevation);
        return floor;
    }

    internal static void CheckProfile(IList<CurveLoop> profile)
    {
        if (profile is null || profile.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no loops.");
        foreach (CurveLoop loop in profile)
        {
            if (loop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("Each profile loop must be closed.");
            if (!loop.HasPlane() || Math.Abs(loop.GetPlane().Normal.Z) < 1 - 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Each profile loop must be horizontal.");
        }
    }

    public FloorType FloorType
    {
        get => (FloorType)Document.GetElement(GetTypeId())!;
        set => ChangeTypeId(value.Id);
    }

    public ElementId SketchId => SketchIdOf;
    public SlabShapeEditor? GetSlabShapeEditor() => new(this);
    public override ElementId LevelId => ParameterValue<ElementId>(BuiltInParameter.LEVEL_PARAM) ?? ElementId.InvalidElementId;

    internal double TopElevation
        => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0) + ParameterValue<double>(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);

    internal IList<CurveLoop> ProfileLoops => (Document.GetElement(SketchId) as Sketch)?.Loops ?? new List<CurveLoop>();

    internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        => SlabGeometry(ProfileLoops, TopElevation, TypeThickness);

    internal static IEnumerable<GeometryObject> SlabGeometry(IList<CurveLoop> loops, double top, double thickness)
    {
        if (loops.Count == 0 || thickness <= 0) yield break;
        // The outer loop (largest) gives the slab; openings are not cut in this stand-in's geometry.
        CurveLoop outer = loops.OrderByDescending(l => l.Area()).First();
        List<XYZ> points = outer.SamplePoints().Select(p => new XYZ(p.X, p.Y, top - thickness)).ToList();
        yield return Solid.Extrusion(points, XYZ.BasisZ * thickness);
    }

    internal override IEnumerable<XYZ> ExtentPoints()
        => BuildGeometry(new Options()).OfType<Solid>().SelectMany(s => s.Vertices);
}

public partial class SlabShapeEditor
{
    private readonly Element _host;
    internal SlabShapeEditor(Element host) => _host = host;
    public bool IsEnabled => _host.Get<bool>("ShapeEdited");
    public bool IsValidObject => _host.IsValidObject;
    public void Enable() => _host.Set("ShapeEdited", true);
    public void ResetSlabShape() => _host.Set("ShapeEdited", false);
}
