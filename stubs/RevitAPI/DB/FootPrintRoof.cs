// Stand-in for Revit's API (Autodesk.Revit.DB): a roof from a footprint; each footprint edge may define a
// slope (angle) and an overhang (offset).
namespace Autodesk.Revit.DB;

public partial class FootPrintRoof : RoofBase
{
    protected FootPrintRoof() { }

    internal static FootPrintRoof Make(Document document, CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray mapping)
    {
        if (footPrint.Size < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint must be a closed loop.");
        CurveLoop loop;
        try
        {
            loop = CurveLoop.Create(footPrint.ToList());
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint curves are not contiguous.", "footPrint");
        }
        if (loop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint must be closed.", "footPrint");
        var roof = document.AddElement(new FootPrintRoof(), BuiltInCategory.OST_Roofs);
        roof.Data["TypeId"] = roofType.Id;
        roof.Data["Name"] = roofType.Name;
        roof.Data["LevelId"] = level.Id;
        roof.DeclareInstanceBasics();
        roof.DeclareParameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM, StorageType.ElementId, level.Id);
        roof.DeclareParameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
        roof.DeclareParameter(BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
        Sketch sketch = Sketch.Make(document, roof, new[] { loop }, XYZ.BasisZ, level.Elevation);
        mapping = new ModelCurveArray();
        var ids = new List<ElementId>();
        foreach (Curve curve in footPrint)
        {
            ModelCurve edge = ModelCurve.Make(document, curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, level.Elevation - curve.GetEndPoint(0).Z))), sketch.SketchPlane);
            edge.Data["OwnerId"] = roof.Id;
            edge.Data["DefinesSlope"] = false;
            edge.Data["SlopeAngle"] = 0.0;
            edge.Data["Offset"] = 0.0;
            mapping.Append(edge);
            ids.Add(edge.Id);
        }
        roof.Data["EdgeIds"] = ids.ToArray();
        return roof;
    }

    private ModelCurve Edge(ModelCurve curve)
        => (Get<ElementId[]>("EdgeIds") ?? Array.Empty<ElementId>()).Contains(curve.Id)
            ? curve
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not an edge of this roof's footprint.");

    public bool get_DefinesSlope(ModelCurve curve) => Edge(curve).Get<bool>("DefinesSlope");
    public void set_DefinesSlope(ModelCurve curve, bool value) => Edge(curve).Set("DefinesSlope", value);
    public double get_SlopeAngle(ModelCurve curve) => Edge(curve).Get<double>("SlopeAngle");
    public void set_SlopeAngle(ModelCurve curve, double value) => Edge(curve).Set("SlopeAngle", value);
    public double get_Offset(ModelCurve curve) => Edge(curve).Get<double>("Offset");
    public void set_Offset(ModelCurve curve, double value) => Edge(curve).Set("Offset", value);

    public ModelCurveArrArray GetProfiles()
    {
        var profiles = new ModelCurveArrArray();
        var edges = new ModelCurveArray();
        foreach (ElementId id in Get<ElementId[]>("EdgeIds") ?? Array.Empty<ElementId>())
            if (Document.GetElement(id) is ModelCurve edge) edges.Append(edge);
        profiles.Append(edges);
        return profiles;
    }

    internal override IEnumerable<ElementId> GetDependentIds() => Get<ElementId[]>("EdgeIds") ?? Array.Empty<ElementId>();

    /// <summary>
    /// The roof here is a flat slab on its sketch loop, with its bottom at the base level plus the
    /// level offset. Slope and overhang values set on the edges leave this geometry unchanged,
    /// whereas Revit builds sloped roof planes from the edges that define a slope.
    /// </summary>
    internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
    {
        double bottom = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + ParameterValue<double>(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
        double thickness = Math.Max(TypeThickness, 0.01);
        return Floor.SlabGeometry((Document.GetElement(SketchIdOf) as Sketch)?.Loops ?? new List<CurveLoop>(), bottom + thickness, thickness);
    }

    internal override IEnumerable<XYZ> ExtentPoints() => BuildGeometry(new Options()).OfType<Solid>().SelectMany(s => s.Vertices);
}

public partial class ModelCurveArrArray : IEnumerable<ModelCurveArray>
{
    private readonly List<ModelCurveArray> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(ModelCurveArray curves) => _items.Add(curves);
    public ModelCurveArray this[int index] => _items[index];
    public IEnumerator<ModelCurveArray> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
