// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a run of a stair (straight or spiral); its
// risers follow from its path length and the stair type's tread depth.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class StairsRun : Element
{
    protected StairsRun() { }

    internal override Type? TypeClass => typeof(StairsRunType);

    public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification locationPathJustification)
        => Make(document, stairsId, locationPath, locationPathJustification, StairsRunStyle.Straight);

    public static StairsRun CreateSpiralRun(Document document, ElementId stairsId, XYZ center, double radius, double startAngle, double includedAngle,
        bool clockwise, StairsRunJustification locationPathJustification)
    {
        if (radius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(radius), "The radius must be positive.");
        if (includedAngle <= 0 || includedAngle >= 2 * Math.PI)
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(includedAngle), "The included angle must be between 0 and 2π.");
        XYZ y = clockwise ? -XYZ.BasisY : XYZ.BasisY;
        double start = clockwise ? -startAngle : startAngle;
        Arc path = Arc.Create(center, radius, start, start + includedAngle, XYZ.BasisX, y);
        return Make(document, stairsId, path, locationPathJustification, StairsRunStyle.Spiral);
    }

    private static StairsRun Make(Document document, ElementId stairsId, Curve path, StairsRunJustification justification, StairsRunStyle style)
    {
        if (document.GetElement(stairsId) is not Stairs stairs) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a stair.");
        var type = document.GetElement(stairs.GetTypeId()) as StairsType;
        var run = document.AddElement(new StairsRun(), BuiltInCategory.OST_StairsRuns);
        run.Data["TypeId"] = type?.RunType ?? ElementId.InvalidElementId;
        run.Data["Name"] = "Run";
        run.Data["OwnerId"] = stairsId;
        run.Data["Style"] = style;
        run.Data["Justification"] = justification;
        run.Data["Path"] = new LoopValue(new[] { path.Clone() });
        run.Data["Width"] = type?.MinRunWidth ?? 3.28;
        double previousTop = document.AllElements.OfType<StairsRun>().Where(r => r.StairsId == stairsId && !ReferenceEquals(r, run))
            .Select(r => r.TopElevation).DefaultIfEmpty(0.0).Max();
        run.Data["BaseElevation"] = previousTop;
        return run;
    }

    internal ElementId StairsId => Get<ElementId>("OwnerId") ?? ElementId.InvalidElementId;
    public Stairs GetStairs() => (Stairs)Document.GetElement(StairsId)!;
    private Curve PathCurve => Get<LoopValue>("Path")!.Curves[0];
    public StairsRunStyle StairsRunStyle => Get<StairsRunStyle?>("Style") ?? StairsRunStyle.Straight;
    public StairsRunJustification LocationLineJustification => Get<StairsRunJustification?>("Justification") ?? StairsRunJustification.Center;

    public double ActualRunWidth
    {
        get => Get<double>("Width");
        set
        {
            if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(value), "The width must be positive.");
            Set("Width", value);
        }
    }

    public int ActualTreadsNumber => Math.Max(1, (int)Math.Round(PathCurve.Length / GetStairs().ActualTreadDepth));
    public int ActualRisersNumber
        => Get<double?>("TopElevation") is { } top
            ? Math.Max(1, (int)Math.Round((top - BaseElevation) / GetStairs().ActualRiserHeight))
            : ActualTreadsNumber + 1;
    public double BaseElevation { get => Get<double>("BaseElevation"); set => Set("BaseElevation", value); }
    public double TopElevation
    {
        get => Get<double?>("TopElevation") ?? BaseElevation + ActualRisersNumber * GetStairs().ActualRiserHeight;
        set
        {
            if (value <= BaseElevation) throw new Autodesk.Revit.Exceptions.ArgumentException("The top must be above the run's base.");
            Set("TopElevation", value);
        }
    }
    public double Height => TopElevation - BaseElevation;

    public CurveLoop GetStairsPath()
    {
        var loop = new CurveLoop();
        loop.Append(PathCurve.Clone());
        return loop;
    }

    /// <summary>The run's outline in plan: its path offset by half the width to each side.</summary>
    public CurveLoop GetFootprintBoundary()
    {
        // Justification is ignored here, so the path is always treated as the run's centre line.
        // Revit instead places the run to one side of its path when the run is left or right
        // justified.
        List<XYZ> path = PathCurve.Tessellate().ToList();
        double half = ActualRunWidth / 2;
        var left = new List<XYZ>();
        var right = new List<XYZ>();
        for (int i = 0; i < path.Count; i++)
        {
            XYZ tangent = (path[Math.Min(i + 1, path.Count - 1)] - path[Math.Max(i - 1, 0)]).Normalize();
            XYZ side = XYZ.BasisZ.CrossProduct(tangent).Normalize() * half;
            left.Add(path[i] + side);
            right.Add(path[i] - side);
        }
        right.Reverse();
        List<XYZ> ring = left.Concat(right).ToList();
        var loop = new CurveLoop();
        for (int i = 0; i < ring.Count; i++)
            if (ring[i].DistanceTo(ring[(i + 1) % ring.Count]) > Line.ShortCurveTolerance) loop.Append(Line.CreateBound(ring[i], ring[(i + 1) % ring.Count]));
        return loop;
    }

    internal IEnumerable<XYZ> ExtentPointsOfRun()
    {
        double baseZ = GetStairs().BaseElevation;
        foreach (Curve c in GetFootprintBoundary())
        {
            XYZ p = c.GetEndPoint(0);
            yield return new XYZ(p.X, p.Y, baseZ + BaseElevation);
            yield return new XYZ(p.X, p.Y, baseZ + TopElevation);
        }
    }

    internal override IEnumerable<XYZ> ExtentPoints() => ExtentPointsOfRun();
    internal override bool DependsOn(ElementId id) => id == StairsId;
}

