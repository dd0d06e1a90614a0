// Stand-in for Revit's API (Autodesk.Revit.DB): a grid line (straight or arc) with vertical extents.
namespace Autodesk.Revit.DB;

public partial class Grid : DatumPlane
{
    protected Grid() { }

    public static Grid Create(Document document, Line line) => Make(document, line);
    public static Grid Create(Document document, Arc arc) => Make(document, arc);

    private static Grid Make(Document document, Curve curve)
    {
        if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("A grid needs a bound curve.");
        var grid = document.AddElement(new Grid(), BuiltInCategory.OST_Grids);
        grid.Data[LocationCurve.CurveKey] = curve.Clone();
        int number = 1;
        while (document.AllElements.OfType<Grid>().Any(g => g.Name == number.ToString(System.Globalization.CultureInfo.InvariantCulture))) number++;
        grid.DeclareParameter(BuiltInParameter.DATUM_TEXT, StorageType.String, number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        double z = curve.GetEndPoint(0).Z;
        grid.Data["MinZ"] = z - 10.0;
        grid.Data["MaxZ"] = z + 100.0;
        return grid;
    }

    public override string Name
    {
        get => ParameterValue<string>(BuiltInParameter.DATUM_TEXT) ?? string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("A grid name cannot be empty.");
            if (Document.AllElements.OfType<Grid>().Any(g => !ReferenceEquals(g, this) && g.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use.");
            SetParameterValue(BuiltInParameter.DATUM_TEXT, StorageType.String, value);
        }
    }

    public Curve Curve => Get<Curve>(LocationCurve.CurveKey)!.Clone();
    public bool IsCurved => Curve is not Line;
    public override Location? Location => new(this);

    public Outline GetExtents()
    {
        var points = Curve.Tessellate();
        return new Outline(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), Get<double>("MinZ")),
            new XYZ(points.Max(p => p.X), points.Max(p => p.Y), Get<double>("MaxZ")));
    }

    public void SetVerticalExtents(double bottom, double top)
    {
        if (top <= bottom) throw new Autodesk.Revit.Exceptions.ArgumentException("The top must be above the bottom.");
        Set("MinZ", bottom);
        Set("MaxZ", top);
    }

    internal override Curve? ModelCurveOf(View view)
    {
        double z = view is ViewPlan plan ? plan.Origin.Z + 4.0 : Curve.GetEndPoint(0).Z;
        Curve curve = Curve;
        return curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - curve.GetEndPoint(0).Z)));
    }

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        Outline extents = GetExtents();
        yield return extents.MinimumPoint;
        yield return extents.MaximumPoint;
    }
}
