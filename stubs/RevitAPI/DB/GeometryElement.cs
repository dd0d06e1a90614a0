// Stand-in for Revit's API (Autodesk.Revit.DB): the geometry of an element: its solid (from location
// and size) and, for family instances, a GeometryInstance of its symbol's geometry.
namespace Autodesk.Revit.DB;

public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) => _objects = objects.ToList();

    internal static GeometryElement? Of(Element element, Options options)
    {
        List<GeometryObject> objects = element.BuildGeometry(options).ToList();
        return objects.Count == 0 ? null : new GeometryElement(objects);
    }

    /// <summary>
    /// Only solids, curves, instances and meshes are moved here, and any other geometry object is
    /// passed through untransformed, whereas Revit transforms every object in the element.
    /// </summary>
    public GeometryElement GetTransformed(Transform transform)
        => new(_objects.Select(o => o switch
        {
            Solid solid => solid.TransformedBy(transform),
            Curve curve => curve.CreateTransformed(transform),
            GeometryInstance instance => instance.TransformedBy(transform),
            Mesh mesh => mesh.TransformedBy(transform),
            _ => o,
        }));

    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbolGeometry;

    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
    {
        _symbolGeometry = symbolGeometry;
        Transform = transform;
    }

    public Transform Transform { get; }
    internal ElementId? DefinitionTypeId { get; init; }
    public GeometryElement GetSymbolGeometry() => _symbolGeometry;
    public GeometryElement GetSymbolGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform);
    public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
    public GeometryElement GetInstanceGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform.Multiply(Transform));
    internal GeometryInstance TransformedBy(Transform transform) => new(_symbolGeometry, transform.Multiply(Transform)) { DefinitionTypeId = DefinitionTypeId };
}
