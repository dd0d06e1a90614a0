// Stand-in for Revit's API (Autodesk.Revit.DB): the cells of a curtain grid (between its U and V lines),
// slab shape points and sub-elements.
namespace Autodesk.Revit.DB;

public partial class CurtainGrid
{
    public int NumPanels => GetPanelIds().Count;

    /// <summary>The cells between consecutive V lines (along the wall) and U lines (up the wall).</summary>
    public CurtainCellSet GetCurtainCells()
    {
        var set = new CurtainCellSet();
        foreach (var (u, v) in CellBounds()) set.Insert(MakeCell(u, v));
        return set;
    }

    public CurtainCell GetCell(ElementId uGridLineId, ElementId vGridLineId)
    {
        var u = _host.Document.GetElement(uGridLineId) as CurtainGridLine;
        var v = _host.Document.GetElement(vGridLineId) as CurtainGridLine;
        if (u is null || v is null || !u.IsUGridLine || v.IsUGridLine) throw new Autodesk.Revit.Exceptions.ArgumentException("The ids are not a U and a V line of this grid.");
        double z = u.FullCurve.GetEndPoint(0).Z;
        double s = AlongOf(v.FullCurve.GetEndPoint(0));
        return CellBounds().Where(c => Math.Abs(c.U.Low - z) < 1e-6 && Math.Abs(c.V.Low - s) < 1e-6).Select(c => MakeCell(c.U, c.V)).FirstOrDefault()
               ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No cell starts at these lines.");
    }

    public Panel? ChangePanelType(Element panel, ElementType newSymbol)
    {
        if (panel is not Panel p) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a panel of this grid.");
        p.ChangeTypeId(newSymbol.Id);
        return p;
    }

    private Curve Base => _host.Get<Curve>(LocationCurve.CurveKey)!;
    private double AlongOf(XYZ point) => Base.Project(point).Parameter;

    private IEnumerable<((double Low, double High) U, (double Low, double High) V)> CellBounds()
    {
        Curve baseCurve = Base;
        double bottom = baseCurve.GetEndPoint(0).Z, top = bottom + (_host is Wall wall ? wall.Height : 10.0);
        List<double> heights = GetUGridLineIds().Select(id => ((CurtainGridLine)_host.Document.GetElement(id)!).FullCurve.GetEndPoint(0).Z)
            .Append(bottom).Append(top).Distinct().OrderBy(z => z).ToList();
        List<double> stations = GetVGridLineIds().Select(id => AlongOf(((CurtainGridLine)_host.Document.GetElement(id)!).FullCurve.GetEndPoint(0)))
            .Append(baseCurve.GetEndParameter(0)).Append(baseCurve.GetEndParameter(1)).Distinct().OrderBy(s => s).ToList();
        for (int i = 0; i + 1 < heights.Count; i++)
            for (int j = 0; j + 1 < stations.Count; j++)
                yield return ((heights[i], heights[i + 1]), (stations[j], stations[j + 1]));
    }

    private CurtainCell MakeCell((double Low, double High) u, (double Low, double High) v)
    {
        Curve baseCurve = Base;
        XYZ a = baseCurve.Evaluate(v.Low, false), b = baseCurve.Evaluate(v.High, false);
        XYZ p0 = new(a.X, a.Y, u.Low), p1 = new(b.X, b.Y, u.Low), p2 = new(b.X, b.Y, u.High), p3 = new(a.X, a.Y, u.High);
        var loop = new CurveArray();
        loop.Append(Line.CreateBound(p0, p1));
        loop.Append(Line.CreateBound(p1, p2));
        loop.Append(Line.CreateBound(p2, p3));
        loop.Append(Line.CreateBound(p3, p0));
        var loops = new CurveArrArray();
        loops.Append(loop);
        return new CurtainCell(loops);
    }
}

public partial class CurtainCell
{
    internal CurtainCell(CurveArrArray loops) => CurveLoops = loops;
    public CurveArrArray CurveLoops { get; }
    public CurveArrArray PlanarizedCurveLoops => CurveLoops;
}

public partial class CurtainCellSet : IEnumerable<CurtainCell>
{
    private readonly List<CurtainCell> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    /// <summary>
    /// Always adds the cell and returns true, even for a cell already in the set, whereas Revit's
    /// set returns false when the item is already present.
    /// </summary>
    public bool Insert(CurtainCell cell) { _items.Add(cell); return true; }
    public IEnumerator<CurtainCell> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class SlabShapeEditor
{
    /// <summary>The shape points: the slab's boundary corners and the points added.</summary>
    public SlabShapeVertexArray SlabShapeVertices
    {
        get
        {
            var array = new SlabShapeVertexArray();
            foreach (XYZ p in _host.Get<XYZ[]>("ShapePoints") ?? Array.Empty<XYZ>()) array.Append(new SlabShapeVertex(p));
            return array;
        }
    }

    public void AddPoints(IList<XYZ> points)
    {
        Enable();
        _host.Set("ShapePoints", (_host.Get<XYZ[]>("ShapePoints") ?? Array.Empty<XYZ>()).Concat(points).ToArray());
    }

    public SlabShapeVertex DrawPoint(XYZ location)
    {
        AddPoints(new List<XYZ> { location });
        return new SlabShapeVertex(location);
    }

    public void ModifySubElement(SlabShapeVertex vertex, double offset)
    {
        XYZ[] points = _host.Get<XYZ[]>("ShapePoints") ?? Array.Empty<XYZ>();
        int index = Array.FindIndex(points, p => p.IsAlmostEqualTo(vertex.Position, 1e-6));
        if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex is not a shape point of this slab.");
        points = points.ToArray();
        points[index] = new XYZ(points[index].X, points[index].Y, points[index].Z + offset);
        _host.Set("ShapePoints", points);
    }
}

public partial class SlabShapeVertex
{
    internal SlabShapeVertex(XYZ position) => Position = position;
    public XYZ Position { get; }
}

public partial class SlabShapeVertexArray : IEnumerable<SlabShapeVertex>
{
    private readonly List<SlabShapeVertex> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(SlabShapeVertex vertex) => _items.Add(vertex);
    public IEnumerator<SlabShapeVertex> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Element
{
    /// <summary>The element's sub-elements (none in this stand-in's element kinds).</summary>
    public IList<Subelement> GetSubelements() => new List<Subelement>();
}

public partial class Subelement
{
}
