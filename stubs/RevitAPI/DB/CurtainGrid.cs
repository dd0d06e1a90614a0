// Stand-in for Revit's API (Autodesk.Revit.DB): the curtain grid of a curtain wall: its U/V grid lines,
// and the panels and mullions hosted on the wall.
namespace Autodesk.Revit.DB;

public partial class CurtainGrid
{
    private readonly Element _host;

    internal CurtainGrid(Element host) => _host = host;

    public bool IsValidObject => _host.IsValidObject;

    /// <summary>Its lines: those its type's layout makes (kept up to date at each regeneration) and those added one by one.</summary>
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

    // ---- the layout (the type's spacing rules) ----

    /// <summary>The grid parameters a curtain wall type carries: per grid, its layout, spacing, adjust-for-mullion-size and mullion types.</summary>
    internal static void DeclareTypeParameters(WallType type)
    {
        type.DeclareParameter(BuiltInParameter.SPACING_LAYOUT_1, StorageType.Integer, (int)SpacingRuleLayout.None);
        type.DeclareParameter(BuiltInParameter.SPACING_LAYOUT_2, StorageType.Integer, (int)SpacingRuleLayout.None);
        type.DeclareParameter(BuiltInParameter.SPACING_LENGTH_1, StorageType.Double, 0.0);
        type.DeclareParameter(BuiltInParameter.SPACING_LENGTH_2, StorageType.Double, 0.0);
        type.DeclareParameter(BuiltInParameter.CURTAINGRID_ADJUST_BORDER_1, StorageType.Integer, 0);
        type.DeclareParameter(BuiltInParameter.CURTAINGRID_ADJUST_BORDER_2, StorageType.Integer, 0);
        foreach (var slot in new[] { BuiltInParameter.AUTO_MULLION_INTERIOR_GRID1, BuiltInParameter.AUTO_MULLION_BORDER1_GRID1, BuiltInParameter.AUTO_MULLION_BORDER2_GRID1,
                     BuiltInParameter.AUTO_MULLION_INTERIOR_GRID2, BuiltInParameter.AUTO_MULLION_BORDER1_GRID2, BuiltInParameter.AUTO_MULLION_BORDER2_GRID2 })
            type.DeclareParameter(slot, StorageType.ElementId, ElementId.InvalidElementId);
    }

    /// <summary>The grid parameters a curtain wall carries: per grid, its justification, number of divisions and angle.</summary>
    internal static void DeclareWallParameters(Wall wall)
    {
        wall.DeclareParameter(BuiltInParameter.SPACING_JUSTIFICATION_1, StorageType.Integer, (int)CurtainGridAlignType.Beginning);
        wall.DeclareParameter(BuiltInParameter.SPACING_JUSTIFICATION_2, StorageType.Integer, (int)CurtainGridAlignType.Beginning);
        wall.DeclareParameter(BuiltInParameter.SPACING_NUM_DIVISIONS_1, StorageType.Integer, 1);
        wall.DeclareParameter(BuiltInParameter.SPACING_NUM_DIVISIONS_2, StorageType.Integer, 1);
        wall.DeclareParameter(BuiltInParameter.CURTAINGRID_ANGLE_1, StorageType.Double, 0.0);
        wall.DeclareParameter(BuiltInParameter.CURTAINGRID_ANGLE_2, StorageType.Double, 0.0);
    }

    private const double EndTolerance = 1.0 / 256;

