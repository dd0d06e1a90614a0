// Stand-in for Revit's API (Autodesk.Revit.DB): builds meshes (or solids) from triangle and polygon faces.
namespace Autodesk.Revit.DB;

public partial class TessellatedShapeBuilder : IDisposable
{
    private readonly List<List<TessellatedFace>> _sets = new();
    private List<TessellatedFace>? _open;
    private TessellatedShapeBuilderResult? _result;

    public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
    public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
    public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

    public void OpenConnectedFaceSet(bool isSolid)
    {
        if (_open is not null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is already open.");
        // isSolid is ignored. Revit uses it to try to close the set into a solid.
        _open = new List<TessellatedFace>();
    }

    public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face)
        => face.Loops.Count > 0 && face.Loops.All(l => l.Distinct(new PointComparer()).Count() >= 3);

    public void AddFace(TessellatedFace face)
    {
        if (_open is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
        _open.Add(face);
    }

    public void CloseConnectedFaceSet()
    {
        if (_open is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
        _sets.Add(_open);
        _open = null;
    }

    public void CancelConnectedFaceSet() => _open = null;

    public void Build()
    {
        if (_open is not null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is still open.");
        // Each non-empty face set becomes one Mesh, whatever Target and Fallback say, so Outcome
        // is never Solid or SolidOrShell. Revit builds solids when it can.
        var objects = new List<GeometryObject>();
        foreach (List<TessellatedFace> set in _sets.Where(s => s.Count > 0))
        {
            var vertices = new List<XYZ>();
            var triangles = new List<(int, int, int)>();
            foreach (TessellatedFace face in set)
            {
                // Only a face's first loop is fan-triangulated, so holes are dropped. Revit
                // handles inner loops.
                foreach (IList<XYZ> loop in face.Loops.Take(1))
                {
                    int start = vertices.Count;
                    vertices.AddRange(loop);
                    for (int i = 1; i + 1 < loop.Count; i++) triangles.Add((start, start + i, start + i + 1));
                }
            }
            objects.Add(new Mesh(vertices, triangles, set[0].MaterialId));
        }
        _result = new TessellatedShapeBuilderResult(objects, _sets.Count);
    }

    public TessellatedShapeBuilderResult GetBuildResult()
        => _result ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not been called.");

    public void Clear()
    {
        _sets.Clear();
        _open = null;
        _result = null;
    }

    public void Dispose() { }

    private sealed class PointComparer : IEqualityComparer<XYZ>
    {
        public bool Equals(XYZ? a, XYZ? b) => a is not null && b is not null && a.IsAlmostEqualTo(b, 1e-9);
        public int GetHashCode(XYZ p) => 0;
    }
}

public partial class TessellatedFace : IDisposable
{
    public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
    {
        Loops = new List<IList<XYZ>> { outerLoopVertices.ToList() };
        MaterialId = materialId;
    }

    public TessellatedFace(IList<IList<XYZ>> loopVertices, ElementId materialId)
    {
        Loops = loopVertices.Select(l => (IList<XYZ>)l.ToList()).ToList();
        MaterialId = materialId;
    }

    internal List<IList<XYZ>> Loops { get; }
    public ElementId MaterialId { get; set; }
    public void Dispose() { }
}

public partial class TessellatedShapeBuilderResult : IDisposable
{
    private readonly List<GeometryObject> _objects;
    private readonly int _faceSets;

    internal TessellatedShapeBuilderResult(List<GeometryObject> objects, int faceSets)
    {
        _objects = objects;
        _faceSets = faceSets;
    }

    public TessellatedShapeBuilderOutcome Outcome => _objects.Count > 0 ? TessellatedShapeBuilderOutcome.Mesh : TessellatedShapeBuilderOutcome.Nothing;
    public bool AreObjectsAvailable => _objects.Count > 0;
    public IList<GeometryObject> GetGeometricalObjects() => _objects.ToList();
    public int GetNumberOfFaceSets() => _faceSets;
    /// <summary>
    /// Always empty in this stub. Revit reports the problems found in a face set.
    /// </summary>
    public IList<TessellatedBuildIssue> GetIssuesForFaceSet(int setIndex) => new List<TessellatedBuildIssue>();
    public void Dispose() { }
}

public partial class TessellatedBuildIssue
{
    public bool IsValidIssue() => false;
    public string GetIssueDescription() => string.Empty;
    public int NumberEncountered => 0;
}
