// Stand-in for Revit's API (Autodesk.Revit.DB): an element of directly given geometry (meshes, solids,
// or instances of a library definition), with the application's id and data.
namespace Autodesk.Revit.DB;

public partial class DirectShape : Element
{
    protected DirectShape() { }

    internal override Type? TypeClass => typeof(DirectShapeType);

    public static DirectShape CreateElement(Document document, ElementId categoryId)
    {
        if (!Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not one a direct shape can have.");
        var shape = document.AddElement(new DirectShape(), (BuiltInCategory)categoryId.Value);
        shape.Data["Name"] = string.Empty;
        HostObject.DeclareModelInstanceBasics(shape);
        return shape;
    }

    public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
    {
        if (document.GetElement(typeId) is not DirectShapeType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a direct shape type.");
        DirectShape shape = CreateElement(document, categoryId);
        shape.Data["TypeId"] = type.Id;
        shape.Data["Name"] = type.Name;
        shape.SetShape(CreateGeometryInstance(document, definitionId, transform));
        return shape;
    }

    /// <summary>An instance of a definition in the document's direct shape library.</summary>
    public static IList<GeometryObject> CreateGeometryInstance(Document document, string definitionId, Transform transform)
    {
        DirectShapeType type = DirectShapeLibrary.GetDirectShapeLibrary(document).FindDefinitionType(definitionId)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The library has no definition '{definitionId}'.");
        return new List<GeometryObject> { new GeometryInstance(new GeometryElement(type.Shape), transform) { DefinitionTypeId = type.Id } };
    }

    public string ApplicationId { get => Get<string>("ApplicationId") ?? string.Empty; set => Set("ApplicationId", value); }
    public string ApplicationDataId { get => Get<string>("ApplicationDataId") ?? string.Empty; set => Set("ApplicationDataId", value); }

    /// <summary>
    /// Meshes and solids are taken here without any check of their geometry, whereas Revit
    /// validates the shape and throws an ArgumentException for geometry a direct shape cannot hold.
    /// </summary>
    public void SetShape(IList<GeometryObject> shape) => Set("Shape", ShapeValue.Of(shape));
    public void AppendShape(IList<GeometryObject> shape) => Set("Shape", ShapeValue.Of(Shape.Concat(shape).ToList()));

    public void SetTypeId(ElementId typeId)
    {
        if (Document.GetElement(typeId) is not DirectShapeType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a direct shape type.");
        Set("TypeId", typeId);
    }

    /// <summary>
    /// Any value defined in BuiltInCategory passes and the document argument is ignored, whereas
    /// Revit accepts only categories a direct shape may take, so an id that passes here can be
    /// refused there.
    /// </summary>
    public static bool IsValidCategoryId(ElementId categoryId, Document document) => Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value);

    internal IList<GeometryObject> Shape => Get<ShapeValue>("Shape")?.Resolve(Document) ?? new List<GeometryObject>();

    internal override IEnumerable<GeometryObject> BuildGeometry(Options options) => Shape;

    internal override IEnumerable<XYZ> ExtentPoints() => ShapeValue.Points(Shape);
}

public partial class DirectShapeType : ElementType
{
    protected DirectShapeType() { }

    public static DirectShapeType Create(Document document, string name, ElementId categoryId)
    {
        // Nothing checks the category here, and any value is cast through unchecked, whereas
        // Revit's Create throws for a category a direct shape type cannot have.
        return Make<DirectShapeType>(document, "DirectShape", name, (BuiltInCategory)categoryId.Value);
    }

    public void SetShape(IList<GeometryObject> shape) => Set("Shape", ShapeValue.Of(shape));
    internal IList<GeometryObject> Shape => Get<ShapeValue>("Shape")?.Resolve(Document) ?? new List<GeometryObject>();
}

public partial class DirectShapeLibrary
{
    private readonly Document _document;
    private DirectShapeLibrary(Document document) => _document = document;

    public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => new(document);

    public void AddDefinitionType(string id, ElementId typeId)
    {
        if (_document.GetElement(typeId) is not DirectShapeType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a direct shape type.");
        type.Set("LibraryId", id);
    }

    public bool Contains(string id) => FindDefinitionType(id) is not null;
    public ElementId FindDefinitionTypeId(string id) => FindDefinitionType(id)?.Id ?? ElementId.InvalidElementId;

    internal DirectShapeType? FindDefinitionType(string id)
        => _document.AllElements.OfType<DirectShapeType>().FirstOrDefault(t => t.Get<string>("LibraryId") == id);
}

/// <summary>A direct shape's geometry kept in element state: meshes, solids and definition instances.</summary>
internal sealed record ShapeValue(object[] Items) : IStoredValue
{
    internal static ShapeValue Of(IList<GeometryObject> shape)
        => new(shape.Select(g => g switch
        {
            Mesh or Solid => (object)g,
            GeometryInstance { DefinitionTypeId: { } typeId } instance => new DefinitionRef(typeId, BoxValue.Of(new BoundingBoxXYZ { Transform = instance.Transform })),
            GeometryInstance instance => instance.GetInstanceGeometry().OfType<GeometryObject>().FirstOrDefault() ?? (object)new Solid(Array.Empty<IReadOnlyList<XYZ>>()),
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException($"A direct shape cannot hold a {g.GetType().Name}."),
        }).ToArray());

    internal IList<GeometryObject> Resolve(Document document)
        => Items.Select(item => item switch
        {
            DefinitionRef r when document.GetElement(r.TypeId) is DirectShapeType type
                => (GeometryObject)new GeometryInstance(new GeometryElement(type.Shape), r.Placement.ToBox().Transform) { DefinitionTypeId = r.TypeId },
            GeometryObject g => g,
            _ => null,
        }).OfType<GeometryObject>().ToList();

    internal static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> shape)
    {
        foreach (GeometryObject g in shape)
        {
            switch (g)
            {
                case Mesh mesh: foreach (XYZ p in mesh.Vertices) yield return p; break;
                case Solid solid: foreach (XYZ p in solid.Vertices) yield return p; break;
                case GeometryInstance instance: foreach (XYZ p in Points(instance.GetInstanceGeometry())) yield return p; break;
            }
        }
    }

    public void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        foreach (object item in Items) DocumentFile.WriteValue(writer, item);
        writer.WriteEndArray();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new ShapeValue(json.EnumerateArray().Select(e => DocumentFile.ReadValue(e)!).ToArray());
}

internal sealed record DefinitionRef(ElementId TypeId, BoxValue Placement) : IStoredValue
{
    public void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("type", TypeId.Value);
        writer.WritePropertyName("placement");
        Placement.WriteStored(writer);
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new DefinitionRef(new ElementId(json.GetProperty("type").GetInt64()), (BoxValue)BoxValue.ReadStored(json.GetProperty("placement")));
}