    /// <summary>
    /// Brings the lines the layout makes up to date with the wall's type, parameters, curve and height
    /// (Revit does this at regeneration); the lines added one by one stay as they are.
    /// </summary>
    internal void RegenerateLayout()
    {
        if (_host is not Wall wall || _host.Get<Curve>(LocationCurve.CurveKey) is not { } baseCurve) return;
        double length = baseCurve.Length, height = wall.Height;
        var wanted = new List<(Curve Curve, bool IsU)>();
        foreach (double along in Stations(wall, 1, length))
        {
            XYZ bottom = baseCurve.Evaluate(along / length, true);
            wanted.Add((Line.CreateBound(bottom, bottom + XYZ.BasisZ * height), false));
        }
        foreach (double up in Stations(wall, 2, height))
            wanted.Add((baseCurve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, up))), true));

        var current = Lines.Where(l => l.Get<bool>("FromLayout")).ToList();
        bool same = current.Count == wanted.Count && current.Zip(wanted).All(pair =>
            pair.First.IsUGridLine == pair.Second.IsU
            && pair.First.FullCurve.GetEndPoint(0).IsAlmostEqualTo(pair.Second.Curve.GetEndPoint(0))
            && pair.First.FullCurve.GetEndPoint(1).IsAlmostEqualTo(pair.Second.Curve.GetEndPoint(1)));
        if (same) return;
        if (current.Count > 0) _host.Document.Delete(current.Select(l => l.Id).ToList());
        foreach (var (curve, isU) in wanted)
            CurtainGridLine.Make(_host.Document, _host, curve, isU).Data["FromLayout"] = true;
    }

    /// <summary>Where a grid's layout puts its lines, measured from the start of a span (ends excluded).</summary>
    private IEnumerable<double> Stations(Wall wall, int grid, double span)
    {
        WallType type = wall.WallType;
        var layout = (SpacingRuleLayout)type.ParameterValue<int>(grid == 1 ? BuiltInParameter.SPACING_LAYOUT_1 : BuiltInParameter.SPACING_LAYOUT_2);
        double spacing = type.ParameterValue<double>(grid == 1 ? BuiltInParameter.SPACING_LENGTH_1 : BuiltInParameter.SPACING_LENGTH_2);
        if (span <= 2 * EndTolerance) return Array.Empty<double>();
        switch (layout)
        {
            case SpacingRuleLayout.FixedDistance:
            {
                if (spacing <= EndTolerance) return Array.Empty<double>();
                // The lines repeat at the spacing from the justification point, moved by the grid's offset.
                CurtainGridAlignType justification = grid == 1 ? Grid1Justification : Grid2Justification;
                double origin = justification switch
                {
                    CurtainGridAlignType.Center => span / 2,
                    CurtainGridAlignType.End => span,
                    _ => 0.0,
                } + (grid == 1 ? Grid1Offset : Grid2Offset);
                long first = (long)Math.Ceiling((EndTolerance - origin) / spacing);
                long last = (long)Math.Floor((span - EndTolerance - origin) / spacing);
                var stations = new List<double>();
                for (long k = first; k <= last; k++) stations.Add(origin + k * spacing);
                return stations;
            }
            case SpacingRuleLayout.FixedNumber:
                return Even(span, wall.ParameterValue<int>(grid == 1 ? BuiltInParameter.SPACING_NUM_DIVISIONS_1 : BuiltInParameter.SPACING_NUM_DIVISIONS_2));
            case SpacingRuleLayout.MaximumSpacing when spacing > EndTolerance:
                // As few equal cells as keep each no wider than the spacing.
                return Even(span, (int)Math.Ceiling(span / spacing - 1e-9));
            case SpacingRuleLayout.MinimumSpacing when spacing > EndTolerance:
                // As many equal cells as keep each at least as wide as the spacing.
                return Even(span, (int)Math.Floor(span / spacing + 1e-9));
            default:
                return Array.Empty<double>();
        }
    }

    /// <summary>The lines that divide a span into equal cells.</summary>
    private static IEnumerable<double> Even(double span, int cells)
        => cells <= 1 ? Array.Empty<double>() : Enumerable.Range(1, cells - 1).Select(i => span * i / cells).ToList();

    // Grid 1 divides the wall's length (its lines are vertical, Revit's V lines); grid 2 divides the
    // height (horizontal, U lines). Angle and justification are the wall's instance parameters.
    public double Grid1Angle
    {
        get => _host.ParameterValue<double>(BuiltInParameter.CURTAINGRID_ANGLE_1);
        set => _host.SetParameterValue(BuiltInParameter.CURTAINGRID_ANGLE_1, StorageType.Double, value);
    }
    public double Grid2Angle
    {
        get => _host.ParameterValue<double>(BuiltInParameter.CURTAINGRID_ANGLE_2);
        set => _host.SetParameterValue(BuiltInParameter.CURTAINGRID_ANGLE_2, StorageType.Double, value);
    }
    public double Grid1Offset { get => _host.Get<double>("Grid1Offset"); set => _host.Set("Grid1Offset", value); }
    public double Grid2Offset { get => _host.Get<double>("Grid2Offset"); set => _host.Set("Grid2Offset", value); }
    public CurtainGridAlignType Grid1Justification
    {
        get => (CurtainGridAlignType)_host.ParameterValue<int>(BuiltInParameter.SPACING_JUSTIFICATION_1);
        set => _host.SetParameterValue(BuiltInParameter.SPACING_JUSTIFICATION_1, StorageType.Integer, (int)value);
    }
    public CurtainGridAlignType Grid2Justification
    {
        get => (CurtainGridAlignType)_host.ParameterValue<int>(BuiltInParameter.SPACING_JUSTIFICATION_2);
        set => _host.SetParameterValue(BuiltInParameter.SPACING_JUSTIFICATION_2, StorageType.Integer, (int)value);
    }
    public int NumULines => GetUGridLineIds().Count;
    public int NumVLines => GetVGridLineIds().Count;
}