public partial class StairsLanding : Element
{
    protected StairsLanding() { }

    public static StairsLanding CreateSketchedLanding(Document document, ElementId stairsId, CurveLoop curveLoop, double baseElevation)
    {
        if (document.GetElement(stairsId) is not Stairs stairs) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a stair.");
        if (curveLoop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("The landing boundary must be closed.");
        var type = document.GetElement(stairs.GetTypeId()) as StairsType;
        var landing = document.AddElement(new StairsLanding(), BuiltInCategory.OST_Stairs);
        landing.Data["TypeId"] = type?.LandingType ?? ElementId.InvalidElementId;
        landing.Data["Name"] = "Landing";
        landing.Data["OwnerId"] = stairsId;
        landing.Data["Boundary"] = new LoopValue(curveLoop.Select(c => c.Clone()).ToArray());
        landing.Data["BaseElevation"] = baseElevation;
        return landing;
    }

    internal ElementId StairsId => Get<ElementId>("OwnerId") ?? ElementId.InvalidElementId;
    public double BaseElevation { get => Get<double>("BaseElevation"); set => Set("BaseElevation", value); }
    public double Thickness => (Document.GetElement(GetTypeId()) as StairsLandingType)?.Thickness ?? 1.0;
    public CurveLoop GetFootprintBoundary() => CurveLoop.Create(Get<LoopValue>("Boundary")!.Curves.Select(c => c.Clone()).ToList());
    public Stairs GetStairs() => (Stairs)Document.GetElement(StairsId)!;

    internal IEnumerable<XYZ> ExtentPointsOfLanding()
    {
        double z = GetStairs().BaseElevation + BaseElevation;
        foreach (Curve c in GetFootprintBoundary())
        {
            XYZ p = c.GetEndPoint(0);
            yield return new XYZ(p.X, p.Y, z);
            yield return new XYZ(p.X, p.Y, z - Thickness);
        }
    }

    internal override IEnumerable<XYZ> ExtentPoints() => ExtentPointsOfLanding();
    internal override bool DependsOn(ElementId id) => id == StairsId;
}
