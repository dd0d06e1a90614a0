// Stand-in for Revit's API (Autodesk.Revit.DB): the sketch (profile loops on a plane) of a sketch-based element.
namespace Autodesk.Revit.DB;

public partial class Sketch : Element
{
    protected Sketch() { }

    internal static Sketch Make(Document document, Element owner, IEnumerable<CurveLoop> loops, XYZ normal, double elevation)
    {
        var sketch = document.AddElement(new Sketch());
        sketch.Data["Name"] = "Sketch";
        sketch.Data["OwnerId"] = owner.Id;
        SketchPlane plane = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(normal, new XYZ(0, 0, elevation)));
        plane.Data["OwnerId"] = sketch.Id;
        sketch.Data["SketchPlaneId"] = plane.Id;
        sketch.SetLoops(loops);
        return sketch;
    }

    internal void SetLoops(IEnumerable<CurveLoop> loops)
        => Set("Loops", loops.Select(l => new LoopValue(l.Select(c => c.Clone()).ToArray())).ToArray());

    internal IList<CurveLoop> Loops
        => (Get<LoopValue[]>("Loops") ?? Array.Empty<LoopValue>()).Select(l => CurveLoop.Create(l.Curves.Select(c => c.Clone()).ToList())).ToList();

    public ElementId OwnerId => Get<ElementId>("OwnerId") ?? ElementId.InvalidElementId;

    public CurveArrArray Profile
    {
        get
        {
            var profile = new CurveArrArray();
            // While the sketch is edited, its curves are its sketch lines' (each referring to its line), in the order Start drew them.
            using var lines = Document.AllElements.OfType<ModelCurve>().Where(c => c.Get<ElementId>("SketchId") == Id).OrderBy(c => c.Id.Value).GetEnumerator();
            foreach (CurveLoop loop in Loops)
            {
                var array = new CurveArray();
                foreach (Curve curve in loop) array.Append(lines.MoveNext() ? lines.Current.GeometryCurve : curve);
                profile.Append(array);
            }
            return profile;
        }
    }

    public SketchPlane SketchPlane => (SketchPlane)Document.GetElement(Get<ElementId>("SketchPlaneId")!)!;

    /// <summary>The sketch's own elements: its plane, and its sketch lines while it is being edited.</summary>
    public IList<ElementId> GetAllElements()
        => new List<ElementId> { Get<ElementId>("SketchPlaneId")! }
            .Concat(Document.AllElements.OfType<ModelCurve>().Where(c => c.Get<ElementId>("SketchId") == Id).Select(c => c.Id)).ToList();

    internal override bool DependsOn(ElementId id) => id == OwnerId;
}

/// <summary>A loop of curves kept in element state.</summary>
internal sealed record LoopValue(Curve[] Curves) : IStoredValue
{
    public void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        foreach (Curve curve in Curves) DocumentFile.WriteValue(writer, curve);
        writer.WriteEndArray();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new LoopValue(json.EnumerateArray().Select(c => (Curve)DocumentFile.ReadValue(c)!).ToArray());
}
