// Stand-in for Revit's API (Autodesk.Revit.DB): the curtain grid of a curtain wall: its U/V grid lines,
// and the panels and mullions hosted on the wall.
namespace Autodesk.Revit.DB;

public partial class CurtainGrid
{
    private readonly Element _host;

    internal CurtainGrid(Element host) => _host = host;

    public bool IsValidObject => _host.IsValidObject;

    private IEnumerable<CurtainGridLine> Lines => _host.Document.AllElements.OfType<CurtainGridLine>().Where(l => l.Get<ElementId>("HostId") == _host.Id);

    public ICollection<ElementId> GetUGridLineIds() => Lines.Where(l => l.IsUGridLine).Select(l => l.Id).ToList();
    public ICollection<ElementId> GetVGridLineIds() => Lines.Where(l => !l.IsUGridLine).Select(l => l.Id).ToList();

    public ICollection<ElementId> GetPanelIds()
        => _host.Document.AllElements.Where(e => e.Get<ElementId>("HostId") == _host.Id
            && e.Get<long?>("Category") == (long)BuiltInCategory.OST_CurtainWallPanels).Select(e => e.Id).ToList();

    public ICollection<ElementId> GetMullionIds()
        => _host.Document.AllElements.Where(e => e.Get<ElementId>("HostId") == _host.Id
            && e.Get<long?>("Category") == (long)BuiltInCategory.OST_CurtainWallMullions).Select(e => e.Id).ToList();

    public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly)
    {
        if (_host.Get<Curve>(LocationCurve.CurveKey) is not { } baseCurve) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The host has no location curve.");
        double height = _host is Wall wall ? wall.Height : 10.0;
        Curve line;
        if (isUGridLine)
        {
            // A U line runs along the wall at the position's height.
            double z = position.Z - baseCurve.GetEndPoint(0).Z;
            if (z <= 0 || z >= height) throw new Autodesk.Revit.Exceptions.ArgumentException("The position is outside the curtain grid.");
            line = baseCurve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z)));
        }
        else
        {
            IntersectionResult at = baseCurve.Project(position);
            XYZ bottom = at.XYZPoint;
            line = Line.CreateBound(bottom, bottom + XYZ.BasisZ * height);
        }
        return CurtainGridLine.Make(_host.Document, _host, line, isUGridLine);
    }

    public double Grid1Angle { get => _host.Get<double>("Grid1Angle"); set => _host.Set("Grid1Angle", value); }
    public double Grid2Angle { get => _host.Get<double>("Grid2Angle"); set => _host.Set("Grid2Angle", value); }
    public double Grid1Offset { get => _host.Get<double>("Grid1Offset"); set => _host.Set("Grid1Offset", value); }
    public double Grid2Offset { get => _host.Get<double>("Grid2Offset"); set => _host.Set("Grid2Offset", value); }
    public CurtainGridAlignType Grid1Justification { get => _host.Get<CurtainGridAlignType?>("Grid1Justification") ?? CurtainGridAlignType.Beginning; set => _host.Set("Grid1Justification", value); }
    public CurtainGridAlignType Grid2Justification { get => _host.Get<CurtainGridAlignType?>("Grid2Justification") ?? CurtainGridAlignType.Beginning; set => _host.Set("Grid2Justification", value); }
    public int NumULines => GetUGridLineIds().Count;
    public int NumVLines => GetVGridLineIds().Count;
}
