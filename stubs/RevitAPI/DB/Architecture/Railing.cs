// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a railing along a path, free or hosted on a stair.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class Railing : Element
{
    protected Railing() { }

    internal override Type? TypeClass => typeof(RailingType);

    public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
    {
        if (document.GetElement(railingTypeId) is not RailingType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a railing type.");
        if (document.GetElement(baseLevelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        Railing railing = Make(document, type, baseLevelId);
        railing.SetPath(curveLoop);
        railing.Set("TopRail", ContinuousRail.Make<TopRail>(document, railing).Id);
        return railing;
    }

    /// <summary>The railings of a stair, one on each side of its runs (at the stringers or the tread ends).</summary>
    public static ICollection<ElementId> Create(Document document, ElementId stairsOrRampId, ElementId railingTypeId, RailingPlacementPosition placePosition)
    {
        // Only a stair is accepted in this stub, though Revit also takes a ramp id. placePosition
        // is ignored. Each straight path is offset sideways by half the run width, as if it were
        // the run's centre line. Curved paths are copied without any offset.
        if (document.GetElement(stairsOrRampId) is not Stairs stairs) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a stair.");
        if (document.GetElement(railingTypeId) is not RailingType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a railing type.");
        if (stairs.GetAssociatedRailings().Count > 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The stair already has railings.");
        var created = new List<ElementId>();
        foreach (int side in new[] { 1, -1 })
        {
            var curves = new List<Curve>();
            foreach (ElementId runId in stairs.GetStairsRuns())
            {
                var run = (StairsRun)document.GetElement(runId)!;
                foreach (Curve path in run.GetStairsPath())
                {
                    XYZ a = path.GetEndPoint(0), b = path.GetEndPoint(1);
                    XYZ offset = XYZ.BasisZ.CrossProduct((b - a).Normalize()) * (run.ActualRunWidth / 2 * side);
                    if (path is Line) curves.Add(Line.CreateBound(a + offset, b + offset));
                    else curves.Add(path.CreateTransformed(Transform.CreateTranslation(XYZ.Zero)));
                }
            }
            if (curves.Count == 0) continue;
            Railing railing = Make(document, type, stairs.LevelId);
            railing.Set("HostId", stairs.Id);
            railing.Set("Path", new LoopValue(curves.ToArray()));
            railing.Set("TopRail", ContinuousRail.Make<TopRail>(document, railing).Id);
            created.Add(railing.Id);
        }
        return created;
    }

    private static Railing Make(Document document, RailingType type, ElementId levelId)
    {
        var railing = document.AddElement(new Railing(), BuiltInCategory.OST_StairsRailing);
        railing.Data["TypeId"] = type.Id;
        railing.Data["Name"] = type.Name;
        railing.Data["LevelId"] = levelId;
        HostObject.DeclareModelInstanceBasics(railing);
        railing.DeclareParameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM, StorageType.ElementId, levelId);
        railing.DeclareParameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET, StorageType.Double, 0.0);
        railing.DeclareParameter(BuiltInParameter.STAIRS_RAILING_PLACEMENT_OFFSET, StorageType.Double, 0.0);
        return railing;
    }

    public ElementId HostId => Get<ElementId>("HostId") ?? ElementId.InvalidElementId;
    public bool HasHost => HostId != ElementId.InvalidElementId;

    public IList<Curve> GetPath() => (Get<LoopValue>("Path")?.Curves ?? Array.Empty<Curve>()).Select(c => c.Clone()).ToList();

    public void SetPath(CurveLoop curveLoop)
    {
        if (curveLoop.NumberOfCurves() == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty.");
        Set("Path", new LoopValue(curveLoop.Select(c => c.Clone()).ToArray()));
    }

    public ElementId TopRail => Get<ElementId>("TopRail") ?? ElementId.InvalidElementId;
    public IList<ElementId> GetHandRails() => (Get<ElementId[]>("HandRails") ?? Array.Empty<ElementId>()).ToList();

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        double height = (Document.GetElement(GetTypeId()) as RailingType)?.TopRailHeight ?? 3.0;
        foreach (Curve curve in GetPath())
            foreach (XYZ p in curve.Tessellate())
            {
                yield return p;
                yield return p + XYZ.BasisZ * height;
            }
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || id == HostId;
}

public partial class RailingType : ElementType
{
    protected RailingType() { }

    public double TopRailHeight { get => Get<double?>("TopRailHeight") ?? 900 / 304.8; set => Set("TopRailHeight", value); }
    public ElementId TopRailType { get => Get<ElementId>("TopRailType") ?? ElementId.InvalidElementId; set => Set("TopRailType", value); }
    public BalusterPlacement BalusterPlacement => new(this);
}

public partial class BalusterPlacement
{
    private readonly RailingType _type;
    internal BalusterPlacement(RailingType type) => _type = type;
    public bool UseBalusterPerTreadOnStairs { get => _type.Get<bool>("BalusterPerTread"); set => _type.Set("BalusterPerTread", value); }
    public int BalusterPerTreadNumber { get => _type.Get<int?>("BalusterPerTreadNumber") ?? 2; set => _type.Set("BalusterPerTreadNumber", value); }
}
